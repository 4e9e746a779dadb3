using System.Globalization;
using System.Resources;
using Shared.Debug;

namespace Shared.Client.Resources;

/// <summary>
/// Looks texts up by key in DisplayMessages.resx, in the language the UI last set.
/// </summary>
public static class I18NHelper
{
    private static readonly ResourceManager ResourceManager = new(typeof(DisplayMessages).FullName!, typeof(DisplayMessages).Assembly);

    /// <summary>
    /// Null until a locale is set; the lookups then follow the current UI culture.
    /// </summary>
    public static CultureInfo? Culture { get; private set; }

    /// <summary>
    /// The text for the key, e.g. "Exception.ConnectionFail"; a key without text gives the key
    /// itself.
    /// </summary>
    public static string Localize(string key)
    {
        var text = ResourceManager.GetString(key, Culture);
        if (text == null)
        {
            Log.Warn($"No text for '{key}'.");
        }

        return text ?? key;
    }

    /// <summary>
    /// Takes a locale as the UI sends it, e.g. "de-DE" or "de_DE". Languages without their own
    /// texts fall back to English; an unknown locale is logged and ignored.
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
        try
        {
            Culture = CultureInfo.GetCultureInfo(locale.Replace('_', '-'));
        }
        catch (CultureNotFoundException)
        {
            Log.Warn($"Unknown locale '{locale}'; keeping the current language.");
        }
    }
}
