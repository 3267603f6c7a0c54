using System.Globalization;
using System.Reflection;
using System.Resources;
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
        void Read(string name, Func<string> get)
        {
            try { get(); }
            catch (MissingManifestResourceException) { missing.Add(name); }
        }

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
        foreach (var value in Enum.GetValues<TextPreparationOperation>())
            Read("QuickPrepare" + value, () => new QuickChildImportViewModel.PreparationChoice(value).Label);
        foreach (var value in Enum.GetValues<ChildImportFormat>())
            Read("QuickFormat" + value, () => new QuickChildImportViewModel.FormatChoice(value).Label);
        foreach (var value in Enum.GetValues<ChildImportDelimiter>())
            Read("QuickDelimiter" + value, () => new QuickChildImportViewModel.DelimiterChoice(value).Label);

        Assert.Empty(missing);
    }
}
