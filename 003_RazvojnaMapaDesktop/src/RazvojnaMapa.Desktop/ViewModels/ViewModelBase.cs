using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using RazvojnaMapa.Desktop.Localization;

namespace RazvojnaMapa.Desktop.ViewModels;

/// <summary>
/// Zajednička baza svih čitljivih ViewModel-a: pamti prevodilac aktivnog jezika
/// i javlja zainteresovanima kada se jezik promeni.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// Jedini prevodilac kog ovaj ViewModel sme da koristi.
    /// </summary>
    public LocalizationService Text { get; } = LocalizationService.Current;

    /// <summary>
    /// The weak registration needs no unregistering; the handler uses the recipient instead of
    /// capturing this, so the messenger never keeps the view model alive.
    /// </summary>
    protected ViewModelBase() =>
        WeakReferenceMessenger.Default.Register<LocalizationService.LanguageChanged>(this, (recipient, message) =>
        {
            var self = (ViewModelBase)recipient;
            // Text is fixed at construction, so only changes from that same service instance
            // apply.
            if (self.Text == message.Source)
            {
                self.OnLanguageChanged();
            }
        });

    /// <summary>
    /// Obrazac kojim korisnik u određenom jeziku podrazumevano zapisuje datum.
    /// </summary>
    public string DatePattern => Text.Culture.DateTimeFormat.ShortDatePattern;

    /// <summary>
    /// Hook za podklase sa svojim tekstovima; podrazumevano javlja promenu
    /// svih svojstava.
    /// </summary>
    protected virtual void OnLanguageChanged() => OnPropertyChanged(string.Empty);
}
