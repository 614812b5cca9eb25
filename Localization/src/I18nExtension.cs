/*
 * Supplies localized text to XAML. The markup extension builds a MultiBinding whose only input is
 * the service's RefreshToken, and the converter ignores that value and looks up the key passed as
 * the converter parameter. The token changes on every culture switch, so each bound property
 * re-runs the lookup and shows the new language.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Localization;

/// <summary>
/// XAML markup extension: {loc:I18n SomeKey}
/// Binds to LocalizationService.Instance.RefreshToken to trigger re-evaluation on
/// language switch.
/// </summary>
public class I18nExtension : MarkupExtension
{
    private readonly string _key;

    public I18nExtension(string key)
    {
        _key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var multiBinding = new MultiBinding
        {
            Converter = I18nKeyConverter.Instance,
            ConverterParameter = _key,
        };
        // The token's value is never read; this binding exists only so that its change
        // notification re-triggers the converter.
        multiBinding.Bindings.Add(new Binding(nameof(LocalizationService.RefreshToken))
        {
            Source = LocalizationService.Instance,
        });
        return multiBinding;
    }
}

public class I18nKeyConverter : IMultiValueConverter
{
    public static readonly I18nKeyConverter Instance = new I18nKeyConverter();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A null, empty or non-string parameter yields an empty string, and a key missing from the
        // resources comes back as the key itself.
        var key = parameter as string;
        return string.IsNullOrEmpty(key)
            ? string.Empty
            : LocalizationService.Instance.GetString(key);
    }

    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        var key = parameter as string;
        return string.IsNullOrEmpty(key)
            ? string.Empty
            : LocalizationService.Instance.GetString(key);
    }
}
