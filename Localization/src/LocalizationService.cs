/*
 * Holds the app-wide language state as a singleton and notifies bindings when it changes.
 * InitializeLanguage or SetLanguage resolves a code, then ApplyLanguage stores it, announces
 * CurrentLanguageCode and FlowDirection, and sets CurrentCulture. That setter updates the thread
 * UI cultures and bumps RefreshToken so XAML text refreshes. GetString reads the compiled Strings
 * resources for the current culture or for a given code.
 */
using Avalonia.Media;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Localization;

public class LocalizationService : INotifyPropertyChanged
{
    public static LocalizationService Instance { get; } = new LocalizationService();

    public const string DefaultLanguageCode = "en";

    private string _currentLanguageCode = DefaultLanguageCode;
    private CultureInfo? _currentCulture;
    private int _refreshToken;

    public string CurrentLanguageCode => _currentLanguageCode;

    public CultureInfo CurrentCulture
    {
        // Null until InitializeLanguage or SetLanguage has run.
        get => _currentCulture!;
        set
        {
            // The same culture name returns early, so RefreshToken changes only on a real switch.
            if (_currentCulture?.Name == value?.Name) return;
            _currentCulture = value;
            CultureInfo.CurrentUICulture = value!;
            // Sets both the calling thread's UI culture and the default for threads created later.
            CultureInfo.DefaultThreadCurrentUICulture = value;
            _refreshToken++;
            OnPropertyChanged(nameof(RefreshToken));
        }
    }

    public void InitializeLanguage(string? savedCode)
    {
        // A saved code wins when Find accepts it; otherwise the installed system UI culture is
        // matched loosely, and "en" is the last resort.
        var resolved = LocalizationLanguages.Find(savedCode)?.Code;
        if (resolved == null)
        {
            var systemCulture = CultureInfo.InstalledUICulture ?? CultureInfo.CurrentUICulture;
            resolved = LocalizationLanguages.FindBestMatch(systemCulture.Name)?.Code
                ?? DefaultLanguageCode;
        }
        ApplyLanguage(resolved);
    }

    public void SetLanguage(string code)
    {
        // Unlike startup, this path does no loose culture matching, so an unknown code becomes
        // "en".
        var resolved = LocalizationLanguages.Find(code)?.Code ?? DefaultLanguageCode;
        ApplyLanguage(resolved);
    }

    private void ApplyLanguage(string resolvedCode)
    {
        var resourceCulture = LocalizationLanguages.GetResourceCulture(resolvedCode);
        _currentLanguageCode = resolvedCode;
        // These two notifications fire on every call, even when the code is unchanged.
        OnPropertyChanged(nameof(CurrentLanguageCode));
        OnPropertyChanged(nameof(FlowDirection));
        CurrentCulture = resourceCulture;
    }

    public FlowDirection FlowDirection => IsRightToLeftLanguage(_currentLanguageCode)
        ? FlowDirection.RightToLeft
        : FlowDirection.LeftToRight;

    public static bool IsRightToLeftLanguage(string? code) =>
        !string.IsNullOrWhiteSpace(code) &&
        code.Trim().StartsWith("ar", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bound from XAML via {loc:I18n ...}. Increments whenever the culture changes
    /// so MultiBinding converters re-evaluate.
    /// </summary>
    public int RefreshToken => _refreshToken;

    public string GetString(string key)
    {
        if (string.IsNullOrEmpty(key)) return key;
        // A missing key returns the key itself, so untranslated text shows its key.
        return Strings.ResourceManager.GetString(key, CurrentCulture) ?? key;
    }

    /// <summary>Resolve a string directly by language code, bypassing CurrentCulture.</summary>
    public static string GetString(string key, string languageCode)
    {
        if (string.IsNullOrEmpty(key)) return key;
        var culture = LocalizationLanguages.FindBestMatch(languageCode) ?? LocalizationLanguages.Find(DefaultLanguageCode)!;
        return Strings.ResourceManager.GetString(key, CultureInfo.GetCultureInfo(culture.ResourceCulture)) ?? key;
    }

    public string GetString(string key, params object[] args)
    {
        var format = GetString(key);
        // With a missing key, the key serves as the format string; placeholders beyond the
        // supplied args make string.Format throw a FormatException.
        return string.Format(format, args);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
