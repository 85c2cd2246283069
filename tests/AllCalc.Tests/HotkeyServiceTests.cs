/*
 * Checks the static text methods of HotkeyService in both directions, without a window or any
 * hotkey registration.
 */
using System.Windows.Input;
using AllCalc.Services;
using Xunit;

namespace AllCalc.Tests
{
    public class HotkeyServiceTests
    {
        [Fact]
        public void DefaultHotkeyParsesAndWritesBack()
        {
            // "3" is a single digit, so ParseHotkey maps it to Key.D0 + 3 = D3, and
            // GetHotkeyString writes D3 back as "3".
            Assert.True(HotkeyService.ParseHotkey("Ctrl+3", out Key key, out ModifierKeys modifiers));
            Assert.Equal(Key.D3, key);
            Assert.Equal(ModifierKeys.Control, modifiers);
            Assert.Equal("Ctrl+3", HotkeyService.GetHotkeyString(key, modifiers));
        }

        [Fact]
        public void ThreePartCombinationRoundTrips()
        {
            // Shift is passed before Control, but GetHotkeyString orders the modifiers Ctrl, Alt,
            // Shift, Win.
            string text = HotkeyService.GetHotkeyString(Key.F9, ModifierKeys.Shift | ModifierKeys.Control);
            Assert.Equal("Ctrl+Shift+F9", text);
            Assert.True(HotkeyService.ParseHotkey(text, out Key key, out ModifierKeys modifiers));
            Assert.Equal(Key.F9, key);
            Assert.Equal(ModifierKeys.Control | ModifierKeys.Shift, modifiers);
        }

        [Fact]
        public void TextWithoutValidKeyIsRejected()
        {
            // "Ctrl+Alt" leaves the key at None, and "NoSuchKey" fails Enum.TryParse.
            Assert.False(HotkeyService.ParseHotkey("Ctrl+Alt", out _, out _));
            Assert.False(HotkeyService.ParseHotkey("Ctrl+NoSuchKey", out _, out _));
        }
    }
}
