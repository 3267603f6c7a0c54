/*
 * Builds the whole quick child import page in code: a five-row grid holding a back link, a
 * scrolling input and options section, preview column headers, the preview list, and a footer with
 * counts, messages and the submit button. Every control takes its text, visibility, enabled state
 * and commands from bindings resolved against the view's DataContext, so the page shows whatever
 * view model is set there. Item templates for the three combo boxes and the preview rows, plus the
 * preview items panel, come from separate builder methods that receive the same service provider.
 * Spacing and padding values are looked up by key, first in the view's resources and then in the
 * application's. Named controls are registered in a new NameScope, which is attached to the view
 * and completed only after the last control exists.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using RazvojnaMapa.Desktop.ViewModels.Pages;

namespace RazvojnaMapa.Desktop.Views.Pages
{
    public partial class QuickChildImportView : Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Each call creates a new control tree, assigns it as the view's content and attaches a
        /// new name scope. The service provider is not used here directly; it is only handed on to
        /// the template and panel builders.
        /// </summary>
        private static void PopulateLayout(IServiceProvider serviceProvider, QuickChildImportView view)
        {
            // Only controls given a Name below are registered here, each right after it is added
            // to its parent.
            var nameScope = new NameScope();

            // Looks in the view's resources first, then the application's. It returns UnsetValue
            // when neither has the key, and passing that to SetValue clears the property, so a
            // missing key leaves the default value (for example zero spacing) instead of throwing.
            object FindStaticResource(string key)
            {
                if (view.TryFindResource(key, out var value))
                    return value;
                // Application.Current can be null when no application is running, so it is checked
                // before use.
                if (Application.Current != null && Application.Current.TryFindResource(key, out value))
                    return value;
                return AvaloniaProperty.UnsetValue;
            }

            // The rows hold, in order, the back link, the input section, the column headers, the
            // preview list and the footer. The two star rows split the leftover height 5:3, so 800
            // pixels left over gives 500 to the input section and 300 to the preview list.
            var rootGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,5*,Auto,3*,Auto"),
            };
            view.Content = rootGrid;
            rootGrid.SetValue(Grid.RowSpacingProperty, FindStaticResource("SpacingS"));
            rootGrid.SetValue(Layoutable.MarginProperty, FindStaticResource("PagePadding"));

            // Back link
            var backButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(0, 2, 0, 2),
            };
            // No row is set, so the back link stays in row 0.
            rootGrid.Children.Add(backButton);
            backButton.Classes.Add("link");
            backButton.Classes.Add("backLink");
            backButton.Bind(Button.CommandProperty, new Binding("BackCommand"));
            // The back link is disabled while the view model reports it is busy.
            backButton.Bind(InputElement.IsEnabledProperty, new Binding("IsNotBusy"));
            backButton.Bind(AutomationProperties.NameProperty, new Binding("Text.Back"));
            // Automation ids are fixed strings so UI automation can find controls whatever the
            // display language.
            AutomationProperties.SetAutomationId(backButton, "QuickImport.Back");
            var backText = new TextBlock();
            backButton.Content = backText;
            // The format only adds a prefix: if Text.Back is "Back", the link shows "← Back".
            backText.Bind(TextBlock.TextProperty, new Binding("Text.Back") { StringFormat = "← {0}" });

            // Scrollable input section
            var scrollViewer = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            rootGrid.Children.Add(scrollViewer);
            Grid.SetRow(scrollViewer, 1);

            var contentPanel = new StackPanel
            {
                Spacing = 5,
                Margin = new Thickness(0, 0, 0, 6),
            };
            scrollViewer.Content = contentPanel;

            var titleText = new TextBlock();
            contentPanel.Children.Add(titleText);
            titleText.Classes.Add("sectionTitle");
            titleText.Bind(TextBlock.TextProperty, new Binding("Text.Title"));

            // Named controls get both a Name and a registration in the scope, so they can be found
            // by name once the scope is attached to the view.
            var introHelp = new TextBlock { Name = "IntroHelp" };
            contentPanel.Children.Add(introHelp);
            nameScope.Register("IntroHelp", introHelp);
            introHelp.Classes.Add("body");
            introHelp.TextWrapping = TextWrapping.Wrap;
            introHelp.Bind(TextBlock.TextProperty, new Binding("Text.IntroHelp"));

            var introGuidance = new TextBlock { Name = "IntroGuidance" };
            contentPanel.Children.Add(introGuidance);
            nameScope.Register("IntroGuidance", introGuidance);
            introGuidance.Classes.Add("caption");
            introGuidance.Classes.Add("muted");
            introGuidance.TextWrapping = TextWrapping.Wrap;
            introGuidance.Bind(TextBlock.TextProperty, new Binding("Text.IntroGuidance"));

            // The second column has zero width, so every child stays in the first column. The
            // input sits in row 0 and the tools panel in row 1.
            var preparationLayout = new Grid
            {
                Name = "PreparationLayout",
                ColumnDefinitions = new ColumnDefinitions("*,0"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
            };
            contentPanel.Children.Add(preparationLayout);
            nameScope.Register("PreparationLayout", preparationLayout);

            // AcceptsReturn lets pasted multi-line text keep its line breaks. NoWrap keeps each
            // source line on one visual line. The fixed height makes long input scroll inside the
            // box instead of growing the section.
            var sourceInput = new TextBox
            {
                Name = "SourceInput",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                Height = 214,
            };
            preparationLayout.Children.Add(sourceInput);
            nameScope.Register("SourceInput", sourceInput);
            // Two-way, so typed or pasted text flows back to SourceText.
            sourceInput.Bind(TextBox.TextProperty, new Binding("SourceText") { Mode = BindingMode.TwoWay });
            sourceInput.Bind(InputElement.IsEnabledProperty, new Binding("IsNotBusy"));
            sourceInput.Bind(TextBox.PlaceholderTextProperty, new Binding("SourcePlaceholder"));
            sourceInput.Bind(ToolTip.TipProperty, new Binding("Text.IntroHelp"));
            sourceInput.Bind(AutomationProperties.NameProperty, new Binding("Text.SourceInputName"));
            AutomationProperties.SetAutomationId(sourceInput, "QuickImport.Input");

            var preparationTools = new StackPanel
            {
                Name = "PreparationTools",
                Spacing = 4,
                Margin = new Thickness(0, 6, 0, 0),
            };
            preparationLayout.Children.Add(preparationTools);
            nameScope.Register("PreparationTools", preparationTools);
            Grid.SetRow(preparationTools, 1);
            // Disabling this panel while busy also disables every control inside it.
            preparationTools.Bind(InputElement.IsEnabledProperty, new Binding("IsNotBusy"));

            var preparationLabel = new TextBlock();
            preparationTools.Children.Add(preparationLabel);
            preparationLabel.Classes.Add("label");
            preparationLabel.Bind(TextBlock.TextProperty, new Binding("Text.PreparationLabel"));

            var preparationHint = new TextBlock();
            preparationTools.Children.Add(preparationHint);
            preparationHint.Classes.Add("caption");
            preparationHint.Classes.Add("muted");
            preparationHint.Bind(TextBlock.TextProperty, new Binding("Text.PreparationHint"));
            preparationHint.TextWrapping = TextWrapping.Wrap;

            var preparationCombo = new ComboBox();
            preparationTools.Children.Add(preparationCombo);
            preparationCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("PreparationChoices"));
            // The selected index is two-way and indexes into PreparationChoices.
            preparationCombo.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedPreparationIndex") { Mode = BindingMode.TwoWay });
            preparationCombo.Bind(AutomationProperties.NameProperty, new Binding("Text.PreparationLabel"));
            // The template matches only PreparationChoice items. The builder ignores the item and
            // name scope arguments, and bindings inside the built control resolve against the item
            // it presents.
            preparationCombo.ItemTemplate = new FuncDataTemplate<QuickChildImportViewModel.PreparationChoice>(
                (_, _) => (Control)BuildPreparationChoiceItem(serviceProvider));

            var preparationNote = new TextBlock();
            preparationTools.Children.Add(preparationNote);
            preparationNote.Classes.Add("caption");
            preparationNote.Classes.Add("muted");
            preparationNote.Bind(TextBlock.TextProperty, new Binding("Text.PreparationNote"));
            // The note is shown only when ShowPreparationNote is true.
            preparationNote.Bind(Visual.IsVisibleProperty, new Binding("ShowPreparationNote"));
            preparationNote.TextWrapping = TextWrapping.Wrap;

            var preparationParameters = new StackPanel();
            preparationTools.Children.Add(preparationParameters);
            // The pattern and replacement boxes appear only when ShowPreparationParameters is
            // true. Both write back to the view model two-way.
            preparationParameters.Bind(Visual.IsVisibleProperty, new Binding("ShowPreparationParameters"));
            preparationParameters.Spacing = 4;

            var patternInput = new TextBox();
            preparationParameters.Children.Add(patternInput);
            patternInput.Bind(TextBox.TextProperty, new Binding("PreparationPattern") { Mode = BindingMode.TwoWay });
            patternInput.Bind(TextBox.PlaceholderTextProperty, new Binding("Text.PreparationPatternPlaceholder"));
            patternInput.Bind(AutomationProperties.NameProperty, new Binding("Text.PreparationPatternPlaceholder"));

            var replacementInput = new TextBox();
            preparationParameters.Children.Add(replacementInput);
            replacementInput.Bind(TextBox.TextProperty, new Binding("PreparationReplacement") { Mode = BindingMode.TwoWay });
            replacementInput.Bind(TextBox.PlaceholderTextProperty, new Binding("Text.PreparationReplacementPlaceholder"));
            replacementInput.Bind(AutomationProperties.NameProperty, new Binding("Text.PreparationReplacementPlaceholder"));

            var preparationActions = new WrapPanel();
            preparationTools.Children.Add(preparationActions);

            var applyPreparationButton = new Button();
            preparationActions.Children.Add(applyPreparationButton);
            applyPreparationButton.Classes.Add("secondary");
            applyPreparationButton.Bind(ContentControl.ContentProperty, new Binding("Text.ApplyPreparation"));
            applyPreparationButton.Bind(Button.CommandProperty, new Binding("ApplyPreparationCommand"));

            var undoPreparationButton = new Button();
            preparationActions.Children.Add(undoPreparationButton);
            undoPreparationButton.Classes.Add("link");
            undoPreparationButton.Bind(ContentControl.ContentProperty, new Binding("Text.UndoPreparation"));
            undoPreparationButton.Bind(Button.CommandProperty, new Binding("UndoPreparationCommand"));
            // A button with a command is usable only when its command allows execution, so undo
            // needs both that and CanUndoPreparation.
            undoPreparationButton.Bind(InputElement.IsEnabledProperty, new Binding("CanUndoPreparation"));

            var preparationStatus = new TextBlock();
            // The status text sits outside the tools panel, so the busy flag on that panel does
            // not affect it.
            contentPanel.Children.Add(preparationStatus);
            preparationStatus.Classes.Add("caption");
            preparationStatus.Classes.Add("muted");
            preparationStatus.Bind(TextBlock.TextProperty, new Binding("PreparationStatus"));
            preparationStatus.TextWrapping = TextWrapping.Wrap;
            // The status is hidden whenever PreparationStatus is null or empty, so no blank line
            // takes up space.
            preparationStatus.Bind(Visual.IsVisibleProperty, new Binding("PreparationStatus") { Converter = StringConverters.IsNotNullOrEmpty });

            // Parsing options
            var optionsPanel = new WrapPanel();
            contentPanel.Children.Add(optionsPanel);
            // Item spacing separates controls on one line, and line spacing separates wrapped
            // lines.
            optionsPanel.SetValue(WrapPanel.ItemSpacingProperty, FindStaticResource("SpacingS"));
            optionsPanel.SetValue(WrapPanel.LineSpacingProperty, FindStaticResource("SpacingXS"));
            optionsPanel.Bind(InputElement.IsEnabledProperty, new Binding("IsNotBusy"));

            var formatCombo = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
            optionsPanel.Children.Add(formatCombo);
            formatCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("FormatChoices"));
            formatCombo.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedFormatIndex") { Mode = BindingMode.TwoWay });
            formatCombo.Bind(AutomationProperties.NameProperty, new Binding("Text.FormatLabel"));
            AutomationProperties.SetAutomationId(formatCombo, "QuickImport.Format");
            // The format and delimiter lists each use their own choice type and builder, the same
            // way the preparation list does.
            formatCombo.ItemTemplate = new FuncDataTemplate<QuickChildImportViewModel.FormatChoice>(
                (_, _) => (Control)BuildFormatChoiceItem(serviceProvider));

            var delimiterCombo = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
            optionsPanel.Children.Add(delimiterCombo);
            delimiterCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("DelimiterChoices"));
            delimiterCombo.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedDelimiterIndex") { Mode = BindingMode.TwoWay });
            // The delimiter choice is shown only when ShowDelimiter is true.
            delimiterCombo.Bind(Visual.IsVisibleProperty, new Binding("ShowDelimiter"));
            delimiterCombo.Bind(AutomationProperties.NameProperty, new Binding("Text.DelimiterLabel"));
            AutomationProperties.SetAutomationId(delimiterCombo, "QuickImport.Delimiter");
            delimiterCombo.ItemTemplate = new FuncDataTemplate<QuickChildImportViewModel.DelimiterChoice>(
                (_, _) => (Control)BuildDelimiterChoiceItem(serviceProvider));

            var headerCheckBox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            optionsPanel.Children.Add(headerCheckBox);
            // No mode is given because IsChecked binds two-way by default, so toggling the box
            // updates HasHeaderRow.
            headerCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("HasHeaderRow"));
            headerCheckBox.Bind(ContentControl.ContentProperty, new Binding("Text.HasHeaderRow"));
            AutomationProperties.SetAutomationId(headerCheckBox, "QuickImport.Header");

            var loadFilePanel = new WrapPanel();
            contentPanel.Children.Add(loadFilePanel);
            // The whole load-file area is hidden unless CanLoadFile is true.
            loadFilePanel.Bind(Visual.IsVisibleProperty, new Binding("CanLoadFile"));
            loadFilePanel.Bind(InputElement.IsEnabledProperty, new Binding("IsNotBusy"));
            loadFilePanel.SetValue(WrapPanel.ItemSpacingProperty, FindStaticResource("SpacingS"));

            var loadFileHint = new TextBlock();
            loadFilePanel.Children.Add(loadFileHint);
            loadFileHint.Bind(TextBlock.TextProperty, new Binding("Text.LoadFileHint"));
            loadFileHint.TextWrapping = TextWrapping.Wrap;

            var loadFileButton = new Button();
            loadFilePanel.Children.Add(loadFileButton);
            loadFileButton.Classes.Add("secondary");
            loadFileButton.Bind(ContentControl.ContentProperty, new Binding("Text.LoadFile"));
            loadFileButton.Bind(Button.CommandProperty, new Binding("LoadFileCommand"));

            // Preview column headers
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("46,*,*,105,1.7*"),
            };
            rootGrid.Children.Add(headerGrid);
            Grid.SetRow(headerGrid, 2);
            headerGrid.SetValue(Grid.ColumnSpacingProperty, FindStaticResource("SpacingS"));
            // The 4-pixel side margins match the horizontal padding given to each preview item
            // below.
            headerGrid.Margin = new Thickness(4, 0, 4, 0);

            // No column is set, so the row header sits in column 0.
            var rowHeader = new TextBlock();
            headerGrid.Children.Add(rowHeader);
            rowHeader.Bind(TextBlock.TextProperty, new Binding("Text.ColumnRow"));

            var firstNameHeader = new TextBlock();
            headerGrid.Children.Add(firstNameHeader);
            Grid.SetColumn(firstNameHeader, 1);
            firstNameHeader.Bind(TextBlock.TextProperty, new Binding("Text.FirstName"));

            var lastNameHeader = new TextBlock();
            headerGrid.Children.Add(lastNameHeader);
            Grid.SetColumn(lastNameHeader, 2);
            lastNameHeader.Bind(TextBlock.TextProperty, new Binding("Text.LastName"));

            var birthDateHeader = new TextBlock();
            headerGrid.Children.Add(birthDateHeader);
            Grid.SetColumn(birthDateHeader, 3);
            birthDateHeader.Bind(TextBlock.TextProperty, new Binding("Text.BirthDate"));
            // The tooltip carries the expected date format, because the narrow header has no room
            // for it.
            birthDateHeader.Bind(ToolTip.TipProperty, new Binding("Text.BirthDateFormatHint"));
            birthDateHeader.TextWrapping = TextWrapping.Wrap;

            var statusHeader = new TextBlock();
            headerGrid.Children.Add(statusHeader);
            Grid.SetColumn(statusHeader, 4);
            statusHeader.Bind(TextBlock.TextProperty, new Binding("Text.ColumnStatus"));

            // Preview list
            var previewList = new ListBox();
            rootGrid.Children.Add(previewList);
            Grid.SetRow(previewList, 3);
            previewList.Bind(ItemsControl.ItemsSourceProperty, new Binding("PreviewRows"));
            previewList.Bind(InputElement.IsEnabledProperty, new Binding("IsNotBusy"));
            previewList.Bind(AutomationProperties.NameProperty, new Binding("Text.PreviewName"));
            AutomationProperties.SetAutomationId(previewList, "QuickImport.Preview");
            // The panel that lays out the preview items comes from a separate builder.
            previewList.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildPreviewItemsPanel(serviceProvider));

            // The style is added to the list's own styles, so it affects only this list's item
            // containers. Stretch lets each row template fill the full width.
            var previewItemStyle = new Style(selector => selector.OfType<ListBoxItem>());
            previewItemStyle.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            previewItemStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 1, 4, 1)));
            // The minimum height is given as a double to match the property's type.
            previewItemStyle.Setters.Add(new Setter(Layoutable.MinHeightProperty, 28d));
            previewList.Styles.Add(previewItemStyle);

            // Each QuickChildImportRow item is shown with a control from the row builder, whose
            // bindings resolve against that row.
            previewList.ItemTemplate = new FuncDataTemplate<QuickChildImportRow>(
                (_, _) => (Control)BuildPreviewRowItem(serviceProvider));

            // Summary and submit
            var footerPanel = new StackPanel();
            rootGrid.Children.Add(footerPanel);
            Grid.SetRow(footerPanel, 4);
            footerPanel.SetValue(StackPanel.SpacingProperty, FindStaticResource("SpacingXS"));

            var countsText = new TextBlock();
            footerPanel.Children.Add(countsText);
            countsText.Bind(TextBlock.TextProperty, new Binding("CountsText"));
            countsText.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(countsText, "QuickImport.Counts");

            var errorText = new TextBlock();
            footerPanel.Children.Add(errorText);
            errorText.Classes.Add("fieldError");
            // The error line is shown only while HasError is true, and the warning line below
            // follows HasWarning in the same way.
            errorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
            errorText.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(errorText, "QuickImport.Error");

            var warningText = new TextBlock();
            footerPanel.Children.Add(warningText);
            warningText.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
            warningText.Bind(TextBlock.TextProperty, new Binding("WarningMessage"));
            warningText.TextWrapping = TextWrapping.Wrap;

            var emptyPreviewText = new TextBlock();
            footerPanel.Children.Add(emptyPreviewText);
            // The empty-preview hint is shown only when IsPreviewEmpty is true.
            emptyPreviewText.Bind(Visual.IsVisibleProperty, new Binding("IsPreviewEmpty"));
            emptyPreviewText.Bind(TextBlock.TextProperty, new Binding("Text.EmptyPreview"));

            var submitPanel = new WrapPanel();
            footerPanel.Children.Add(submitPanel);
            submitPanel.SetValue(WrapPanel.ItemSpacingProperty, FindStaticResource("SpacingS"));

            var submitButton = new Button();
            submitPanel.Children.Add(submitButton);
            submitButton.Classes.Add("primary");
            submitButton.Bind(ContentControl.ContentProperty, new Binding("Text.Submit"));
            submitButton.Bind(Button.CommandProperty, new Binding("SubmitCommand"));
            // Submitting needs both the command to allow execution and CanSubmit to be true.
            submitButton.Bind(InputElement.IsEnabledProperty, new Binding("CanSubmit"));
            AutomationProperties.SetAutomationId(submitButton, "QuickImport.Submit");

            // The scope is attached to the view itself, so name lookups from the view or its
            // descendants reach these registrations.
            NameScope.SetNameScope(view, nameScope);
            // Completing the scope marks registration as finished, which is why it comes only
            // after every named control has been added.
            nameScope.Complete();
        }
    }
}
