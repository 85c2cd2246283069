using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace AllCalc.Services
{
    /// <summary>
    /// One system-wide hotkey registered on a window's handle. The handle is kept as an IntPtr and
    /// HwndSource is reached only inside the methods, so the text methods also load where WPF's
    /// presentation assemblies are missing.
    /// </summary>
    public class HotkeyService : IDisposable
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private const int WM_HOTKEY = 0x0312;
        private const int HOTKEY_ID = 9000;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_WIN = 0x0008;

        private readonly IntPtr _windowHandle;
        private Action _callback;
        private bool _isRegistered = false;

        public HotkeyService(Window window)
        {
            _windowHandle = new WindowInteropHelper(window).Handle;
            HwndSource.FromHwnd(_windowHandle)?.AddHook(WndProc);
        }

        /// <summary>
        /// Returns false when Windows refuses the combination, as when another program holds it.
        /// </summary>
        public bool RegisterHotkey(Key key, ModifierKeys modifiers, Action callback)
        {
            UnregisterHotkey();

            uint fsModifiers = 0;
            if ((modifiers & ModifierKeys.Control) != 0) fsModifiers |= MOD_CONTROL;
            if ((modifiers & ModifierKeys.Alt) != 0) fsModifiers |= MOD_ALT;
            if ((modifiers & ModifierKeys.Shift) != 0) fsModifiers |= MOD_SHIFT;
            if ((modifiers & ModifierKeys.Windows) != 0) fsModifiers |= MOD_WIN;

            uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            if (!RegisterHotKey(_windowHandle, HOTKEY_ID, fsModifiers, vk))
            {
                Console.WriteLine($"[HotkeyService] RegisterHotKey failed, error: {Marshal.GetLastWin32Error()}");
                return false;
            }

            _callback = callback;
            _isRegistered = true;
            Console.WriteLine($"[HotkeyService] Hotkey registered: {GetHotkeyString(key, modifiers)}");
            return true;
        }

        public void UnregisterHotkey()
        {
            if (_isRegistered)
            {
                UnregisterHotKey(_windowHandle, HOTKEY_ID);
                _isRegistered = false;
                _callback = null;
                Console.WriteLine("[HotkeyService] Hotkey unregistered");
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
            {
                _callback?.Invoke();
                handled = true;
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            UnregisterHotkey();
            HwndSource.FromHwnd(_windowHandle)?.RemoveHook(WndProc);
        }

        /// <summary>
        /// Writes the form the settings window shows and stores: modifiers in the order Ctrl, Alt,
        /// Shift, Win, then the key, joined by '+', such as "Ctrl+Alt+C". Digit keys are written
        /// as the digit.
        /// </summary>
        public static string GetHotkeyString(Key key, ModifierKeys modifiers)
        {
            var parts = new List<string>();
            if ((modifiers & ModifierKeys.Control) != 0) parts.Add("Ctrl");
            if ((modifiers & ModifierKeys.Alt) != 0) parts.Add("Alt");
            if ((modifiers & ModifierKeys.Shift) != 0) parts.Add("Shift");
            if ((modifiers & ModifierKeys.Windows) != 0) parts.Add("Win");

            if (key >= Key.D0 && key <= Key.D9)
                parts.Add((key - Key.D0).ToString());
            else
                parts.Add(key.ToString());

            return string.Join("+", parts);
        }

        /// <summary>
        /// Reads the form GetHotkeyString writes. Text with no key, such as "Ctrl+Alt", or with a
        /// name that is no key gives false.
        /// </summary>
        public static bool ParseHotkey(string text, out Key key, out ModifierKeys modifiers)
        {
            key = Key.None;
            modifiers = ModifierKeys.None;
            if (string.IsNullOrWhiteSpace(text)) return false;

            foreach (string rawPart in text.Split('+'))
            {
                string part = rawPart.Trim();
                switch (part.ToLowerInvariant())
                {
                    case "ctrl": modifiers |= ModifierKeys.Control; break;
                    case "alt": modifiers |= ModifierKeys.Alt; break;
                    case "shift": modifiers |= ModifierKeys.Shift; break;
                    case "win": modifiers |= ModifierKeys.Windows; break;
                    default:
                        if (part.Length == 1 && char.IsDigit(part[0]))
                            key = Key.D0 + (part[0] - '0');
                        else if (part.Length == 0 || char.IsDigit(part[0]) || !Enum.TryParse(part, true, out key))
                            return false;
                        break;
                }
            }

            return key != Key.None;
        }
    }
}
