/*
 * Drives the shared LocalizationService and the LocalizationLanguages matching helpers. The tests
 * check how language codes resolve to supported options and cultures and how strings are looked up
 * and formatted. They also check that bound Avalonia visuals and I18nExtension bindings follow a
 * language switch. Each test first sets the language it needs, because the previous test leaves
 * its own choice in the shared instance.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Localization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Localization.Tests
{
    // LocalizationService is one process-wide instance: the tests run one after another.
    public class LocalizationTests
    {
        private static LocalizationService Service => LocalizationService.Instance;

        [Fact]
        public void InitializeLanguage_TakesSavedCode_ElseOsCulture_ElseEnglish()
        {
            Service.InitializeLanguage("de-DE");
            // The region is dropped when only the base language is offered, so "de-DE" becomes
            // "de" and the culture follows it.
            Assert.Equal("de", Service.CurrentLanguageCode);
            Assert.Equal("de", Service.CurrentCulture.Name);

            Service.InitializeLanguage("zh-TW");
            // The option code is lowercase, while the culture name keeps the standard casing
            // "zh-Hant".
            Assert.Equal("zh-hant", Service.CurrentLanguageCode);
            Assert.Equal("zh-Hant", Service.CurrentCulture.Name);

            // An unknown saved code falls to the OS culture, and an unsupported OS culture to English.
            Service.InitializeLanguage("xx");
            // The expected code is worked out from the machine's installed UI culture, so the test
            // holds on any OS locale.
            string os = LocalizationLanguages.FindBestMatch(CultureInfo.InstalledUICulture.Name)?.Code;
            Assert.Equal(os ?? "en", Service.CurrentLanguageCode);

            // Unlike InitializeLanguage, SetLanguage with an unsupported code is expected to go to
            // English and not to the OS culture.
            Service.SetLanguage("fil-PH");
            Assert.Equal("en", Service.CurrentLanguageCode);
        }

        [Fact]
        public void CodeMatching_FollowsTheLegacyMapSubtagAndCultureRules()
        {
            Assert.Equal("hi", LocalizationLanguages.GetResourceCulture("in").Name);
            Assert.Equal("pt", LocalizationLanguages.Find("pt-PT").Code);
            Assert.Equal("zh-hans", LocalizationLanguages.FindBestMatch("zh").Code);
            Assert.Equal("zh-hant", LocalizationLanguages.FindBestMatch("zh-Hant-TW").Code);
            Assert.Null(LocalizationLanguages.FindBestMatch("sr-Latn-RS"));
            // "in-ID" is the legacy tag for Indonesian, not the Hindi option "in".
            Assert.Equal("id", LocalizationLanguages.Find("in-ID").Code);
        }

        [Fact]
        public void GetString_ReturnsEnglishText_PlainFormattedAndByLanguage()
        {
            Service.SetLanguage("fr");
            Assert.Equal("Lock", Service.GetString("ShellMenuLock"));
            Assert.Equal("Locked by alice", Service.GetString("ShellMenuLockedBy", "alice"));
            // The static overload takes a language code as its second argument, whereas the
            // instance overload's extra arguments fill the format.
            Assert.Equal("Tools", LocalizationService.GetString("ShellMenuTools", "ja-JP"));
            // An unknown key comes back as the key itself.
            Assert.Equal("NoSuchKey", Service.GetString("NoSuchKey"));
        }

        [AvaloniaFact]
        public void Arabic_TurnsBoundVisualsRightToLeft()
        {
            var border = new Border();
            Service.SetLanguage("en");
            // The border is bound while English is active, so the later switch shows that the
            // binding follows changes rather than copying the value once.
            FlowDirectionBinder.Bind(border);
            Assert.Equal(FlowDirection.LeftToRight, border.FlowDirection);

            Service.SetLanguage("ar-SA");
            Assert.Equal(FlowDirection.RightToLeft, Service.FlowDirection);
            Assert.Equal(FlowDirection.RightToLeft, border.FlowDirection);
        }

        [AvaloniaFact]
        public void I18nExtension_RefreshesItsTextOnLanguageSwitch()
        {
            Service.SetLanguage("en");
            // ProvideValue needs no service provider here and hands back a MultiBinding whose
            // converter produces the text.
            var binding = (MultiBinding)new I18nExtension("ShellMenuUnlock").ProvideValue(null);
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, binding);
            Assert.Equal("Unlock", text.Text);

            var changed = new List<string>();
            PropertyChangedEventHandler handler = (s, e) => changed.Add(e.PropertyName);
            Service.PropertyChanged += handler;
            Service.SetLanguage("es");
            // The handler is removed at once, so the long-lived instance keeps no reference into
            // this test.
            Service.PropertyChanged -= handler;

            Assert.Contains(nameof(LocalizationService.RefreshToken), changed);
            // Calls the converter directly with RefreshToken as its only value and with the
            // binding's own parameter, as the binding would after the change.
            Assert.Equal("Unlock", binding.Converter.Convert(new List<object> { Service.RefreshToken },
                typeof(string), binding.ConverterParameter, CultureInfo.CurrentCulture));
            Assert.Equal("Unlock", text.Text);
        }
    }
}
