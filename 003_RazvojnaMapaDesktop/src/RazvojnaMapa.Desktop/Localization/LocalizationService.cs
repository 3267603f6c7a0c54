/*
 * Serves every user-visible string of the desktop app from one resource set, choosing the resource
 * culture from a selected language and re-announcing all strings when that language changes. A
 * system language is resolved at construction from the regional format, the region code and the
 * display culture. LoadPreference can then override it with a stored choice, and the
 * SelectedLanguage setter rewrites that choice. Every change goes through SetLanguage, which
 * switches the thread and default cultures (only for the process-wide Current instance), raises a
 * change for all properties, refreshes the Automatic entry's label and broadcasts a
 * LanguageChanged message. SupportedLanguage describes one choosable language and reads its
 * display label back through Current. The string properties hold no state; each read performs a
 * fresh lookup under the effective language.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.Localization;

/// <summary>
/// Runtime localization. System Globalization APIs read the current culture
/// during every formatting operation, so ordinary bindings update naturally
/// after the language changes.
/// </summary>
public sealed class LocalizationService : ObservableObject {
    /// <summary>
    /// Resources are looked up under this base name in this assembly, always with an explicit
    /// culture argument, so lookups follow the chosen language rather than the thread's UI culture.
    /// A key absent from the requested culture falls back through its parent cultures to the
    /// neutral set, as ResourceManager does.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        "RazvojnaMapa.Desktop.Localization.Resources.Strings",
        typeof(LocalizationService).Assembly);

    /// <summary>
    /// Automatic has no culture name, so its ResourceCulture is the invariant culture and its
    /// PreferenceId is null. SetLanguage never makes it the effective language; it stands for
    /// following _systemLanguage. Selection checks compare by reference, so this one instance is
    /// the only value that means automatic.
    /// </summary>
    public static SupportedLanguage Automatic { get; } = new(null, "LanguageAutomatic", false);

    /// <summary>
    /// Kept as its own field so ResolveSystemLanguage can return it directly for the IE and GB
    /// regions and as the last fallback. It is the same object placed in Languages, which matters
    /// because membership and equality of languages are checked by reference.
    /// </summary>
    private static readonly SupportedLanguage English = new(
        "en-GB", "LanguageEnglish", isIncomplete: false);

    /// <summary>
    /// The six choosable languages in display order; only Croatian carries the incomplete flag.
    /// Static initializers run in textual order, so this list and English exist before Current
    /// below is constructed and its constructor calls ResolveSystemLanguage. Moving Current above
    /// them would hand that constructor a null list.
    /// </summary>
    public static IReadOnlyList<SupportedLanguage> Languages { get; } = [
        new("hr-HR", "LanguageCroatian", isIncomplete: true),
        English,
        new("sr-Latn-RS", "LanguageSerbian", isIncomplete: false),
        new("sl-SI", "LanguageSlovenian", isIncomplete: false),
        new("it-IT", "LanguageItalian", isIncomplete: false),
        new("de-DE", "LanguageGerman", isIncomplete: false)
    ];

    /// <summary>
    /// Process-wide instance created from the machine's current UI culture, formatting culture and
    /// region. SetLanguage and LoadPreference change the process culture only when they run on this
    /// instance, and SupportedLanguage labels always read from it. Any other instance changes only
    /// its own lookups.
    /// </summary>
    public static LocalizationService Current { get; } = new();

    /// <summary>
    /// Each string property performs a key lookup on every read, with the key spelled the same as
    /// the property. Nothing is cached, which is what lets the single all-properties change raised
    /// by SetLanguage make every binding pick up the new language. A key missing at every fallback
    /// level makes the getter throw MissingManifestResourceException at the moment it is read.
    /// </summary>
    public string ChildrenCountFormat => Get("ChildrenCountFormat");
    public string ChildSaving => Get("ChildSaving");
    public string ChildInvalidPending => Get("ChildInvalidPending");
    public string ChildFinishAdding => Get("ChildFinishAdding");
    public string ChildSelectPrompt => Get("ChildSelectPrompt");
    public string ChildDiscardChanges => Get("ChildDiscardChanges");
    public string ChildWithdrawnTag => Get("ChildWithdrawnTag");
    public string CompositionFilter => Get("CompositionFilter");
    public string CompositionTitle => Get("CompositionTitle");
    public string CompositionIndividual => Get("CompositionIndividual");
    public string CompositionTwoPeople => Get("CompositionTwoPeople");
    public string CompositionGroup => Get("CompositionGroup");
    public string CompositionNoPeople => Get("CompositionNoPeople");
    public string CompositionNotAnalyzed => Get("CompositionNotAnalyzed");
    public string CompositionAutomaticFormat => Get("CompositionAutomaticFormat");
    public string CompositionManualFormat => Get("CompositionManualFormat");
    public string CompositionCorrect => Get("CompositionCorrect");
    public string CompositionReset => Get("CompositionReset");
    public string CompositionWarning => Get("CompositionWarning");
    public string CompositionPeopleFormat => Get("CompositionPeopleFormat");
    public string GuardianPurpose => Get("GuardianPurpose");
    public string KgPurpose => Get("KgPurpose");
    public string GroupPurpose => Get("GroupPurpose");
    public string WsBrowseDirectory => Get("WsBrowseDirectory");
    public string WsBrowseFailed => Get("WsBrowseFailed");

    /// <summary>
    /// A property added here needs a matching key in the resource files. The compiler cannot check
    /// the string literal against them, so a misspelt key surfaces only when something first reads
    /// the property, as an exception from Get.
    /// </summary>
    public string GroupTypeLabel => Get("GroupTypeLabel");
    public string GroupTypeCustomLabel => Get("GroupTypeCustomLabel");
    public string YearTransferTitle => Get("YearTransferTitle");
    public string YearTransferHelp => Get("YearTransferHelp");
    public string YearCopyKindergarten => Get("YearCopyKindergarten");
    public string YearCopyEducators => Get("YearCopyEducators");
    public string YearCopyChildren => Get("YearCopyChildren");
    public string YearCopyGuardians => Get("YearCopyGuardians");
    public string YearCopyPortraits => Get("YearCopyPortraits");
    public string YearSelectAll => Get("YearSelectAll");
    public string YearDeselectAll => Get("YearDeselectAll");
    public string YearTransferCount => Get("YearTransferCount");
    public string QuickPrepareTitle => Get("QuickPrepareTitle");
    public string QuickPrepareHelp => Get("QuickPrepareHelp");
    public string QuickFind => Get("QuickFind");
    public string QuickReplacement => Get("QuickReplacement");
    public string QuickExecute => Get("QuickExecute");
    public string QuickUndo => Get("QuickUndo");
    public string QuickDetected => Get("QuickDetected");
    public string QuickDetectedHeader => Get("QuickDetectedHeader");
    public string QuickDetectedChoose => Get("QuickDetectedChoose");
    public string UpdateCheckAgain => Get("UpdateCheckAgain");
    /// <summary>
    /// The group-kind texts are exposed only as separate properties; unlike KindName, Problem and
    /// WorkspaceStatus below, this class has no switch that selects among them.
    /// </summary>
    public string GroupKindNone => Get("GroupKindNone");
    public string GroupKindYoungerNursery => Get("GroupKindYoungerNursery");
    public string GroupKindOlderNursery => Get("GroupKindOlderNursery");
    public string GroupKindYoungerKindergarten => Get("GroupKindYoungerKindergarten");
    public string GroupKindMiddleKindergarten => Get("GroupKindMiddleKindergarten");
    public string GroupKindOlderKindergarten => Get("GroupKindOlderKindergarten");
    public string GroupKindPreschool => Get("GroupKindPreschool");
    public string GroupKindMixedNursery => Get("GroupKindMixedNursery");
    public string GroupKindMixedKindergarten => Get("GroupKindMixedKindergarten");
    public string GroupKindCustom => Get("GroupKindCustom");
    /// <summary>
    /// Because each property and its key share one spelling, renaming only one side leaves a getter
    /// that throws on its first read rather than at build time.
    /// </summary>
    public string QuickPrepareCleanup => Get("QuickPrepareCleanup");
    public string QuickPrepareCommas => Get("QuickPrepareCommas");
    public string QuickPrepareSemicolons => Get("QuickPrepareSemicolons");
    public string QuickPrepareTabs => Get("QuickPrepareTabs");
    public string QuickPrepareCapitalization => Get("QuickPrepareCapitalization");
    public string QuickPrepareSpaces => Get("QuickPrepareSpaces");
    public string QuickPrepareEmptyLines => Get("QuickPrepareEmptyLines");
    public string QuickPrepareListMarkers => Get("QuickPrepareListMarkers");
    public string QuickPrepareReplace => Get("QuickPrepareReplace");
    public string QuickDelimiterPipe => Get("QuickDelimiterPipe");
    public string QuickCaseHint => Get("QuickCaseHint");
    public string QuickBirthHeading => Get("QuickBirthHeading");
    public string NoteFailed => Get("NoteFailed");
    public string NotePortrait => Get("NotePortrait");
    public string NoteRemovePortrait => Get("NoteRemovePortrait");
    public string NoteConfirmRemovePortrait => Get("NoteConfirmRemovePortrait");
    public string NavMaterials => Get("NavMaterials");
    public string MaterialsDescription => Get("MaterialsDescription");
    public string NavQuestionnaires => Get("NavQuestionnaires");
    public string QuestionnairesDescription => Get("QuestionnairesDescription");
    public string QuestionnairesIntro => Get("QuestionnairesIntro");
    public string NavPortfolios => Get("NavPortfolios");
    public string PortfoliosDescription => Get("PortfoliosDescription");
    public string NavEvents => Get("NavEvents");
    public string EventsDescription => Get("EventsDescription");
    public string EventsIntro => Get("EventsIntro");
    public string ComingSoonTitle => Get("ComingSoonTitle");
    public string ComingSoonText => Get("ComingSoonText");
    public string IntroOpenMaterials => Get("IntroOpenMaterials");
    public string MaterialsAdd => Get("MaterialsAdd");
    public string MaterialsAddFiles => Get("MaterialsAddFiles");
    public string MaterialsWriteNote => Get("MaterialsWriteNote");
    public string MaterialsSearch => Get("MaterialsSearch");
    public string MaterialsNewTag => Get("MaterialsNewTag");
    public string MaterialsNewCountFormat => Get("MaterialsNewCountFormat");
    public string MaterialsUntagged => Get("MaterialsUntagged");
    public string MaterialsType => Get("MaterialsType");
    /// <summary>
    /// These five kind labels are also reached through KindName below, which picks one of them by
    /// MaterialKind, so a change to these keys affects both paths.
    /// </summary>
    public string MaterialKindNote => Get("MaterialKindNote");
    public string MaterialKindPhoto => Get("MaterialKindPhoto");
    public string MaterialKindVideo => Get("MaterialKindVideo");
    public string MaterialKindAudio => Get("MaterialKindAudio");
    public string MaterialKindDocument => Get("MaterialKindDocument");
    public string MaterialsFrom => Get("MaterialsFrom");
    public string MaterialsTo => Get("MaterialsTo");
    public string MaterialsTags => Get("MaterialsTags");
    public string MaterialsChildren => Get("MaterialsChildren");
    public string MaterialsMatchAll => Get("MaterialsMatchAll");
    public string MaterialsMatchAny => Get("MaterialsMatchAny");
    public string MaterialsClearFilters => Get("MaterialsClearFilters");
    public string MaterialsResultFormat => Get("MaterialsResultFormat");
    public string MaterialsSelectedFormat => Get("MaterialsSelectedFormat");
    public string MaterialsSelectAll => Get("MaterialsSelectAll");
    public string MaterialsClearSelection => Get("MaterialsClearSelection");
    public string MaterialsSelect => Get("MaterialsSelect");
    public string MaterialsAddTag => Get("MaterialsAddTag");
    public string MaterialsRemoveTag => Get("MaterialsRemoveTag");
    public string MaterialsTagName => Get("MaterialsTagName");
    public string MaterialsCreateTag => Get("MaterialsCreateTag");
    public string MaterialsMarkSeen => Get("MaterialsMarkSeen");
    public string MaterialsMarkAllSeen => Get("MaterialsMarkAllSeen");
    public string MaterialsDelete => Get("MaterialsDelete");
    public string MaterialsConfirmDeleteFormat => Get("MaterialsConfirmDeleteFormat");
    public string MaterialsConfirmDelete => Get("MaterialsConfirmDelete");
    public string MaterialsEmpty => Get("MaterialsEmpty");
    public string MaterialsNoMatches => Get("MaterialsNoMatches");
    public string MaterialsNoteText => Get("MaterialsNoteText");
    public string MaterialsDate => Get("MaterialsDate");
    public string MaterialsAddedFormat => Get("MaterialsAddedFormat");
    public string MaterialsCapturedFormat => Get("MaterialsCapturedFormat");
    public string MaterialsFromPhone => Get("MaterialsFromPhone");
    public string MaterialsFromComputer => Get("MaterialsFromComputer");
    public string MaterialsFromGuardian => Get("MaterialsFromGuardian");
    public string MaterialsSenderFormat => Get("MaterialsSenderFormat");
    public string MaterialsContextFormat => Get("MaterialsContextFormat");
    public string MaterialsForGroup => Get("MaterialsForGroup");
    public string MaterialsOriginalText => Get("MaterialsOriginalText");
    public string MaterialsOpen => Get("MaterialsOpen");
    public string MaterialsSaveCopy => Get("MaterialsSaveCopy");
    public string MaterialsClose => Get("MaterialsClose");
    public string MaterialsManageTags => Get("MaterialsManageTags");
    public string MaterialsRename => Get("MaterialsRename");
    public string MaterialsDeleteTag => Get("MaterialsDeleteTag");
    public string MaterialsDeleteTagHelp => Get("MaterialsDeleteTagHelp");
    public string MaterialsTagInvalid => Get("MaterialsTagInvalid");
    public string MaterialsImportingFormat => Get("MaterialsImportingFormat");
    public string MaterialsAddedCountFormat => Get("MaterialsAddedCountFormat");
    public string MaterialsSkippedFormat => Get("MaterialsSkippedFormat");
    public string MaterialsStorageFull => Get("MaterialsStorageFull");
    public string MaterialsPreviewUnavailable => Get("MaterialsPreviewUnavailable");
    public string MaterialsChildMaterials => Get("MaterialsChildMaterials");
    public string MaterialsKeepNew => Get("MaterialsKeepNew");
    public string MaterialsKeepNewHelp => Get("MaterialsKeepNewHelp");
    public string MaterialsFilterType => Get("MaterialsFilterType");
    public string MaterialsFilterChildren => Get("MaterialsFilterChildren");
    public string MaterialsFilterMore => Get("MaterialsFilterMore");
    public string MaterialsSort => Get("MaterialsSort");
    public string MaterialsSortNewest => Get("MaterialsSortNewest");
    public string MaterialsSortOldest => Get("MaterialsSortOldest");
    public string MaterialsSortName => Get("MaterialsSortName");
    public string MaterialsThumbnailSize => Get("MaterialsThumbnailSize");
    public string MaterialsSizeSmall => Get("MaterialsSizeSmall");
    public string MaterialsSizeMedium => Get("MaterialsSizeMedium");
    public string MaterialsSizeLarge => Get("MaterialsSizeLarge");
    public string MaterialsAddChildren => Get("MaterialsAddChildren");
    public string MaterialsAddChildrenApply => Get("MaterialsAddChildrenApply");
    public string MaterialsPrevious => Get("MaterialsPrevious");
    public string MaterialsNext => Get("MaterialsNext");
    public string MaterialsPositionFormat => Get("MaterialsPositionFormat");
    public string MaterialsChildrenMoreFormat => Get("MaterialsChildrenMoreFormat");
    public string MaterialsSelectionScopeFormat => Get("MaterialsSelectionScopeFormat");
    public string MaterialsSelectionHint => Get("MaterialsSelectionHint");
    /// <summary>
    /// Like every other text, these are re-read only when a binding asks again; SetLanguage prompts
    /// that with its all-properties notification rather than one notification per property.
    /// </summary>
    public string HomeMaterialsFormat => Get("HomeMaterialsFormat");
    public string HomeShowNew => Get("HomeShowNew");

    /// <summary>
    /// Maps a material kind to its label through the properties above, so the text follows the
    /// effective language. Note, Photo, Video and Audio have their own labels; every other value,
    /// Document included, gets the document label. For example, kind Video reads MaterialKindVideo,
    /// which looks up the key of that name in the effective culture.
    /// </summary>
    public string KindName(MaterialKind kind) => kind switch {
        MaterialKind.Note => MaterialKindNote,
        MaterialKind.Photo => MaterialKindPhoto,
        MaterialKind.Video => MaterialKindVideo,
        MaterialKind.Audio => MaterialKindAudio,
        _ => MaterialKindDocument,
    };

    /// <summary>
    /// Editor texts, like all others, resolve against _effectiveLanguage.ResourceCulture rather
    /// than CultureInfo.CurrentUICulture. A service instance that is not Current therefore still
    /// returns its own language even though it never changes the thread culture.
    /// </summary>
    public string EditorSaved => Get("EditorSaved");
    public string EditorSaving => Get("EditorSaving");
    public string EditorUnsaved => Get("EditorUnsaved");
    public string EditorSaveFailed => Get("EditorSaveFailed");
    public string EditorRetrySave => Get("EditorRetrySave");
    public string EditorAddText => Get("EditorAddText");
    public string EditorAddTextHint => Get("EditorAddTextHint");
    public string EditorAddPhoto => Get("EditorAddPhoto");
    public string EditorAddPhotoHint => Get("EditorAddPhotoHint");
    public string EditorAddShape => Get("EditorAddShape");
    public string EditorAddDecoration => Get("EditorAddDecoration");
    public string EditorAddDecorationHint => Get("EditorAddDecorationHint");
    public string EditorUndoHint => Get("EditorUndoHint");
    public string EditorRedo => Get("EditorRedo");
    public string EditorRedoHint => Get("EditorRedoHint");
    public string EditorZoomIn => Get("EditorZoomIn");
    public string EditorZoomOut => Get("EditorZoomOut");
    public string EditorShortcuts => Get("EditorShortcuts");
    public string EditorToolProperties => Get("EditorToolProperties");
    public string EditorToolPropertiesHint => Get("EditorToolPropertiesHint");
    public string EditorToolLayers => Get("EditorToolLayers");
    public string EditorToolLayersHint => Get("EditorToolLayersHint");
    public string EditorToolMaterials => Get("EditorToolMaterials");
    public string EditorToolMaterialsHint => Get("EditorToolMaterialsHint");
    public string EditorToolResources => Get("EditorToolResources");
    public string EditorToolResourcesHint => Get("EditorToolResourcesHint");
    public string EditorToolPage => Get("EditorToolPage");
    public string EditorToolPageHint => Get("EditorToolPageHint");
    public string EditorNoSelection => Get("EditorNoSelection");
    public string EditorSelectedFormat => Get("EditorSelectedFormat");
    public string EditorBindingGenerated => Get("EditorBindingGenerated");
    public string EditorBindingOverridden => Get("EditorBindingOverridden");
    public string EditorPosition => Get("EditorPosition");
    public string EditorWidth => Get("EditorWidth");
    public string EditorHeight => Get("EditorHeight");
    public string EditorLeft => Get("EditorLeft");
    public string EditorTop => Get("EditorTop");
    public string EditorRotation => Get("EditorRotation");
    public string EditorOpacity => Get("EditorOpacity");
    public string EditorTextSection => Get("EditorTextSection");
    public string EditorEditText => Get("EditorEditText");
    public string EditorFont => Get("EditorFont");
    public string EditorFontSize => Get("EditorFontSize");
    public string EditorBold => Get("EditorBold");
    public string EditorItalic => Get("EditorItalic");
    public string EditorUnderline => Get("EditorUnderline");
    public string EditorTextAlignLeft => Get("EditorTextAlignLeft");
    public string EditorTextAlignCenter => Get("EditorTextAlignCenter");
    public string EditorTextAlignRight => Get("EditorTextAlignRight");
    public string EditorTextColor => Get("EditorTextColor");
    public string EditorImageSection => Get("EditorImageSection");
    public string EditorFill => Get("EditorFill");
    public string EditorCropZoom => Get("EditorCropZoom");
    public string EditorCropX => Get("EditorCropX");
    public string EditorCropY => Get("EditorCropY");
    public string EditorResetCrop => Get("EditorResetCrop");
    public string EditorCorner => Get("EditorCorner");
    public string EditorReplaceHint => Get("EditorReplaceHint");
    public string EditorShapeSection => Get("EditorShapeSection");
    public string EditorFillColor => Get("EditorFillColor");
    public string EditorStrokeColor => Get("EditorStrokeColor");
    public string EditorStrokeWidth => Get("EditorStrokeWidth");
    public string EditorArrange => Get("EditorArrange");
    public string EditorAlignHint => Get("EditorAlignHint");
    public string EditorAlignLeft => Get("EditorAlignLeft");
    public string EditorAlignCenterH => Get("EditorAlignCenterH");
    public string EditorAlignRight => Get("EditorAlignRight");
    public string EditorAlignTop => Get("EditorAlignTop");
    public string EditorAlignCenterV => Get("EditorAlignCenterV");
    public string EditorAlignBottom => Get("EditorAlignBottom");
    public string EditorDistributeH => Get("EditorDistributeH");
    public string EditorDistributeV => Get("EditorDistributeV");
    public string EditorBringFront => Get("EditorBringFront");
    public string EditorBringForward => Get("EditorBringForward");
    public string EditorSendBackward => Get("EditorSendBackward");
    public string EditorSendBack => Get("EditorSendBack");
    public string EditorDuplicate => Get("EditorDuplicate");
    public string EditorDelete => Get("EditorDelete");
    public string EditorCopy => Get("EditorCopy");
    public string EditorCut => Get("EditorCut");
    public string EditorPaste => Get("EditorPaste");
    public string EditorSelectAll => Get("EditorSelectAll");
    public string EditorLockSelection => Get("EditorLockSelection");
    public string EditorLockedHint => Get("EditorLockedHint");
    public string EditorLayerText => Get("EditorLayerText");
    public string EditorLayerPhoto => Get("EditorLayerPhoto");
    public string EditorLayerDecoration => Get("EditorLayerDecoration");
    public string EditorShapeRectangle => Get("EditorShapeRectangle");
    public string EditorShapeRounded => Get("EditorShapeRounded");
    public string EditorShapeEllipse => Get("EditorShapeEllipse");
    public string EditorShapeLine => Get("EditorShapeLine");
    public string EditorHide => Get("EditorHide");
    public string EditorShow => Get("EditorShow");
    public string EditorLock => Get("EditorLock");
    public string EditorUnlock => Get("EditorUnlock");
    public string EditorRename => Get("EditorRename");
    public string EditorLayersHint => Get("EditorLayersHint");
    public string EditorLayersEmpty => Get("EditorLayersEmpty");
    public string EditorMaterialsChild => Get("EditorMaterialsChild");
    public string EditorMaterialsAll => Get("EditorMaterialsAll");
    public string EditorMaterialsDemo => Get("EditorMaterialsDemo");
    public string EditorShowAllPhotos => Get("EditorShowAllPhotos");
    public string EditorMaterialsEmpty => Get("EditorMaterialsEmpty");
    public string EditorImport => Get("EditorImport");
    public string EditorImportHint => Get("EditorImportHint");
    public string EditorImportFailed => Get("EditorImportFailed");
    public string EditorResourcesDecoration => Get("EditorResourcesDecoration");
    public string EditorResourcesIllustration => Get("EditorResourcesIllustration");
    public string EditorResourcesFrame => Get("EditorResourcesFrame");
    public string EditorResourcesBorder => Get("EditorResourcesBorder");
    public string EditorResourcesIcon => Get("EditorResourcesIcon");
    public string EditorResourcesBackground => Get("EditorResourcesBackground");
    public string EditorPageName => Get("EditorPageName");
    public string EditorPageNameHint => Get("EditorPageNameHint");
    public string EditorBackground => Get("EditorBackground");
    public string EditorBackgroundImage => Get("EditorBackgroundImage");
    public string EditorNoBackground => Get("EditorNoBackground");
    public string EditorThemeHint => Get("EditorThemeHint");
    public string EditorPagesHint => Get("EditorPagesHint");
    public string EditorRenamePage => Get("EditorRenamePage");
    public string EditorTextEditingHint => Get("EditorTextEditingHint");
    /// <summary>
    /// Each read re-resolves against the effective culture, so a label bound once keeps its text
    /// until SetLanguage's all-properties notification makes the binding read again.
    /// </summary>
    public string EditorColorWhite => Get("EditorColorWhite");
    public string EditorColorBlack => Get("EditorColorBlack");
    public string EditorColorNone => Get("EditorColorNone");
    public string EditorColorPrimary => Get("EditorColorPrimary");
    public string EditorColorSecondary => Get("EditorColorSecondary");
    public string EditorColorAccent => Get("EditorColorAccent");
    public string EditorColorText => Get("EditorColorText");
    public string EditorColorMuted => Get("EditorColorMuted");
    public string EditorColorSoft => Get("EditorColorSoft");
    public string EditorColorHighlight => Get("EditorColorHighlight");
    public string EditorColorLine => Get("EditorColorLine");
    public string EditorColorPaper => Get("EditorColorPaper");
    public string PortfoliosPreviewHint => Get("PortfoliosPreviewHint");
    public string PortfoliosPagesCountFormat => Get("PortfoliosPagesCountFormat");
    /// <summary>
    /// Lookups for an incomplete language such as Croatian still resolve when a key is absent from
    /// that culture's resources: ResourceManager falls back to the parent culture and then the
    /// neutral resources before Get would throw.
    /// </summary>
    public string FacesMenu => Get("FacesMenu");
    public string FacesTitle => Get("FacesTitle");
    public string FacesPrivacyNote => Get("FacesPrivacyNote");
    public string FacesSmallFacesNote => Get("FacesSmallFacesNote");
    public string FacesAnalyzeSelectionFormat => Get("FacesAnalyzeSelectionFormat");
    public string FacesAnalyzeRemaining => Get("FacesAnalyzeRemaining");
    public string FacesUnanalyzedFormat => Get("FacesUnanalyzedFormat");
    public string FacesReview => Get("FacesReview");
    public string FacesReviewFormat => Get("FacesReviewFormat");
    public string FacesAutomatic => Get("FacesAutomatic");
    public string FacesAutomaticHelp => Get("FacesAutomaticHelp");
    public string FacesShowBoxes => Get("FacesShowBoxes");
    public string FacesProgressFormat => Get("FacesProgressFormat");
    public string FacesPausedFormat => Get("FacesPausedFormat");
    public string FacesPause => Get("FacesPause");
    public string FacesResume => Get("FacesResume");
    public string FacesStop => Get("FacesStop");
    public string FacesModelMissing => Get("FacesModelMissing");
    public string FacesModelInvalid => Get("FacesModelInvalid");
    public string FacesModelIncompatible => Get("FacesModelIncompatible");
    public string FacesFaceFormat => Get("FacesFaceFormat");
    public string FacesFoundFormat => Get("FacesFoundFormat");
    public string FacesNone => Get("FacesNone");
    public string FacesFailed => Get("FacesFailed");
    public string FacesUnavailable => Get("FacesUnavailable");
    public string FacesNotAnalyzed => Get("FacesNotAnalyzed");
    public string FacesIgnoredLabel => Get("FacesIgnoredLabel");
    public string FacesPendingLabel => Get("FacesPendingLabel");
    public string FacesReviewNothing => Get("FacesReviewNothing");
    public string FacesReviewPositionFormat => Get("FacesReviewPositionFormat");
    public string FacesReviewDone => Get("FacesReviewDone");
    public string FacesAnalyzeThis => Get("FacesAnalyzeThis");
    public string FacesChooseChild => Get("FacesChooseChild");
    public string FacesFilterChildren => Get("FacesFilterChildren");
    public string FacesIgnore => Get("FacesIgnore");
    public string FacesClear => Get("FacesClear");
    public string FacesNextFace => Get("FacesNextFace");
    public string FacesKeyboardHint => Get("FacesKeyboardHint");
    public string FacesOutdatedFormat => Get("FacesOutdatedFormat");
    public string ImportUnfinishedTitle => Get("ImportUnfinishedTitle");
    public string ImportLeaveText => Get("ImportLeaveText");
    public string ImportKeep => Get("ImportKeep");
    public string ImportKeepShort => Get("ImportKeepShort");
    public string ImportDiscard => Get("ImportDiscard");
    public string ImportContinue => Get("ImportContinue");
    public string ImportDiscardText => Get("ImportDiscardText");
    public string ImportRetainedText => Get("ImportRetainedText");
    public string ImportBackToList => Get("ImportBackToList");
    public string ImportCloseText => Get("ImportCloseText");
    public string ImportCloseConfirm => Get("ImportCloseConfirm");
    public string ImportBack => Get("ImportBack");
    public string ImportWorkspaceText => Get("ImportWorkspaceText");
    public string ChildLeaveTitle => Get("ChildLeaveTitle");
    public string ChildLeaveNewText => Get("ChildLeaveNewText");
    public string ChildLeaveIncompleteText => Get("ChildLeaveIncompleteText");
    public string LeaveSave => Get("LeaveSave");
    public string LeaveDiscard => Get("LeaveDiscard");
    public string LeaveContinue => Get("LeaveContinue");
    public string NoteLeaveTitle => Get("NoteLeaveTitle");
    public string NoteLeaveText => Get("NoteLeaveText");
    /// <summary>
    /// The connection-state texts are plain lookups; choosing among them happens in their callers,
    /// not in this class.
    /// </summary>
    public string OnlineTitle => Get("OnlineTitle");
    public string OnlineIntro => Get("OnlineIntro");
    public string OnlineToggle => Get("OnlineToggle");
    public string OnlineStateOff => Get("OnlineStateOff");
    public string OnlineStateConnecting => Get("OnlineStateConnecting");
    public string OnlineStateConnected => Get("OnlineStateConnected");
    public string OnlineStateUnavailable => Get("OnlineStateUnavailable");
    public string OnlineStateExpired => Get("OnlineStateExpired");
    public string OnlineStateSuspending => Get("OnlineStateSuspending");
    public string OnlineQrHint => Get("OnlineQrHint");
    public string OnlineRosterInfo => Get("OnlineRosterInfo");

    public string MobileTagsUnresolved => Get("MobileTagsUnresolved");

    public string TransferProgressName => Get("TransferProgressName");

    public string OnlineCopyLink => Get("OnlineCopyLink");
    public string OnlineCopied => Get("OnlineCopied");
    public string OnlineSendLink => Get("OnlineSendLink");
    public string OnlineSendLinkHint => Get("OnlineSendLinkHint");
    public string OnlineLinkSent => Get("OnlineLinkSent");
    public string OnlinePrint => Get("OnlinePrint");
    public string OnlinePrintTitle => Get("OnlinePrintTitle");
    public string OnlinePrintText => Get("OnlinePrintText");
    public string OnlineQuotaWarning => Get("OnlineQuotaWarning");
    public string OnlineUnverifiedExpiry => Get("OnlineUnverifiedExpiry");
    public string OnlineMailUnavailable => Get("OnlineMailUnavailable");
    /// <summary>
    /// As with every property here, switching language does not raise a change for each name
    /// individually; the empty-name notification covers all of them at once.
    /// </summary>
    public string OwnerTitle => Get("OwnerTitle");
    public string OwnerIntro => Get("OwnerIntro");
    public string OwnerFirstName => Get("OwnerFirstName");
    public string OwnerLastName => Get("OwnerLastName");
    public string OwnerEmail => Get("OwnerEmail");
    public string OwnerSendCode => Get("OwnerSendCode");
    public string OwnerCode => Get("OwnerCode");
    public string OwnerVerify => Get("OwnerVerify");
    public string OwnerVerified => Get("OwnerVerified");
    public string OwnerUnverified => Get("OwnerUnverified");
    public string OwnerBenefits => Get("OwnerBenefits");
    public string OwnerSaved => Get("OwnerSaved");
    public string OwnerCodeSent => Get("OwnerCodeSent");
    public string OwnerInvalidCode => Get("OwnerInvalidCode");
    public string OwnerCodeExpired => Get("OwnerCodeExpired");
    public string OwnerWait => Get("OwnerWait");
    public string OwnerInvalidEmail => Get("OwnerInvalidEmail");
    public string OwnerVerifiedStatus => Get("OwnerVerifiedStatus");
    public string OnlineLimited => Get("OnlineLimited");
    public string OnlineUnavailable => Get("OnlineUnavailable");
    public string OnlineIdentityError => Get("OnlineIdentityError");
    public string MobileTransferQrUnavailable => Get("MobileTransferQrUnavailable");
    public string MobileTransferQrCaption => Get("MobileTransferQrCaption");
    public string MobileTransferWorking => Get("MobileTransferWorking");
    public string MobileTransferReady => Get("MobileTransferReady");
    public string MobileTransferIdle => Get("MobileTransferIdle");
    public string MobileTransferUnchecked => Get("MobileTransferUnchecked");
    public string DiagnosticsReference => Get("DiagnosticsReference");
    public string MobileTransferRecovery => Get("MobileTransferRecovery");
    public string MobileTransferImportError => Get("MobileTransferImportError");
    /// <summary>
    /// These lookups never touch CultureInfo.CurrentUICulture, so they give the same language from
    /// any thread, whatever culture that thread runs under.
    /// </summary>
    public string SyncHeaderLabel => Get("SyncHeaderLabel");
    public string SyncTooltipInactive => Get("SyncTooltipInactive");
    public string SyncTooltipPaused => Get("SyncTooltipPaused");
    public string SyncTooltipActive => Get("SyncTooltipActive");
    public string SyncToggle => Get("SyncToggle");
    public string SyncIntro => Get("SyncIntro");
    public string PreviewOpen => Get("PreviewOpen");
    public string PreviewHint => Get("PreviewHint");
    public string PresentOpen => Get("PresentOpen");
    public string PresentHint => Get("PresentHint");
    public string PresentExit => Get("PresentExit");
    public string ExportMenu => Get("ExportMenu");
    public string ExportMenuHint => Get("ExportMenuHint");
    public string ExportPdf => Get("ExportPdf");
    public string PrintOpen => Get("PrintOpen");
    public string PrintHint => Get("PrintHint");
    public string PreviewTitle => Get("PreviewTitle");
    public string PreviewBack => Get("PreviewBack");
    public string PreviewBackHint => Get("PreviewBackHint");
    public string PreviewPrevious => Get("PreviewPrevious");
    public string PreviewNext => Get("PreviewNext");
    public string PreviewFitWidth => Get("PreviewFitWidth");
    public string PrintScale => Get("PrintScale");
    public string PrintFit => Get("PrintFit");
    public string PrintActual => Get("PrintActual");
    public string PrintScaleHint => Get("PrintScaleHint");
    public string ExportTitle => Get("ExportTitle");
    public string ExportPages => Get("ExportPages");
    public string ExportAllPages => Get("ExportAllPages");
    public string ExportCurrentPage => Get("ExportCurrentPage");
    public string ExportRangePages => Get("ExportRangePages");
    public string ExportSelectedPagesFormat => Get("ExportSelectedPagesFormat");
    public string ExportRangeInvalid => Get("ExportRangeInvalid");
    public string ExportQuality => Get("ExportQuality");
    public string ExportQualityHigh => Get("ExportQualityHigh");
    public string ExportQualityHighHint => Get("ExportQualityHighHint");
    public string ExportQualityStandard => Get("ExportQualityStandard");
    public string ExportQualityStandardHint => Get("ExportQualityStandardHint");
    public string ExportQualitySmall => Get("ExportQualitySmall");
    public string ExportQualitySmallHint => Get("ExportQualitySmallHint");
    public string ExportPrivacyHint => Get("ExportPrivacyHint");
    public string ExportStart => Get("ExportStart");
    public string ExportProgressFormat => Get("ExportProgressFormat");
    public string ExportDoneFormat => Get("ExportDoneFormat");
    public string ExportCancelled => Get("ExportCancelled");
    public string ExportFailed => Get("ExportFailed");
    public string ExportFailedWrite => Get("ExportFailedWrite");
    public string ExportUnsaved => Get("ExportUnsaved");
    public string ExportWarningPicturesFormat => Get("ExportWarningPicturesFormat");
    public string ExportWarningFontsFormat => Get("ExportWarningFontsFormat");
    public string ExportWarningElementsFormat => Get("ExportWarningElementsFormat");
    public string ExportOpenFile => Get("ExportOpenFile");
    public string ExportOpenFolder => Get("ExportOpenFolder");
    public string ExportDefaultName => Get("ExportDefaultName");
    public string PrintRunning => Get("PrintRunning");
    public string PrintDoneFormat => Get("PrintDoneFormat");
    public string PrintCancelled => Get("PrintCancelled");
    public string PrintFailed => Get("PrintFailed");
    /// <summary>
    /// Each property reads Get, which throws rather than returning null, so a binding never
    /// silently shows an empty text for a missing key.
    /// </summary>
    public string EditorPagesCollapse => Get("EditorPagesCollapse");
    public string EditorPagesExpand => Get("EditorPagesExpand");
    public string EditorPagesResize => Get("EditorPagesResize");
    public string ColorCustom => Get("ColorCustom");
    public string ColorHex => Get("ColorHex");
    public string ColorHue => Get("ColorHue");
    public string ColorSaturation => Get("ColorSaturation");
    public string ColorLightness => Get("ColorLightness");
    public string ColorOpacity => Get("ColorOpacity");
    public string ColorRecent => Get("ColorRecent");
    public string ColorDone => Get("ColorDone");
    public string CommonClose => Get("CommonClose");
    public string ToolPanelPin => Get("ToolPanelPin");
    public string ToolPanelUnpin => Get("ToolPanelUnpin");
    public string ToolPanelClose => Get("ToolPanelClose");
    public string MaterialsToolFilters => Get("MaterialsToolFilters");
    public string MaterialsToolFiltersHint => Get("MaterialsToolFiltersHint");
    public string MaterialsToolTagging => Get("MaterialsToolTagging");
    public string MaterialsToolTaggingHint => Get("MaterialsToolTaggingHint");
    public string MaterialsToolProperties => Get("MaterialsToolProperties");
    public string MaterialsToolPropertiesHint => Get("MaterialsToolPropertiesHint");
    public string MaterialsToolFacesHint => Get("MaterialsToolFacesHint");
    public string MaterialsSearchChipFormat => Get("MaterialsSearchChipFormat");
    public string MaterialsFromChipFormat => Get("MaterialsFromChipFormat");
    public string MaterialsToChipFormat => Get("MaterialsToChipFormat");
    public string MaterialsRemoveFilterFormat => Get("MaterialsRemoveFilterFormat");
    public string MaterialsActiveFilters => Get("MaterialsActiveFilters");
    public string MaterialsTaggingSelectedFormat => Get("MaterialsTaggingSelectedFormat");
    public string MaterialsTaggingEmpty => Get("MaterialsTaggingEmpty");
    public string MaterialsTaggingHelp => Get("MaterialsTaggingHelp");
    public string MaterialsPropertiesEmpty => Get("MaterialsPropertiesEmpty");
    public string MaterialsPropertiesMultipleFormat => Get("MaterialsPropertiesMultipleFormat");
    public string MaterialsPropType => Get("MaterialsPropType");
    public string MaterialsPropFile => Get("MaterialsPropFile");
    public string MaterialsPropDate => Get("MaterialsPropDate");
    public string MaterialsPropCaptured => Get("MaterialsPropCaptured");
    public string MaterialsPropAdded => Get("MaterialsPropAdded");
    public string MaterialsPropSize => Get("MaterialsPropSize");
    public string MaterialsPropDimensions => Get("MaterialsPropDimensions");
    public string MaterialsPropSource => Get("MaterialsPropSource");
    public string MaterialsPropSourceDesktop => Get("MaterialsPropSourceDesktop");
    public string MaterialsPropChildren => Get("MaterialsPropChildren");
    public string MaterialsPropTags => Get("MaterialsPropTags");
    public string MaterialsPropAnalysis => Get("MaterialsPropAnalysis");
    public string MaterialsPropCorrected => Get("MaterialsPropCorrected");
    public string MaterialsPropertiesPhotosFormat => Get("MaterialsPropertiesPhotosFormat");
    public string MaterialsOpenPreview => Get("MaterialsOpenPreview");
    public string MaterialsFiltersNew => Get("MaterialsFiltersNew");
    public string MaterialsFiltersDates => Get("MaterialsFiltersDates");
    /// <summary>
    /// A property read before LoadPreference has run uses the system language, because the
    /// selection starts as Automatic and the effective language as _systemLanguage.
    /// </summary>
    public string PortfoliosIntro => Get("PortfoliosIntro");
    public string PortfoliosChooseChild => Get("PortfoliosChooseChild");
    public string PortfoliosDemo => Get("PortfoliosDemo");
    public string PortfoliosDemoNote => Get("PortfoliosDemoNote");
    public string PortfoliosExamples => Get("PortfoliosExamples");
    public string PortfoliosNoneFormat => Get("PortfoliosNoneFormat");
    public string PortfoliosNew => Get("PortfoliosNew");
    public string PortfoliosGenerateHint => Get("PortfoliosGenerateHint");
    public string PortfoliosTemplate => Get("PortfoliosTemplate");
    public string PortfoliosTheme => Get("PortfoliosTheme");
    public string PortfoliosLanguage => Get("PortfoliosLanguage");
    public string PortfoliosCreate => Get("PortfoliosCreate");
    public string PortfoliosCreating => Get("PortfoliosCreating");
    public string PortfoliosCreateFailed => Get("PortfoliosCreateFailed");
    public string PortfoliosOpenFailed => Get("PortfoliosOpenFailed");
    public string PortfoliosOpen => Get("PortfoliosOpen");
    public string PortfoliosDelete => Get("PortfoliosDelete");
    public string PortfoliosConfirmDelete => Get("PortfoliosConfirmDelete");
    public string PortfoliosPagesFormat => Get("PortfoliosPagesFormat");
    public string PortfolioBack => Get("PortfolioBack");
    public string PortfolioAddPage => Get("PortfolioAddPage");
    public string PortfolioBlankPage => Get("PortfolioBlankPage");
    public string PortfolioInsertBefore => Get("PortfolioInsertBefore");
    public string PortfolioDuplicate => Get("PortfolioDuplicate");
    public string PortfolioMoveUp => Get("PortfolioMoveUp");
    public string PortfolioMoveDown => Get("PortfolioMoveDown");
    public string PortfolioDeletePage => Get("PortfolioDeletePage");
    public string PortfolioUndo => Get("PortfolioUndo");
    public string PortfolioFit => Get("PortfolioFit");
    public string PortfolioZoom => Get("PortfolioZoom");
    public string PortfolioPageFormat => Get("PortfolioPageFormat");
    public string PortfolioEmptyPhoto => Get("PortfolioEmptyPhoto");
    public string PortfolioDemoBadge => Get("PortfolioDemoBadge");
    public string PortfolioPages => Get("PortfolioPages");
    public string EducatorDelete => Get("EducatorDelete");
    public string EducatorDeleteFormat => Get("EducatorDeleteFormat");
    public string ToolLabelTagging => Get("ToolLabelTagging");
    public string ToolLabelProperties => Get("ToolLabelProperties");
    public string ToolLabelDecorations => Get("ToolLabelDecorations");
    public string SectionActiveFormat => Get("SectionActiveFormat");
    public string FilterBadgeFormat => Get("FilterBadgeFormat");
    public string SectionNewTag => Get("SectionNewTag");
    public string SectionGeneral => Get("SectionGeneral");
    public string FacesSectionAnalysis => Get("FacesSectionAnalysis");
    public string FacesSectionOptions => Get("FacesSectionOptions");
    public string NoteEmpty => Get("NoteEmpty");
    public string ChildDelete => Get("ChildDelete");
    public string ChildDeleteQuestion => Get("ChildDeleteQuestion");
    public string ChildDeleteText => Get("ChildDeleteText");
    public string ChildDeleteScope => Get("ChildDeleteScope");
    public string ChildDeletePortfoliosFormat => Get("ChildDeletePortfoliosFormat");
    public string ChildDeleteKeepPortfolios => Get("ChildDeleteKeepPortfolios");
    public string ChildDeleteRemovePortfolios => Get("ChildDeleteRemovePortfolios");
    public string ChildDeleteKeepNote => Get("ChildDeleteKeepNote");
    public string ChildDeleteConfirm => Get("ChildDeleteConfirm");
    public string ChildDeleted => Get("ChildDeleted");
    public string ChildDeleteFailed => Get("ChildDeleteFailed");
    public string PortfoliosRetained => Get("PortfoliosRetained");
    /// <summary>
    /// Texts for the main window; like the rest they are re-read after a language change only
    /// because SetLanguage reports every property as changed.
    /// </summary>
    public string AppTagline => Get("AppTagline");
    public string MainNavigationName => Get("MainNavigationName");
    public string VersionLabelFormat => Get("VersionLabelFormat");
    public string ChannelLabelFormat => Get("ChannelLabelFormat");
    public string DevelopmentChannel => Get("DevelopmentChannel");
    public string NavHome => Get("NavHome");
    public string NavChildren => Get("NavChildren");
    public string NavSettings => Get("NavSettings");
    public string HomeDescription => Get("HomeDescription");
    public string ChildrenDescription => Get("ChildrenDescription");
    public string SettingsDescription => Get("SettingsDescription");
    public string HomeTitleFormat => Get("HomeTitleFormat");
    public string HomeIntro => Get("HomeIntro");
    public string SettingsTitle => Get("SettingsTitle");
    public string AboutSectionTitle => Get("AboutSectionTitle");
    public string AboutTextFormat => Get("AboutTextFormat");
    public string ApplicationVersionLabel => Get("ApplicationVersionLabel");
    public string ReleaseChannelLabel => Get("ReleaseChannelLabel");
    public string UpdatesSectionTitle => Get("UpdatesSectionTitle");
    /// <summary>
    /// The six language-name keys below are the LabelKey values of the Languages entries;
    /// SupportedLanguage.Label reads them through Current.Get rather than through these properties.
    /// </summary>
    public string LanguageLabel => Get("LanguageLabel");

    /// <summary>
    /// Composes the Automatic entry's label. The LanguageAutomatic template comes from the
    /// effective language, the system language's own label is inserted as argument 0, and the
    /// result is formatted with Culture. For example, with English effective and a Slovenian system
    /// language, the English template receives the English text for LanguageSlovenian.
    /// _systemLanguage always comes from Languages, so its LabelKey is one of the six language keys
    /// and never this template's key.
    /// </summary>
    public string LanguageAutomatic =>
        string.Format(Culture, Get("LanguageAutomatic"), Get(_systemLanguage.LabelKey));

    public string LanguageCroatian => Get("LanguageCroatian");
    public string LanguageEnglish => Get("LanguageEnglish");
    public string LanguageSerbian => Get("LanguageSerbian");
    public string LanguageSlovenian => Get("LanguageSlovenian");
    public string LanguageItalian => Get("LanguageItalian");
    public string LanguageGerman => Get("LanguageGerman");
    /// <summary>
    /// The update texts are plain lookups; none is composed here, unlike LanguageAutomatic and the
    /// two formatted workspace statuses.
    /// </summary>
    public string UpdateCheck => Get("UpdateCheck");
    public string UpdateInstall => Get("UpdateInstall");
    public string UpdateRetry => Get("UpdateRetry");
    public string UpdateCancel => Get("UpdateCancel");
    public string UpdateIdle => Get("UpdateIdle");
    public string UpdateChecking => Get("UpdateChecking");
    public string UpdateUpToDate => Get("UpdateUpToDate");
    public string UpdateAvailableFormat => Get("UpdateAvailableFormat");
    public string UpdateDownloadingFormat => Get("UpdateDownloadingFormat");
    public string UpdateReadyFormat => Get("UpdateReadyFormat");
    public string UpdatePreparing => Get("UpdatePreparing");
    public string UpdateIndicatorFormat => Get("UpdateIndicatorFormat");
    public string UpdateNotInstalled => Get("UpdateNotInstalled");
    public string UpdateSourceNotConfigured => Get("UpdateSourceNotConfigured");
    public string UpdateSourceInvalid => Get("UpdateSourceInvalid");
    public string UpdateErrorNetwork => Get("UpdateErrorNetwork");
    public string UpdateErrorSecureConnection => Get("UpdateErrorSecureConnection");
    public string UpdateErrorInvalidFeed => Get("UpdateErrorInvalidFeed");
    public string UpdateErrorInvalidPackage => Get("UpdateErrorInvalidPackage");
    public string UpdateErrorDiskSpace => Get("UpdateErrorDiskSpace");
    public string UpdateErrorAccessDenied => Get("UpdateErrorAccessDenied");
    public string UpdateErrorInProgress => Get("UpdateErrorInProgress");
    public string UpdateErrorNotSupported => Get("UpdateErrorNotSupported");
    public string UpdateErrorShutdown => Get("UpdateErrorShutdown");
    public string UpdateErrorUnknown => Get("UpdateErrorUnknown");
    public string UpdateFailedFormat => Get("UpdateFailedFormat");
    public string WsSetupTitle => Get("WsSetupTitle");
    public string WsNewYearTitle => Get("WsNewYearTitle");
    public string WsSetupIntro => Get("WsSetupIntro");
    public string WsKindergartenName => Get("WsKindergartenName");
    public string WsGroupName => Get("WsGroupName");
    public string WsYearLabel => Get("WsYearLabel");
    public string WsYearStart => Get("WsYearStart");
    public string WsYearEnd => Get("WsYearEnd");
    public string WsFolderLabel => Get("WsFolderLabel");
    public string WsChangeFolder => Get("WsChangeFolder");
    public string WsSetupLater => Get("WsSetupLater");
    public string WsSetupSave => Get("WsSetupSave");
    public string WsOpenFolder => Get("WsOpenFolder");
    public string WsRecoveryTitle => Get("WsRecoveryTitle");
    public string WsRecoveryIntro => Get("WsRecoveryIntro");
    public string WsRetry => Get("WsRetry");
    public string WsCreateNew => Get("WsCreateNew");
    public string WsPickFolderTitle => Get("WsPickFolderTitle");
    /// <summary>
    /// Most of these workspace status texts are reached through WorkspaceStatus below, which
    /// formats two of them as templates.
    /// </summary>
    public string WsStatusMissing => Get("WsStatusMissing");
    public string WsStatusNotAWorkspaceFormat => Get("WsStatusNotAWorkspaceFormat");
    public string WsStatusNewerVersionFormat => Get("WsStatusNewerVersionFormat");
    public string WsStatusDamaged => Get("WsStatusDamaged");
    public string WsStatusRegistryUnreadable => Get("WsStatusRegistryUnreadable");
    public string WsStatusAlreadyAWorkspace => Get("WsStatusAlreadyAWorkspace");
    public string WsStatusFolderNotEmpty => Get("WsStatusFolderNotEmpty");
    public string WsStatusProtectedLocation => Get("WsStatusProtectedLocation");
    public string WsStatusAccessDenied => Get("WsStatusAccessDenied");
    public string WsStatusStorageUnavailable => Get("WsStatusStorageUnavailable");
    public string SettingsWorkspaceTitle => Get("SettingsWorkspaceTitle");
    public string SettingsWorkspaceText => Get("SettingsWorkspaceText");
    public string SettingsWorkspaceNewYear => Get("SettingsWorkspaceNewYear");
    public string KgSectionTitle => Get("KgSectionTitle");
    public string KgShortName => Get("KgShortName");
    public string KgStreet => Get("KgStreet");
    public string KgPostalCode => Get("KgPostalCode");
    public string KgCity => Get("KgCity");
    public string KgCountry => Get("KgCountry");
    public string KgPhone => Get("KgPhone");
    public string KgEmail => Get("KgEmail");
    public string KgWebsite => Get("KgWebsite");
    public string GroupSectionTitle => Get("GroupSectionTitle");
    public string YearSectionTitle => Get("YearSectionTitle");
    public string YearCorrectionHint => Get("YearCorrectionHint");
    public string EducatorsSectionTitle => Get("EducatorsSectionTitle");
    public string EducatorsEmpty => Get("EducatorsEmpty");
    public string EducatorFirstName => Get("EducatorFirstName");
    public string EducatorLastName => Get("EducatorLastName");
    public string EducatorTitle => Get("EducatorTitle");
    public string EducatorAdd => Get("EducatorAdd");
    /// <summary>
    /// Shared button and state texts; one lookup serves every screen that binds them, so a language
    /// change reaches all of those screens together.
    /// </summary>
    public string CommonSave => Get("CommonSave");
    public string CommonCancel => Get("CommonCancel");
    public string CommonSaved => Get("CommonSaved");
    public string CommonSaveFailed => Get("CommonSaveFailed");
    public string DatePlaceholder => Get("DatePlaceholder");
    public string HeaderContextTooltip => Get("HeaderContextTooltip");
    /// <summary>
    /// These are the messages that Problem selects from a ValidationProblem; ValInvalidText also
    /// serves as its fallback for unlisted values.
    /// </summary>
    public string ValRequired => Get("ValRequired");
    public string ValTooLong => Get("ValTooLong");
    public string ValInvalidText => Get("ValInvalidText");
    public string ValInvalidEmail => Get("ValInvalidEmail");
    public string ValInvalidDateRange => Get("ValInvalidDateRange");
    public string ValOutsideYear => Get("ValOutsideYear");
    public string ValInFuture => Get("ValInFuture");
    public string ValTooManyGuardians => Get("ValTooManyGuardians");
    public string ValChildrenOutsideYear => Get("ValChildrenOutsideYear");
    public string ChildrenAdd => Get("ChildrenAdd");
    public string ChildrenEmptyTitle => Get("ChildrenEmptyTitle");
    public string ChildrenEmptyText => Get("ChildrenEmptyText");
    public string ChildFormNewTitle => Get("ChildFormNewTitle");
    public string ChildFormEditTitle => Get("ChildFormEditTitle");
    public string ChildFirstName => Get("ChildFirstName");
    public string ChildLastName => Get("ChildLastName");
    public string ChildBirthDate => Get("ChildBirthDate");
    public string ChildAdmission => Get("ChildAdmission");
    public string ChildWithdrawal => Get("ChildWithdrawal");
    public string ChildBirthFormat => Get("ChildBirthFormat");
    public string ChildWithdrawnFormat => Get("ChildWithdrawnFormat");
    public string GuardiansTitle => Get("GuardiansTitle");
    public string Guardian1 => Get("Guardian1");
    public string Guardian2 => Get("Guardian2");
    public string GuardianName => Get("GuardianName");
    public string GuardianEmail => Get("GuardianEmail");
    /// <summary>
    /// These three workspace statuses are also cases handled by WorkspaceStatus.
    /// </summary>
    public string WsStatusInUse => Get("WsStatusInUse");
    public string WsStatusMigrationFailed => Get("WsStatusMigrationFailed");
    public string WsStatusMigrationSuspended => Get("WsStatusMigrationSuspended");
    public string QuickTitle => Get("QuickTitle");
    public string QuickHelp => Get("QuickHelp");
    public string QuickGuidance => Get("QuickGuidance");
    public string QuickPaste => Get("QuickPaste");
    public string QuickPasteExample => Get("QuickPasteExample");
    public string QuickFormat => Get("QuickFormat");
    public string QuickDelimiter => Get("QuickDelimiter");
    public string QuickHeader => Get("QuickHeader");
    public string QuickAdmission => Get("QuickAdmission");
    public string QuickPending => Get("QuickPending");
    public string QuickReparse => Get("QuickReparse");
    public string QuickRow => Get("QuickRow");
    public string QuickStatus => Get("QuickStatus");
    public string QuickPreview => Get("QuickPreview");
    public string QuickInclude => Get("QuickInclude");
    public string QuickAllowDuplicate => Get("QuickAllowDuplicate");
    public string QuickSubmit => Get("QuickSubmit");
    public string QuickBusy => Get("QuickBusy");
    public string QuickCounts => Get("QuickCounts");
    public string QuickResult => Get("QuickResult");
    public string QuickLimit => Get("QuickLimit");
    public string QuickFailure => Get("QuickFailure");
    public string QuickDuplicateChanged => Get("QuickDuplicateChanged");
    public string QuickAdmissionInvalid => Get("QuickAdmissionInvalid");
    public string QuickExcluded => Get("QuickExcluded");
    public string QuickColumnsInvalid => Get("QuickColumnsInvalid");
    public string QuickBirthInvalid => Get("QuickBirthInvalid");
    public string QuickNamesInvalid => Get("QuickNamesInvalid");
    public string QuickDuplicate => Get("QuickDuplicate");
    public string QuickReady => Get("QuickReady");
    public string QuickFormatFirstWordFirst => Get("QuickFormatFirstWordFirst");
    public string QuickFormatLastWordLast => Get("QuickFormatLastWordLast");
    public string QuickFormatFirstWordLast => Get("QuickFormatFirstWordLast");
    public string QuickFormatLastWordFirst => Get("QuickFormatLastWordFirst");
    public string QuickFormatFirstLastColumns => Get("QuickFormatFirstLastColumns");
    public string QuickFormatLastFirstColumns => Get("QuickFormatLastFirstColumns");
    public string QuickFormatFirstLastBirth => Get("QuickFormatFirstLastBirth");
    public string QuickFormatLastFirstBirth => Get("QuickFormatLastFirstBirth");
    public string QuickDelimiterTab => Get("QuickDelimiterTab");
    public string QuickDelimiterComma => Get("QuickDelimiterComma");
    public string QuickDelimiterSemicolon => Get("QuickDelimiterSemicolon");
    public string ChildSearch => Get("ChildSearch");
    public string ChildrenNoMatches => Get("ChildrenNoMatches");
    public string HomeChildrenTitle => Get("HomeChildrenTitle");
    public string HomeChildCountFormat => Get("HomeChildCountFormat");
    public string HomeEducatorsFormat => Get("HomeEducatorsFormat");
    public string HomeNoEducators => Get("HomeNoEducators");
    public string HomeEditGroup => Get("HomeEditGroup");
    public string HomeEmptyTitle => Get("HomeEmptyTitle");
    public string HomeEmptyText => Get("HomeEmptyText");
    /// <summary>
    /// Support texts follow the same on-read lookup as all others, so they switch language without
    /// any support-specific handling.
    /// </summary>
    public string SupportTitle => Get("SupportTitle");
    public string SupportIntro => Get("SupportIntro");
    public string SupportNew => Get("SupportNew");
    public string SupportSend => Get("SupportSend");
    public string SupportReply => Get("SupportReply");
    public string SupportQueued => Get("SupportQueued");
    public string SupportDelivered => Get("SupportDelivered");
    public string SupportFailed => Get("SupportFailed");
    public string SupportUnread => Get("SupportUnread");
    public string SupportRead => Get("SupportRead");
    public string SupportYou => Get("SupportYou");
    public string SupportClose => Get("SupportClose");
    public string SupportDiscard => Get("SupportDiscard");
    public string SupportOffline => Get("SupportOffline");
    public string SupportStorage => Get("SupportStorage");
    public string SupportQueueFull => Get("SupportQueueFull");
    public string SupportHeaderTooltip => Get("SupportHeaderTooltip");
    public string SupportUnreadFormat => Get("SupportUnreadFormat");
    public string SupportPrivacy => Get("SupportPrivacy");
    public string SupportPlaceholder => Get("SupportPlaceholder");
    public string SupportContextNote => Get("SupportContextNote");
    public string SupportConversations => Get("SupportConversations");
    public string SupportEmptyList => Get("SupportEmptyList");
    public string SupportTeam => Get("SupportTeam");
    public string SupportResolvedShort => Get("SupportResolvedShort");
    public string SupportResolvedHint => Get("SupportResolvedHint");
    public string SupportAddScreenshot => Get("SupportAddScreenshot");
    public string SupportScreenshotWarning => Get("SupportScreenshotWarning");
    public string SupportScreenshotHelp => Get("SupportScreenshotHelp");
    public string SupportUndoCover => Get("SupportUndoCover");
    public string SupportActualSize => Get("SupportActualSize");
    public string SupportRemoveScreenshot => Get("SupportRemoveScreenshot");
    public string SupportAttachmentIncluded => Get("SupportAttachmentIncluded");
    public string SupportAttachmentRemoved => Get("SupportAttachmentRemoved");
    public string SupportAttachmentPending => Get("SupportAttachmentPending");
    public string SupportAttachmentLimit => Get("SupportAttachmentLimit");

    /// <summary>
    /// Turns a validation result into its message. Null means no problem and yields null, which
    /// leaves nothing to display. Each listed value maps to its Val text, and any other value falls
    /// back to the invalid-text message, so an unlisted problem still shows text rather than
    /// nothing.
    /// </summary>
    public string? Problem(ValidationProblem? problem) => problem switch {
        null => null,
        ValidationProblem.Required => ValRequired,
        ValidationProblem.TooLong => ValTooLong,
        ValidationProblem.InvalidText => ValInvalidText,
        ValidationProblem.InvalidEmail => ValInvalidEmail,
        ValidationProblem.InvalidDateRange => ValInvalidDateRange,
        ValidationProblem.OutsideYear => ValOutsideYear,
        ValidationProblem.InFuture => ValInFuture,
        ValidationProblem.TooManyGuardians => ValTooManyGuardians,
        ValidationProblem.ChildrenOutsideYear => ValChildrenOutsideYear,
        _ => ValInvalidText,
    };

    /// <summary>
    /// Turns a workspace-open outcome into a message. NotAWorkspace and NewerVersion fill the first
    /// placeholder of their templates with a fixed name literal, formatted in Culture so
    /// culture-sensitive parts follow the chosen language. Every status not listed, AccessDenied
    /// among them, yields the access-denied text.
    /// </summary>
    public string WorkspaceStatus(WorkspaceOpenStatus status) => status switch {
        WorkspaceOpenStatus.Missing => WsStatusMissing,
        WorkspaceOpenStatus.NotAWorkspace =>
            string.Format(Culture, WsStatusNotAWorkspaceFormat, "Mraz"),
        WorkspaceOpenStatus.NewerVersion =>
            string.Format(Culture, WsStatusNewerVersionFormat, "Mraz"),
        WorkspaceOpenStatus.Damaged => WsStatusDamaged,
        WorkspaceOpenStatus.RegistryUnreadable => WsStatusRegistryUnreadable,
        WorkspaceOpenStatus.AlreadyAWorkspace => WsStatusAlreadyAWorkspace,
        WorkspaceOpenStatus.FolderNotEmpty => WsStatusFolderNotEmpty,
        WorkspaceOpenStatus.ProtectedLocation => WsStatusProtectedLocation,
        WorkspaceOpenStatus.InUse => WsStatusInUse,
        WorkspaceOpenStatus.MigrationFailed => WsStatusMigrationFailed,
        WorkspaceOpenStatus.MigrationSuspended => WsStatusMigrationSuspended,
        _ => WsStatusAccessDenied,
    };

    /// <summary>
    /// Broadcast on WeakReferenceMessenger.Default after every effective change of language,
    /// carrying the service that changed so recipients can tell Current's changes from another
    /// instance's. The messenger holds recipients weakly, so collected listeners stop receiving it
    /// without unregistering.
    /// </summary>
    internal sealed record LanguageChanged(LocalizationService Source);

    /// <summary>
    /// File that SelectedLanguage writes to. It stays null until LoadPreference runs, and while it
    /// is null, choosing a language changes it only for this run.
    /// </summary>
    private string? _preferenceFile;
    /// <summary>
    /// The user's choice, possibly Automatic. It starts as Automatic, so a service that never loads
    /// a preference follows the system language.
    /// </summary>
    private SupportedLanguage _selectedLanguage = Automatic;
    /// <summary>
    /// Language derived from the system settings. Only ResolveSystemLanguage produces it, so it is
    /// always an entry of Languages and never Automatic.
    /// </summary>
    private SupportedLanguage _systemLanguage;
    /// <summary>
    /// Language actually used by Get and Culture: the selected language, or _systemLanguage when
    /// Automatic is selected. It is never Automatic, so its CultureName is never null.
    /// </summary>
    private SupportedLanguage _effectiveLanguage;

    /// <summary>
    /// Captures the machine's UI culture, formatting culture and two-letter region code; this is
    /// the constructor that creates Current.
    /// </summary>
    public LocalizationService()
        : this(CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture,
            RegionInfo.CurrentRegion.TwoLetterISORegionName) { }

    /// <summary>
    /// Lets the system settings be supplied instead of read from the machine. Only systemUiCulture
    /// is required; a null format or region just skips that stage of ResolveSystemLanguage. No
    /// notification and no process-culture change happen here, since the effective language is
    /// simply initialised to the system language.
    /// </summary>
    public LocalizationService(CultureInfo systemUiCulture,
        CultureInfo? regionalFormat = null, string? region = null) {
        // Automatic first, then the six languages. The setter's Contains check and
        // LoadPreference's search both use this list, so only these seven objects can ever be
        // selected.
        AvailableLanguages = [Automatic, .. Languages];
        _systemLanguage = ResolveSystemLanguage(systemUiCulture, regionalFormat, region);
        _effectiveLanguage = _systemLanguage;
    }

    public IReadOnlyList<SupportedLanguage> AvailableLanguages { get; }

    /// <summary>
    /// Setting a language persists it first, when a preference file is known, and then applies it
    /// through SetLanguage.
    /// </summary>
    public SupportedLanguage SelectedLanguage {
        get => _selectedLanguage;
        set {
            // Ignores null, the already-selected object, and any object not in AvailableLanguages.
            // Contains compares by reference because SupportedLanguage keeps default equality, so
            // a new SupportedLanguage with the same culture name is rejected, and a repeated
            // assignment writes no file.
            if (value is null || !AvailableLanguages.Contains(value)
                || ReferenceEquals(_selectedLanguage, value)) {
                return;
            }
            // SavePreference swallows I/O and access failures, so the language still changes for
            // this session even when it cannot be stored. For Automatic this passes its null
            // PreferenceId.
            if (_preferenceFile is not null) {
                SavePreference(_preferenceFile, value.PreferenceId);
            }
            SetLanguage(value);
        }
    }

    /// <summary>
    /// Culture of the effective language, taken from the framework's shared cache of read-only
    /// CultureInfo objects. Because _effectiveLanguage is never Automatic, the name passed is never
    /// null.
    /// </summary>
    public CultureInfo Culture => CultureInfo.GetCultureInfo(_effectiveLanguage.CultureName);

    /// <summary>
    /// Number formatting rules of Culture, for formatting numbers in the chosen language rather
    /// than the thread culture.
    /// </summary>
    public NumberFormatInfo NumberFormat => Culture.NumberFormat;

    /// <summary>
    /// Looks up key in the effective language's resource culture, with ResourceManager's fallback
    /// through parent cultures. A key found nowhere raises MissingManifestResourceException naming
    /// the key instead of returning null, so a missing key fails loudly rather than blanking a
    /// label.
    /// </summary>
    public string Get(string key)
        => Resources.GetString(key, _effectiveLanguage.ResourceCulture)
            ?? throw new MissingManifestResourceException(key);

    /// <summary>
    /// Static lookup for a fixed language, independent of any instance's selection. language must
    /// equal one of the six culture names exactly under ordinal, case-sensitive comparison: "de-DE"
    /// works, while "de-de" or "de" makes First throw InvalidOperationException. Automatic cannot
    /// be requested because it is not in Languages.
    /// </summary>
    internal static string GetContent(string key, string language) {
        SupportedLanguage selected = Languages.First(item
            => item.CultureName == language);
        return Resources.GetString(key, selected.ResourceCulture)
            ?? throw new MissingManifestResourceException(key);
    }

    /// <summary>
    /// Points this service at its preference file and applies the stored choice. Until this has
    /// run, the SelectedLanguage setter writes nothing, because it needs _preferenceFile.
    /// </summary>
    public void LoadPreference(string preferenceFile,
        CultureInfo? systemUiCulture = null, CultureInfo? regionalFormat = null,
        string? region = null) {
        _preferenceFile = preferenceFile;
        // Passing system settings re-resolves _systemLanguage. If Automatic then ends up selected,
        // SetLanguage sees a changed effective language and notifies.
        if (systemUiCulture is not null) {
            _systemLanguage = ResolveSystemLanguage(
                systemUiCulture, regionalFormat, region);
        }
        string? preference = null;
        if (preferenceFile is not null) {
            // A missing file or folder (FileNotFoundException and DirectoryNotFoundException are
            // IOExceptions), or a locked or unreadable file, leaves preference null and so selects
            // Automatic; any other exception propagates. Trim drops surrounding whitespace and
            // line breaks from a hand-edited file.
            try {
                preference = File.ReadAllText(preferenceFile).Trim();
            } catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException) { /* defaults */ }
        }
        // Matches the stored text against PreferenceId, which equals the culture name, using
        // ordinal case-sensitive equality; text naming no language falls back to Automatic. For
        // example, "it-IT" selects Italian, while "it" or "IT-it" selects Automatic.
        SupportedLanguage selected = AvailableLanguages.FirstOrDefault(language =>
            language.PreferenceId == preference) ?? Automatic;
        SetLanguage(selected);
        // SetLanguage returns early when neither the selection nor the effective language changes,
        // which is the usual first load: the selection starts as Automatic and the effective
        // language as _systemLanguage. This call makes sure Current still sets the process culture
        // in that case.
        if (ReferenceEquals(this, Current)) {
            ApplyProcessCulture(Culture);
        }
    }

    /// <summary>
    /// Picks the system language from three sources in order: the regional formatting culture, then
    /// the region code, then the display culture, and English when none matches. For example,
    /// format en-US with region DE returns English, because en-US matches en-GB by language code
    /// before the region is consulted. With no format and region AT it returns German. With no
    /// format, region FR and display fr-FR it returns English.
    /// </summary>
    private static SupportedLanguage ResolveSystemLanguage(
        CultureInfo display, CultureInfo? format, string? region) {
        SupportedLanguage? matched = MatchLanguage(format);
        if (matched is not null) {
            return matched;
        }
        // Region codes are upper-cased first, so "at" works like "AT". Each named region maps to
        // that country's language, with Austria sharing German and Ireland and Britain returning
        // English directly. Any other region, or a null one, yields null and defers to the display
        // culture.
        SupportedLanguage? byRegion = region?.ToUpperInvariant() switch {
            "HR" => MatchLanguage(CultureInfo.GetCultureInfo("hr-HR")),
            "RS" => MatchLanguage(CultureInfo.GetCultureInfo("sr-Latn-RS")),
            "SI" => MatchLanguage(CultureInfo.GetCultureInfo("sl-SI")),
            "IT" => MatchLanguage(CultureInfo.GetCultureInfo("it-IT")),
            "DE" or "AT" => MatchLanguage(CultureInfo.GetCultureInfo("de-DE")),
            "IE" or "GB" => English,
            _ => null
        };
        return byRegion ?? MatchLanguage(display) ?? English;
    }

    /// <summary>
    /// Finds the language for a culture in two passes over Languages: an exact culture-name match
    /// ignoring case, then a match on the two-letter language code. For example, sr-Cyrl-RS has no
    /// exact entry but shares "sr" with sr-Latn-RS, and de-CH shares "de" with de-DE. The first hit
    /// wins, so a code shared by two entries would always resolve to the earlier one. A null
    /// culture returns null.
    /// </summary>
    private static SupportedLanguage? MatchLanguage(CultureInfo? culture) {
        if (culture is null) {
            return null;
        }
        return Languages.FirstOrDefault(language =>
            string.Equals(language.CultureName, culture.Name, StringComparison.OrdinalIgnoreCase))
            ?? Languages.FirstOrDefault(language =>
                CultureInfo.GetCultureInfo(language.CultureName).TwoLetterISOLanguageName
                    == culture.TwoLetterISOLanguageName);
    }

    /// <summary>
    /// Applies a selection: Automatic maps to _systemLanguage, and anything else is used as is.
    /// </summary>
    private void SetLanguage(SupportedLanguage language) {
        SupportedLanguage effective = ReferenceEquals(language, Automatic)
            ? _systemLanguage
            : language;
        // Returns without notifying only when both the selection and the effective language are
        // unchanged. Checking both means a switch from Automatic to the same concrete language
        // still records the new selection, and a changed system language under Automatic still
        // notifies.
        if (ReferenceEquals(_selectedLanguage, language)
            && ReferenceEquals(_effectiveLanguage, effective)) {
            return;
        }

        // Fields change before any notification, so handlers and bindings that read Culture or Get
        // already see the new language.
        _selectedLanguage = language;
        _effectiveLanguage = effective;
        // Only Current touches the process culture. It does so before raising notifications, so
        // formatting that reads CultureInfo.CurrentCulture during re-binding uses the new
        // language.
        if (ReferenceEquals(this, Current)) {
            ApplyProcessCulture(CultureInfo.GetCultureInfo(effective.CultureName));
        }
        // An empty property name reports that every property changed, which makes each bound
        // string re-run its Get lookup.
        OnPropertyChanged(string.Empty);
        // Automatic's label embeds the system language's name in the effective language, so it
        // changes with every switch; Automatic is the only SupportedLanguage notified here.
        if (ReferenceEquals(this, Current)) {
            Automatic.RefreshLabel();
        }
        // Sent last, after state, process culture and bindings have been updated.
        WeakReferenceMessenger.Default.Send(new LanguageChanged(this));
    }

    /// <summary>
    /// Sets both formatting and UI culture for the calling thread, and as the default for other
    /// threads that have not set a culture of their own.
    /// </summary>
    private static void ApplyProcessCulture(CultureInfo culture) {
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>
    /// Writes the text to a temporary file beside the target and then moves it over the target with
    /// overwrite. The target is thus replaced in one move rather than rewritten in place, so an
    /// interrupted write leaves the previous file intact instead of truncated.
    /// </summary>
    private static void SavePreference(string path, string language) {
        // The Guid in N format adds 32 hex digits, so concurrent writes to the same path do not
        // share a temporary name.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            // Creates the target's folder first, so a first save into a folder that does not exist
            // yet succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(temporary, language);
            File.Move(temporary, path, overwrite: true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            try {
                // A cleanup failure is ignored as well, and the temporary file may then remain
                // beside the target.
                File.Delete(temporary);
            } catch (Exception cleanup)
                when (cleanup is IOException or UnauthorizedAccessException) { /* none */ }
        }
    }
}

/// <summary>
/// One selectable language: its culture name, the culture used for resource lookups, the text
/// stored in the preference file and the key of its display label. Every property except Label is
/// fixed at construction, so the only change notification is for Label, raised through
/// RefreshLabel.
/// </summary>
public sealed class SupportedLanguage : INotifyPropertyChanged {
    public SupportedLanguage(string? cultureName, string labelKey, bool isIncomplete) {
        CultureName = cultureName;
        // A null culture name stands for Automatic and gets the invariant culture, which
        // LocalizationService never uses for lookups because Automatic is never the effective
        // language.
        ResourceCulture = cultureName is null
            ? CultureInfo.InvariantCulture
            : CultureInfo.GetCultureInfo(cultureName);
        // The preference text is the culture name itself, so a stored preference stays valid
        // whatever the label wording or list order.
        PreferenceId = cultureName;
        LabelKey = labelKey;
        IsIncomplete = isIncomplete;
    }

    public string? CultureName { get; }
    public CultureInfo ResourceCulture { get; }
    public string? PreferenceId { get; }
    /// <summary>
    /// Recomputed on each read from LocalizationService.Current, never from another instance.
    /// Automatic gets the composed automatic text, and every other entry looks up LabelKey in
    /// Current's effective language.
    /// </summary>
    public string Label => CultureName is null
        ? LocalizationService.Current.LanguageAutomatic
        : LocalizationService.Current.Get(LabelKey);
    public string LabelKey { get; }
    /// <summary>
    /// Croatian is the only entry constructed with this flag set; this class just stores it.
    /// </summary>
    public bool IsIncomplete { get; }

    /// <summary>
    /// Called by LocalizationService.SetLanguage so bindings re-read Label after a language switch.
    /// </summary>
    public void RefreshLabel()
        => OnPropertyChanged(nameof(Label));

    /// <summary>
    /// Raises PropertyChanged for the given name only when a handler is attached.
    /// </summary>
    private void OnPropertyChanged(string? propertyName) {
        if (PropertyChanged is not null) {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
