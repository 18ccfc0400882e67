using System.ComponentModel;
using System.Globalization;

namespace PelveNor.Desktop.Locale;

/// <summary>
/// Holds the UI language. Strings reads its text through Strings.Culture, so switching the
/// language sets that culture and then tells listeners (view models, XAML bindings through the
/// indexer) to read their text again.
/// </summary>
public sealed class LocaleManager : INotifyPropertyChanged
{
    public static LocaleManager Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    private LocaleManager() { }

    /// <summary>Two-letter code of the current UI language: "en" or "ru".</summary>
    public string CurrentLanguage { get; private set; } = "en";

    /// <summary>
    /// Text of one Strings key in the current language, for XAML bindings such as
    /// <c>{Binding [StatusReady], Source={x:Static loc:LocaleManager.Instance}}</c> that follow a
    /// language switch without a restart. An unknown key shows as itself.
    /// </summary>
    public string this[string key] => Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;

    /// <summary>
    /// Accepts "en" and "ru"; anything else falls back to English so a damaged setting cannot
    /// leave the UI without text. Keys with no Russian text fall back to the English resources.
    /// </summary>
    public void SetLanguage(string code)
    {
        var lang = string.Equals(code, "ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
        CurrentLanguage = lang;
        Strings.Culture = CultureInfo.GetCultureInfo(lang);
        // An empty name tells WPF that every property changed, the indexer included, so one event
        // refreshes all bindings and runs each view-model handler once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
