/*
 * Checks the localisation resources against what the code reads. Every public string property of
 * LocalizationService, and every label built from navigation entries, languages, group kinds and
 * the three import enums, must resolve without a MissingManifestResourceException. Each language's
 * paste example must parse as one valid child row. Every translation must hold exactly the neutral
 * keys, with the same format placeholders. Problems are collected into lists and asserted empty at
 * the end, so one run reports all of them at once.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.ViewModels.Workspace;

namespace RazvojnaMapa.Tests;

public sealed class StringKeysTest
{
    [Fact]
    public void EveryTextTheProgramAsksForIsInTheResources()
    {
        var text = new LocalizationService(CultureInfo.GetCultureInfo("en-GB"));
        var missing = new List<string>();
        // Read records the name instead of stopping at the first gap; only a missing resource is
        // counted, and any other exception fails the test directly.
        void Read(string name, Func<string> get)
        {
            try { get(); }
            catch (MissingManifestResourceException) { missing.Add(name); }
        }

        // Indexers are skipped because they cannot be invoked without arguments.
        // DoNotWrapExceptions lets the resource exception arrive as itself rather than inside a
        // TargetInvocationException, so the catch in Read matches it.
        foreach (var property in typeof(LocalizationService).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.PropertyType == typeof(string) && property.GetIndexParameters().Length == 0))
            Read(property.Name, () => (string)property.GetMethod!.Invoke(text, BindingFlags.DoNotWrapExceptions, null, null, null)!);
        foreach (var entry in NavigationCatalog.All)
        {
            Read(entry.Destination + " label", () => entry.Label);
            Read(entry.Destination + " description", () => entry.Description);
        }
        foreach (var language in LocalizationService.Current.AvailableLanguages)
            Read(language.LabelKey, () => language.Label);
        foreach (var choice in new GroupTypeEditor().Choices)
            Read("GroupKind" + choice.Kind, () => choice.Label);
        // Looping over every enum member means a newly added member without its label text shows
        // up here; the reported name joins a prefix and the member name.
        foreach (var value in Enum.GetValues<TextPreparationOperation>())
            Read("QuickPrepare" + value, () => new QuickChildImportViewModel.PreparationChoice(value).Label);
        foreach (var value in Enum.GetValues<ChildImportFormat>())
            Read("QuickFormat" + value, () => new QuickChildImportViewModel.FormatChoice(value).Label);
        foreach (var value in Enum.GetValues<ChildImportDelimiter>())
            Read("QuickDelimiter" + value, () => new QuickChildImportViewModel.DelimiterChoice(value).Label);

        Assert.Empty(missing);
    }

    [Fact]
    public void EveryLanguagesPasteExampleImportsAsItReads()
    {
        foreach (var language in LocalizationService.Languages)
        {
            var example = LocalizationService.GetContent("QuickPasteExample", language.CultureName);
            // The detected delimiter, header flag and format drive the parse; a format Detect
            // cannot decide falls back to FirstLastBirth, and a null result from Detect makes the
            // test throw.
            var (delimiter, _, header, format) = ChildImport.Detect(example)!.Value;
            // Single requires the example to produce exactly one row, and the message names the
            // culture and example text, so a failure shows which translation broke.
            var line = Assert.Single(ChildImport.Parse(example, format ?? ChildImportFormat.FirstLastBirth, delimiter, header));
            Assert.True(line is { InvalidColumns: false, First.Length: > 0, Last.Length: > 0 } && ChildImport.TryDate(line.Birth, out _), language.CultureName + ": " + example);
        }
    }

    [Fact]
    public void EveryLanguageHoldsEachKeyWithTheSamePlaceholders()
    {
        var resources = new ResourceManager("RazvojnaMapa.Desktop.Localization.Resources.Strings", typeof(LocalizationService).Assembly);
        // Each key maps to its placeholders, sorted and joined with spaces, so their order in a
        // translation may differ but their count and format specifiers may not; "{1} of {0:N0}"
        // becomes "{0:N0} {1}".
        static Dictionary<string, string> Placeholders(ResourceSet set) => set.Cast<DictionaryEntry>().ToDictionary(
            entry => (string)entry.Key,
            entry => string.Join(" ", Regex.Matches((string)entry.Value!, @"\{\d+(:[^}]*)?\}").Select(match => match.Value).Order()));
        // The invariant resource set is the reference every translation is compared with; en-GB is
        // skipped in the loop below, so it is compared with nothing.
        var neutral = Placeholders(resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)!);
        var faults = new List<string>();
        foreach (var language in LocalizationService.Languages.Where(language => language.CultureName != "en-GB"))
        {
            ResourceSet? set = null;
            // The lookup walks from the language's resource culture through its parents and stops
            // before the invariant culture, so "sl-SI" may be served by an "sl" set. Passing false
            // for parent fallback keeps GetResourceSet from quietly returning the neutral set,
            // which would hide a missing translation.
            for (var culture = language.ResourceCulture; set is null && !culture.Equals(CultureInfo.InvariantCulture); culture = culture.Parent)
                set = resources.GetResourceSet(culture, true, false);
            if (set is null)
            {
                faults.Add(language.CultureName + ": no resources");
                continue;
            }
            var translated = Placeholders(set);
            // Both directions are checked: a neutral key that is missing or has different
            // placeholders, and a translated key the neutral set lacks.
            foreach (var (key, placeholders) in neutral)
                if (!translated.TryGetValue(key, out var found) || found != placeholders)
                    faults.Add(language.CultureName + ": " + key);
            faults.AddRange(translated.Keys.Except(neutral.Keys).Select(key => language.CultureName + ": unknown " + key));
        }

        Assert.Empty(faults);
    }
}
