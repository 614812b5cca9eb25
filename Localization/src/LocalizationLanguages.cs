/*
 * Defines the languages the app offers and resolves arbitrary language codes to one of them. Find
 * normalizes a code through an alias table and a two-letter primary-subtag fallback, then matches
 * it against the supported list. FindBestMatch adds a .NET culture lookup for codes that Find
 * rejects. GetResourceCulture chains both and falls back to the default language to produce the
 * culture used for resource lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Localization;

public class LanguageOption
{
    public LanguageOption(string code, string displayName, string? resourceCulture = null)
    {
        Code = code;
        DisplayName = displayName;
        // ResourceCulture defaults to the code itself; "zh-hans" passes "zh-Hans" and "in" passes
        // "hi" explicitly.
        ResourceCulture = resourceCulture ?? code;
    }

    public string Code { get; }

    public string DisplayName { get; }

    /// <summary>Culture used for the compiled Strings resource lookup when it differs from Code (e.g. zh-Hans vs zh-hans).</summary>
    public string ResourceCulture { get; }

    public override string ToString() => DisplayName;
}

public static class LocalizationLanguages
{
    /// <summary>
    /// The alias table and FindBestMatch both resolve into these entries, and FindBestMatch's scan
    /// returns the first entry, in this order, whose language matches.
    /// </summary>
    public static readonly IReadOnlyList<LanguageOption> SupportedLanguages = new List<LanguageOption>
    {
        new LanguageOption("en", "English"),
        new LanguageOption("zh-hans", "简体中文", "zh-Hans"),
        new LanguageOption("zh-hant", "繁體中文", "zh-Hant"),
        new LanguageOption("ar", "العربية"),
        new LanguageOption("es", "Español"),
        new LanguageOption("in", "हिन्दी", "hi"),
        new LanguageOption("pt", "Português (Brasil)"),
        new LanguageOption("fr", "Français"),
        new LanguageOption("de", "Deutsch"),
        new LanguageOption("ja", "日本語"),
        new LanguageOption("ko", "한국어"),
        new LanguageOption("el", "Ελληνικά"),
        new LanguageOption("ru", "Русский"),
        new LanguageOption("it", "Italiano"),
        new LanguageOption("id", "Bahasa Indonesia"),
        new LanguageOption("vi", "Tiếng Việt"),
        new LanguageOption("nl", "Nederlands"),
    };

    /// <summary>
    /// Maps aliases, compared case-insensitively, to a Code in SupportedLanguages; for example,
    /// "ZH-TW" gives "zh-hant" and "hi-IN" gives "in".
    /// </summary>
    private static readonly Dictionary<string, string> LegacyCodeMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "en",
            ["en-us"] = "en",
            ["zh-cn"] = "zh-hans",
            ["zh-sg"] = "zh-hans",
            ["zh-hans"] = "zh-hans",
            ["zh-tw"] = "zh-hant",
            ["zh-hk"] = "zh-hant",
            ["zh-mo"] = "zh-hant",
            ["zh-hant"] = "zh-hant",
            ["ar"] = "ar",
            ["ar-sa"] = "ar",
            ["es"] = "es",
            ["es-es"] = "es",
            ["in"] = "in",
            ["hi"] = "in",
            ["hi-in"] = "in",
            ["in-id"] = "id",
            ["pt"] = "pt",
            ["pt-br"] = "pt",
            ["fr"] = "fr",
            ["fr-fr"] = "fr",
            ["de"] = "de",
            ["de-de"] = "de",
            ["ja"] = "ja",
            ["ja-jp"] = "ja",
            ["ko"] = "ko",
            ["ko-kr"] = "ko",
            ["el"] = "el",
            ["el-gr"] = "el",
            ["ru"] = "ru",
            ["ru-ru"] = "ru",
            ["it"] = "it",
            ["it-it"] = "it",
            ["id"] = "id",
            ["id-id"] = "id",
            ["vi"] = "vi",
            ["vi-vn"] = "vi",
            ["nl"] = "nl",
            ["nl-nl"] = "nl",
        };

    public static bool IsSupported(string? code) => Find(code) != null;

    public static LanguageOption? Find(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        var normalized = NormalizeCode(code);
        foreach (var language in SupportedLanguages)
        {
            if (string.Equals(language.Code, normalized, StringComparison.OrdinalIgnoreCase))
                return language;
        }

        return null;
    }

    /// <summary>
    /// Returns the alias target when there is one. Otherwise it returns the trimmed code in lower
    /// case, which may name no supported language.
    /// </summary>
    public static string NormalizeCode(string code)
    {
        var trimmed = code.Trim();
        if (LegacyCodeMap.TryGetValue(trimmed, out var mapped))
            return mapped;

        // Try primary language subtag (e.g. fr-CA -> fr)
        if (trimmed.Length > 2 && trimmed[2] == '-')
        {
            // Only a two-letter first subtag is tried. For example, "fr-CA" yields "fr", but
            // "zh-Hant-TW" falls through, because "zh" has no alias, and becomes "zh-hant-tw".
            var primary = trimmed[..2];
            if (LegacyCodeMap.TryGetValue(primary, out var mappedPrimary))
                return mappedPrimary;
        }

        return trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// Tries Find first, then asks .NET for the culture and compares languages, so names that
    /// normalization leaves unmatched can still resolve; unknown or malformed names give null
    /// instead of throwing.
    /// </summary>
    public static LanguageOption? FindBestMatch(string? code)
    {
        var exact = Find(code);
        if (exact != null)
            return exact;

        if (string.IsNullOrWhiteSpace(code))
            return null;

        CultureInfo culture;
        try
        {
            culture = CultureInfo.GetCultureInfo(code.Trim());
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }

        // Chinese is split by script or region. A name containing "Hant" or ending in -TW, -HK or
        // -MO picks traditional, and any other Chinese culture, including plain "zh", picks
        // simplified.
        if (string.Equals(culture.TwoLetterISOLanguageName, "zh", StringComparison.OrdinalIgnoreCase))
        {
            var name = culture.Name;
            var isTraditional = name.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                                name.EndsWith("-TW", StringComparison.OrdinalIgnoreCase) ||
                                name.EndsWith("-HK", StringComparison.OrdinalIgnoreCase) ||
                                name.EndsWith("-MO", StringComparison.OrdinalIgnoreCase);
            return Find(isTraditional ? "zh-hant" : "zh-hans");
        }

        // Builds a CultureInfo from each ResourceCulture and compares two-letter language names;
        // when nothing matches, the method returns null and callers apply their own default.
        foreach (var language in SupportedLanguages)
        {
            var target = CultureInfo.GetCultureInfo(language.ResourceCulture);
            if (string.Equals(target.TwoLetterISOLanguageName, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
                return language;
        }

        return null;
    }

    public static CultureInfo GetResourceCulture(string? code)
    {
        // FindBestMatch repeats Find internally. The last fallback depends on "en" being present
        // in SupportedLanguages, which the null-forgiving operator below assumes.
        var option = Find(code) ?? FindBestMatch(code) ?? Find(LocalizationService.DefaultLanguageCode);
        return CultureInfo.GetCultureInfo(option!.ResourceCulture);
    }
}
