/*
 * Backs a settings dialog that loads application options from the SettingsManager singleton into
 * fields and controls, lets the user edit them, and writes them back only when Save is pressed.
 * Checkbox, radio and slider handlers copy control state into private fields; SaveSettings
 * persists those fields, and SaveButton_Click then raises HotkeyChanged and calls the owner's tray
 * update. Theme and opacity changes go out at once through ThemeChanged and OpacityChanged. The
 * hotkey is captured by a focus, key-down and key-up sequence on HotkeyTextBox that holds a
 * pending key and modifier set and confirms it once every modifier is released. While capturing, a
 * MainWindow owner has its own hotkey paused and later restored.
 */
using AllCalc.Services;
using System;
using System.Windows;
using System.Windows.Input;

namespace AllCalc
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and reused for both the update check and the update
        /// itself.
        /// </summary>
        private UpdateService _updateService;
        private SettingsManager _settings;
        /// <summary>
        /// Has no initializer, so it stays false unless LoadSettings reads a parsable HotkeyEnabled
        /// value.
        /// </summary>
        private bool _hotkeyEnabled;
        /// <summary>
        /// True from HotkeyTextBox gaining focus until it loses focus or Escape is pressed; both
        /// key handlers return at once while it is false, and the command binding reads it on every
        /// query.
        /// </summary>
        private bool _isCapturingHotkey = false;
        private bool _minimizeToTray = true;
        private bool _startWithWindows = false;
        /// <summary>
        /// Together with _currentModifiers this holds the pending combination between key-down and
        /// the key-up that confirms it; Key.None with some modifiers set means only modifiers have
        /// been pressed so far.
        /// </summary>
        private Key _currentKey = Key.None;
        private ModifierKeys _currentModifiers = ModifierKeys.None;
        /// <summary>
        /// Set after a key-up confirms a hotkey, so the following key-ups, which find no pending
        /// modifiers, leave the confirmed text in place instead of showing the waiting prompt
        /// again; any key-down clears it.
        /// </summary>
        private bool _hotkeyJustSet = false;

        private bool _autoUpdateEnabled = true;
        private string _selectedTheme = "dark";
        private double _windowOpacity = 1.0;
        /// <summary>
        /// The confirmed hotkey text: LostFocus and Escape show it again and SaveSettings persists
        /// it. It keeps this initial value only if the stored Hotkey string is empty.
        /// </summary>
        private string _hotkeyString = "Ctrl+Alt+C";

        public double WindowOpacity
        {
            get { return _windowOpacity; }
            // Every assignment raises OpacityChanged, even when the value is unchanged, and
            // nothing here clamps the value.
            set
            {
                _windowOpacity = value;
                OpacityChanged?.Invoke(this, _windowOpacity);
            }
        }

        // 이벤트
        public event EventHandler<double> OpacityChanged;
        public event EventHandler<string> ThemeChanged;
        public event EventHandler<HotkeyChangedEventArgs> HotkeyChanged;
        
        public SettingsWindow()
        {
            InitializeComponent();

            _updateService = new UpdateService();
            // LoadSettings needs the controls from InitializeComponent and must run before
            // ApplyCurrentTheme, so that the stored theme rather than the field's initial value
            // picks the brushes. The command binding added below reads _isCapturingHotkey in its
            // lambdas on each call, so it follows capture state without being added again.
            LoadSettings();
            DisplayVersion();
            ApplyCurrentTheme();
            
            // 단축키 캡처 중 명령 처리 차단
            this.CommandBindings.Add(new CommandBinding(
                ApplicationCommands.NotACommand,
                (s, e) => { e.Handled = _isCapturingHotkey; },
                (s, e) => { e.CanExecute = !_isCapturingHotkey; }
            ));
        }

        /// <summary>
        /// Copies either the Light-prefixed or the Dark-prefixed resource set into eight generic
        /// resource keys. Only the exact string "light" selects the light set, so any other stored
        /// value, including an unknown one, falls back to dark.
        /// </summary>
        private void ApplyCurrentTheme()
        {
            // 현재 선택된 테마에 따라 리소스 적용
            if (_selectedTheme == "light")
            {
                this.Resources["WindowBg"] = this.Resources["LightWindowBg"];
                this.Resources["TitleBarBg"] = this.Resources["LightTitleBarBg"];
                this.Resources["BorderColor"] = this.Resources["LightBorderColor"];
                this.Resources["TextPrimary"] = this.Resources["LightTextPrimary"];
                this.Resources["TextSecondary"] = this.Resources["LightTextSecondary"];
                this.Resources["ButtonBg"] = this.Resources["LightButtonBg"];
                this.Resources["ButtonBgHover"] = this.Resources["LightButtonBgHover"];
                this.Resources["GroupBg"] = this.Resources["LightGroupBg"];
            }
            else
            {
                this.Resources["WindowBg"] = this.Resources["DarkWindowBg"];
                this.Resources["TitleBarBg"] = this.Resources["DarkTitleBarBg"];
                this.Resources["BorderColor"] = this.Resources["DarkBorderColor"];
                this.Resources["TextPrimary"] = this.Resources["DarkTextPrimary"];
                this.Resources["TextSecondary"] = this.Resources["DarkTextSecondary"];
                this.Resources["ButtonBg"] = this.Resources["DarkButtonBg"];
                this.Resources["ButtonBgHover"] = this.Resources["DarkButtonBgHover"];
                this.Resources["GroupBg"] = this.Resources["DarkGroupBg"];
            }
        }

        /// <summary>
        /// Shows whatever string UpdateVersionManager reports as the last update version; a new
        /// manager is created for each call.
        /// </summary>
        private void DisplayVersion()
        {
            var versionManager = new UpdateVersionManager();
            var version = versionManager.GetLastUpdateVersion();
            VersionText.Text = version;
            Console.WriteLine($"[SettingsWindow] Displaying version: {version}");
        }

        /// <summary>
        /// Each setting is applied only when the stored string is non-empty; otherwise the field's
        /// initial value and the control's own state stand. All blocks share one try, so a value
        /// that bool.Parse rejects, such as "yes", throws into the catch. Every later block is then
        /// skipped, while the earlier ones stay applied.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                _settings = SettingsManager.Instance;

                // 자동 업데이트 설정
                string autoUpdate = _settings.GetValue("Application", "AutoUpdate", "True");
                if (!string.IsNullOrEmpty(autoUpdate))
                {
                    _autoUpdateEnabled = bool.Parse(autoUpdate);
                    AutoUpdateCheckBox.IsChecked = _autoUpdateEnabled;
                }

                // 테마 설정
                string theme = _settings.GetValue("Application", "Theme", "dark");
                if (!string.IsNullOrEmpty(theme))
                {
                    // A stored value other than "light" checks the dark radio but keeps the raw
                    // string in _selectedTheme. SaveSettings writes that string back unchanged
                    // unless a radio handler replaces it.
                    _selectedTheme = theme;
                    if (theme == "light")
                        LightThemeRadio.IsChecked = true;
                    else
                        DarkThemeRadio.IsChecked = true;
                }

                // 투명도 설정
                string opacity = _settings.GetValue("Application", "WindowOpacity", "1");
                // Unparsable text is ignored. A parsed value is clamped to 0.3..1.0, so "0.1"
                // becomes 0.3 and shows "30%", and "1.5" becomes 1.0 and shows "100%". The (int)
                // cast truncates, so 0.756 shows "75%".
                if (!string.IsNullOrEmpty(opacity) && double.TryParse(opacity, out double opacityValue))
                {
                    _windowOpacity = Math.Max(0.3, Math.Min(1.0, opacityValue));
                    OpacitySlider.Value = _windowOpacity;
                    OpacityValueText.Text = string.Format("{0}%", (int)(_windowOpacity * 100));
                }

                // 단축키 설정
                string hotkeyEnabled = _settings.GetValue("Application", "HotkeyEnabled", "True");
                if (!string.IsNullOrEmpty(hotkeyEnabled))
                {
                    _hotkeyEnabled = bool.Parse(hotkeyEnabled);
                    HotkeyEnabledCheckBox.IsChecked = _hotkeyEnabled;
                }

                // The default passed here is "Ctrl+3", so the field's "Ctrl+Alt+C" remains only
                // when this call returns an empty string.
                string hotkey = _settings.GetValue("Application", "Hotkey", "Ctrl+3");
                if (!string.IsNullOrEmpty(hotkey))
                {
                    _hotkeyString = hotkey;

                    HotkeyTextBox.Text = _hotkeyString;
                }

                // Tray 설정
                string minimizeToTray = _settings.GetValue("Application", "MinimizeToTray", "True");
                if (!string.IsNullOrEmpty(minimizeToTray))
                {
                    _minimizeToTray = bool.Parse(minimizeToTray);
                }
                else
                {
                    // 설정값이 없으면 기본값 true로 설정
                    _minimizeToTray = true;
                }
                // Unlike the other checkboxes, this one is set even when the stored value is
                // empty, using the true assigned in the else branch.
                MinimizeToTrayCheckBox.IsChecked = _minimizeToTray;

                string startWithWindows = _settings.GetValue("Application", "StartWithWindows", "False");
                if (!string.IsNullOrEmpty(startWithWindows))
                {
                    _startWithWindows = bool.Parse(startWithWindows);
                    StartWithWindowsCheckBox.IsChecked = _startWithWindows;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SettingsWindow] Error loading settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes all seven fields to the Application section and then calls Save. Booleans go
        /// through bool.ToString as "True" or "False", which bool.Parse accepts on the next load.
        /// On any exception it shows an error box and returns false, and SaveButton_Click uses that
        /// result to decide whether to go on.
        /// </summary>
        private bool SaveSettings()
        {
            try
            {
                if (_settings == null) _settings = SettingsManager.Instance;

                _settings.SetValue("Application", "AutoUpdate", _autoUpdateEnabled.ToString());
                _settings.SetValue("Application", "Theme", _selectedTheme);
                // double.ToString with no arguments uses the current culture, the same culture
                // double.TryParse uses in LoadSettings.
                _settings.SetValue("Application", "WindowOpacity", _windowOpacity.ToString());
                _settings.SetValue("Application", "HotkeyEnabled", _hotkeyEnabled.ToString());
                _settings.SetValue("Application", "Hotkey", _hotkeyString);
                _settings.SetValue("Application", "MinimizeToTray", _minimizeToTray.ToString());
                _settings.SetValue("Application", "StartWithWindows", _startWithWindows.ToString());

                _settings.Save();
                Console.WriteLine("[SettingsWindow] Settings saved");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SettingsWindow] Error saving settings: {ex.Message}");
                MessageBox.Show("설정을 저장할 수 없습니다: " + ex.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        
        /// <summary>
        /// DragMove lets the custom title bar move the window; WPF only allows it while the left
        /// mouse button is down, which this event ensures.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException when the window was opened with
        /// Show rather than ShowDialog. The exception is swallowed and Close runs either way;
        /// SaveButton_Click and CancelButton_Click repeat this pattern.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.DialogResult = false;
            }
            catch (InvalidOperationException)
            {
                // Dialog result already set
            }
            this.Close();
        }

        private void AutoUpdateCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it with true maps both false and the
            // indeterminate null to false; the other checkbox handlers do the same.
            _autoUpdateEnabled = AutoUpdateCheckBox.IsChecked == true;
            Console.WriteLine($"[SettingsWindow] Auto update: {_autoUpdateEnabled}");
        }

        /// <summary>
        /// As an async void handler, exceptions from the awaited calls land in the catch below and
        /// are shown in UpdateStatusText. The finally block re-enables the button on every path,
        /// including after this.Close on success.
        /// </summary>
        private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckUpdateButton.IsEnabled = false;
                UpdateStatusText.Text = "업데이트 확인 중...";
                UpdateStatusText.Visibility = Visibility.Visible;

                bool hasUpdate = await _updateService.CheckForUpdatesAsync();
                
                if (hasUpdate)
                {
                    UpdateStatusText.Text = "새로운 업데이트가 있습니다!";
                    
                    // 사용자에게 업데이트 진행 여부 확인
                    var result = MessageBox.Show(
                        "새로운 업데이트가 있습니다. 지금 업데이트하시겠습니까?",
                        "업데이트 가능",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);
                        
                    if (result == MessageBoxResult.Yes)
                    {
                        // 메인 창 임시 숨기기
                        var mainWindow = this.Owner;
                        // This window and the owner are hidden before the update starts. The owner
                        // reference is taken first so it can be shown again if the update fails.
                        this.Hide();
                        if (mainWindow != null)
                        {
                            mainWindow.Hide();
                            Console.WriteLine("[SettingsWindow] Main window hidden for update");
                        }
                        
                        // Progress 창 표시
                        var progressWindow = new UpdateProgressWindow();
                        progressWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        progressWindow.Show();
                        
                        // Progress<T> captures the synchronization context current when it is
                        // created, here the UI thread, so reports from PerformUpdateAsync reach
                        // the progress window on that thread.
                        var progress = new Progress<string>(message =>
                        {
                            progressWindow.UpdateProgress(message);
                        });
                        
                        bool success = await _updateService.PerformUpdateAsync(progress);
                        // On success only this window is closed; the hidden owner and the progress
                        // window are left as they are.
                        if (success)
                        {
                            // 업데이트가 곧 앱을 종료하므로 여기서는 Progress 창이 그대로 보임
                            this.Close();
                        }
                        else
                        {
                            progressWindow.ShowError("업데이트 실패");
                            // The error stays visible for three seconds. Then the progress window
                            // closes, and the owner and this window are shown again.
                            await System.Threading.Tasks.Task.Delay(3000);
                            progressWindow.Close();
                            
                            // 메인 창 복원
                            if (mainWindow != null)
                            {
                                mainWindow.Show();
                                mainWindow.Activate();
                            }
                            this.Show();
                            UpdateStatusText.Text = "업데이트 실패";
                        }
                    }
                }
                else
                {
                    UpdateStatusText.Text = "최신 버전을 사용 중입니다.";
                }
            }
            catch (Exception ex)
            {
                UpdateStatusText.Text = "오류: " + ex.Message;
                Console.WriteLine($"[SettingsWindow] Update check error: {ex.Message}");
            }
            finally
            {
                CheckUpdateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// If neither radio is checked, _selectedTheme keeps its previous value, but the theme is
        /// still reapplied and ThemeChanged is still raised.
        /// </summary>
        private void ThemeRadio_Changed(object sender, RoutedEventArgs e)
        {
            if (DarkThemeRadio.IsChecked == true)
            {
                _selectedTheme = "dark";
            }
            else if (LightThemeRadio.IsChecked == true)
            {
                _selectedTheme = "light";
            }
            Console.WriteLine($"[SettingsWindow] Theme selected: {_selectedTheme}");

            ApplyCurrentTheme();

            // 테마 변경 이벤트 발생
            ThemeChanged?.Invoke(this, _selectedTheme);
        }

        /// <summary>
        /// Settings are saved first, then the owner is notified; if saving fails the window stays
        /// open. HotkeyChanged is raised even if the owner is not a MainWindow, but the tray update
        /// needs a MainWindow owner.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!SaveSettings()) return;

            // 메인 창에 단축키 변경 요청
            var mainWindow = this.Owner as MainWindow;
            HotkeyChanged?.Invoke(this, new HotkeyChangedEventArgs(_hotkeyEnabled, _hotkeyString));

            // 메인 창에 Tray 설정 변경 요청
            if (mainWindow != null)
            {
                mainWindow.UpdateTraySettings(_minimizeToTray, _startWithWindows);
            }
            
            try
            {
                this.DialogResult = true;
            }
            catch (InvalidOperationException)
            {
                // Dialog result already set
            }
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.DialogResult = false;
            }
            catch (InvalidOperationException)
            {
                // Dialog result already set
            }
            this.Close();
        }

        /// <summary>
        /// The null checks are needed because this handler can run while InitializeComponent is
        /// still building the window, before both named elements are assigned. The value is bounded
        /// only by the slider's own Minimum and Maximum.
        /// </summary>
        private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (OpacitySlider != null && OpacityValueText != null)
            {
                // The WindowOpacity assignment below stores the same value again; that assignment
                // is what raises OpacityChanged, so every slider move is previewed live rather
                // than only on Save.
                _windowOpacity = OpacitySlider.Value;
                OpacityValueText.Text = string.Format("{0}%", (int)(_windowOpacity * 100));

                // 실시간으로 메인 윈도우 투명도 적용
                // MainWindow에서 이 값을 받아 적용하도록 함
                WindowOpacity = _windowOpacity;
            }
        }

        // 단축키 체크박스 이벤트
        private void HotkeyEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Only the field changes; it reaches the rest of the program only through the
            // HotkeyChanged event raised on Save.
            _hotkeyEnabled = HotkeyEnabledCheckBox.IsChecked == true;
            Console.WriteLine($"[SettingsWindow] Hotkey enabled: {_hotkeyEnabled}");
        }

        // 단축키 입력 관련 이벤트
        private void HotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Outside capture mode the key is left alone. While capturing, Handled stops the text
            // box from inserting text or otherwise acting on the keys.
            if (!_isCapturingHotkey) return;
            
            // 기본 키 처리 방지
            e.Handled = true;
            
            // Any key-down starts a new attempt, so a later key-up may show the waiting prompt
            // again.
            _hotkeyJustSet = false; // 새로운 키 입력 시작
            
            // ESC 키는 취소
            if (e.Key == Key.Escape)
            {
                // Escape discards the pending combination and shows the last confirmed hotkey.
                // Focus stays in the box with capture off, so further keys are not captured until
                // the box loses focus and regains it.
                HotkeyTextBox.Text = _hotkeyString;
                HotkeyTextBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                _isCapturingHotkey = false;
                _currentKey = Key.None;
                _currentModifiers = ModifierKeys.None;
                _hotkeyJustSet = false; // 플래그 리셋
                
                // 원래 상태로 복원
                if (HotkeyStatusText != null)
                {
                    HotkeyStatusText.Visibility = Visibility.Hidden;
                }
                if (HotkeyHelperText != null)
                {
                    HotkeyHelperText.Text = "단축키를 변경하려면 텍스트 박스를 클릭하고 원하는 키 조합을 누르세요.";
                }
                
                // ESC 취소 시 기존 단축키 복원
                var mainWindow = this.Owner as MainWindow;
                if (mainWindow != null)
                {
                    // This balances the TemporarilyDisableHotkey call made in GotFocus; LostFocus
                    // calls RestoreHotkey again when focus later leaves the box.
                    mainWindow.RestoreHotkey();
                    Console.WriteLine("[SettingsWindow] Restored hotkey after ESC cancel");
                }
                return;
            }
            
            // 수정자 키 조합 체크
            ModifierKeys currentModifiers = Keyboard.Modifiers;
            
            // 더 정확한 키 체크 - ImeProcessed 이벤트 처리
            Key capturedKey = e.Key;
            
            // IME 처리 중인 키인 경우
            if (capturedKey == Key.ImeProcessed)
            {
                // With an IME active, the event reports ImeProcessed and the real key is in
                // ImeProcessedKey; DeadCharProcessedKey is tried when that is None.
                capturedKey = e.ImeProcessedKey;
                if (capturedKey == Key.None)
                {
                    capturedKey = e.DeadCharProcessedKey;
                }
                Console.WriteLine($"[SettingsWindow] ImeProcessed key detected: {capturedKey}");
            }
            
            // 시스템 키인 경우 (Alt가 눌려진 상태)
            if (capturedKey == Key.System)
            {
                // WPF reports Key.System while Alt is held and for F10, and puts the real key in
                // SystemKey. For anything but F10, Alt is added when Keyboard.Modifiers lacks it.
                // F10 keeps the modifiers as read, so F10 pressed alone is later rejected for
                // having no modifier.
                capturedKey = e.SystemKey;
                // F10 키는 시스템 키로 취급되지만 일반 키로 처리
                if (capturedKey == Key.F10)
                {
                    Console.WriteLine($"[SettingsWindow] F10 key detected without Alt");
                }
                // Alt가 눌린 상태에서 시스템 키 입력 시 Alt를 수정자로 추가
                else if (!currentModifiers.HasFlag(ModifierKeys.Alt))
                {
                    currentModifiers |= ModifierKeys.Alt;
                }
            }
            
            Console.WriteLine($"[SettingsWindow] KeyDown - Key: {e.Key}, SystemKey: {e.SystemKey}, ImeProcessedKey: {e.ImeProcessedKey}, ActualKey: {capturedKey}, Modifiers: {currentModifiers}");
            
            // 수정자 키만 눌린 경우 (상태 업데이트하고 키 대기)
            if (capturedKey == Key.LeftAlt || capturedKey == Key.RightAlt || 
                capturedKey == Key.LeftCtrl || capturedKey == Key.RightCtrl ||
                capturedKey == Key.LeftShift || capturedKey == Key.RightShift ||
                capturedKey == Key.LWin || capturedKey == Key.RWin)
            {
                // A modifier-only press records the modifiers and clears any earlier key. For
                // example, with Ctrl and Shift held the text is "Ctrl + Shift + ", and TrimEnd
                // strips every trailing space and plus to show "Ctrl + Shift". The confirmed form
                // at key-up has no spaces.
                _currentModifiers = currentModifiers;
                _currentKey = Key.None; // 일반 키는 초기화
                
                // 수정자 키 조합 표시
                string modifierText = "";
                if ((currentModifiers & ModifierKeys.Control) != 0)
                    modifierText += "Ctrl + ";
                if ((currentModifiers & ModifierKeys.Alt) != 0)
                    modifierText += "Alt + ";
                if ((currentModifiers & ModifierKeys.Shift) != 0)
                    modifierText += "Shift + ";
                if ((currentModifiers & ModifierKeys.Windows) != 0)
                    modifierText += "Win + ";
                    
                if (!string.IsNullOrEmpty(modifierText))
                {
                    // + 제거하고 표시
                    string displayText = modifierText.TrimEnd(' ', '+');
                    HotkeyTextBox.Text = displayText;
                    HotkeyTextBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 255, 150)); // 연한 녹색
                    
                    // 실시간 상태 업데이트
                    if (HotkeyStatusText != null)
                    {
                        HotkeyStatusText.Text = "✅ 유효한 단축키 (키를 떼면 확정)";
                        HotkeyStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 255, 150)); // 연한 녹색
                    }
                }
                return;
            }
            
            // 일반 키 입력 시
            if (capturedKey != Key.None && capturedKey != Key.ImeProcessed)
            {
                // 수정자 없이 일반 키만 입력한 경우 무시
                if (currentModifiers == ModifierKeys.None)
                {
                    // A key without Ctrl, Alt, Shift or Win is rejected and the pending
                    // combination is cleared. The matching key-up then finds no pending modifiers
                    // and replaces this message with the waiting prompt.
                    HotkeyTextBox.Text = "조합키를 함께 누르세요 (Ctrl, Alt, Shift + 키)";
                    HotkeyTextBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 150, 150)); // 연한 빨간색
                    
                    // 실시간 상태 업데이트
                    if (HotkeyStatusText != null)
                    {
                        HotkeyStatusText.Text = "❌ 조합키가 필요합니다 (Ctrl, Alt, Shift 중 하나 이상)";
                        HotkeyStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 150, 150)); // 연한 빨간색
                    }
                    
                    _currentKey = Key.None;
                    _currentModifiers = ModifierKeys.None;
                    return;
                }
                
                // 키를 떼면 확정되도록 현재 조합 보관
                _currentKey = capturedKey;
                // The combination is only held here. _hotkeyString changes on the key-up after
                // every modifier is released, and GetHotkeyString builds both this preview and
                // that final text.
                _currentModifiers = currentModifiers;
                
                string keyStr = HotkeyService.GetHotkeyString(capturedKey, currentModifiers);
                HotkeyTextBox.Text = keyStr;
                HotkeyTextBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 255, 150)); // 연한 녹색
                
                // 유효한 단축키 상태 표시
                if (HotkeyStatusText != null)
                {
                    HotkeyStatusText.Text = "✅ 유효한 단축키";
                    HotkeyStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 255, 150)); // 연한 녹색
                }
                
                Console.WriteLine($"[SettingsWindow] New hotkey captured: {keyStr} (Key: {capturedKey}, Modifiers: {currentModifiers})");
            }
        }
        
        private void HotkeyTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Entering the box starts a fresh capture. The pending combination is cleared while
            // _hotkeyString keeps the last confirmed value, and the owner's hotkey stays paused
            // until LostFocus or Escape calls RestoreHotkey.
            _isCapturingHotkey = true;
            
            // 포커스를 받으면 초기화
            _currentKey = Key.None;
            _currentModifiers = ModifierKeys.None;
            _hotkeyJustSet = false; // 플래그 리셋
            
            HotkeyTextBox.Text = "새 단축키를 누르세요...";
            HotkeyTextBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 170)); // 회색
            
            // 캡처 중일 때 기존 핫키 일시 비활성화
            var mainWindow = this.Owner as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.TemporarilyDisableHotkey();
                Console.WriteLine("[SettingsWindow] Temporarily disabled hotkey for capture");
            }
            
            // 상태 텍스트 표시
            if (HotkeyHelperText != null)
            {
                HotkeyHelperText.Text = "Ctrl, Alt, Shift, Win 키와 함께 문자/숫자 키를 조합하세요";
            }
            if (HotkeyStatusText != null)
            {
                HotkeyStatusText.Visibility = Visibility.Visible;
                HotkeyStatusText.Text = "⌨️ 키 입력 대기 중...";
                HotkeyStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 170)); // 회색
            }
        }

        private void HotkeyTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (!_isCapturingHotkey) return;
            
            // Confirmation waits until Keyboard.Modifiers reports nothing held, so the combination
            // is fixed at the last release rather than the first. Releasing the main key while
            // modifiers are still down only refreshes the preview.
            e.Handled = true;
            
            // 키 업 시 진짜 단축키가 있으면 확정
            ModifierKeys currentMods = Keyboard.Modifiers;
            
            // 수정자 키를 모두 놓은 경우
            if (currentMods == ModifierKeys.None)
            {
                // 저장된 수정자가 있으면 확정
                if (_currentModifiers != ModifierKeys.None)
                {
                    // With a key, GetHotkeyString forms the text. With only modifiers, the flags
                    // are joined by "+" in Ctrl, Alt, Shift, Win order; for example, Ctrl and
                    // Shift give "Ctrl+Shift+", trimmed to "Ctrl+Shift".
                    if (_currentKey != Key.None)
                    {
                        _hotkeyString = HotkeyService.GetHotkeyString(_currentKey, _currentModifiers);
                    }
                    else
                    {
                        // 수정자만 있는 경우 - 수정자 조합으로 설정
                        _hotkeyString = "";
                        if ((_currentModifiers & ModifierKeys.Control) != 0) _hotkeyString += "Ctrl+";
                        if ((_currentModifiers & ModifierKeys.Alt) != 0) _hotkeyString += "Alt+";
                        if ((_currentModifiers & ModifierKeys.Shift) != 0) _hotkeyString += "Shift+";
                        if ((_currentModifiers & ModifierKeys.Windows) != 0) _hotkeyString += "Win+";
                        _hotkeyString = _hotkeyString.TrimEnd('+');
                    }
                    
                    HotkeyTextBox.Text = _hotkeyString;
                    HotkeyTextBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                    
                    // 상태 업데이트
                    if (HotkeyStatusText != null)
                    {
                        HotkeyStatusText.Text = "✅ 설정됨: " + _hotkeyString;
                        HotkeyStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(78, 201, 176));
                    }
                    if (HotkeyHelperText != null)
                    {
                        HotkeyHelperText.Text = "다른 단축키를 바로 설정하려면 새 키 조합을 누르세요";
                    }
                    
                    Console.WriteLine("[SettingsWindow] Hotkey auto-confirmed on key release: " + _hotkeyString);
                    
                    // 설정 완료 후 상태 초기화 (새로운 단축키 설정 준비)
                    _hotkeyJustSet = true;
                    // Clearing the pending pair sends later key-ups to the branch below, where
                    // _hotkeyJustSet keeps the confirmed text on screen; the next key-down can
                    // start another combination at once.
                    _currentKey = Key.None;
                    _currentModifiers = ModifierKeys.None;
                }
                else if (_isCapturingHotkey && !_hotkeyJustSet)
                {
                    // 캡처 중이지만 단축키가 설정되지 않은 경우 - 다시 입력 대기 상태로
                    HotkeyTextBox.Text = "새 단축키를 누르세요...";
                    HotkeyTextBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 170));
                    if (HotkeyStatusText != null)
                    {
                        HotkeyStatusText.Text = "⌨️ 키 입력 대기 중...";
                        HotkeyStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 170));
                    }
                }
            }
            else
            {
                // 수정자 키 조합 표시
                string modifierText = "";
                // Some modifiers are still held. If a full combination is pending, its preview is
                // shown again. Otherwise the held modifiers are shown followed by "...": releasing
                // Shift from Ctrl+Shift with no key shows "Ctrl + ...", and releasing Ctrl
                // afterwards confirms "Ctrl+Shift".
                if ((currentMods & ModifierKeys.Control) != 0)
                    modifierText += "Ctrl + ";
                if ((currentMods & ModifierKeys.Alt) != 0)
                    modifierText += "Alt + ";
                if ((currentMods & ModifierKeys.Shift) != 0)
                    modifierText += "Shift + ";
                if ((currentMods & ModifierKeys.Windows) != 0)
                    modifierText += "Win + ";
                    
                if (!string.IsNullOrEmpty(modifierText))
                {
                    if (_currentKey != Key.None && _currentModifiers != ModifierKeys.None)
                    {
                        // 이전 키가 설정된 상태
                        string previewKey = HotkeyService.GetHotkeyString(_currentKey, _currentModifiers);
                        HotkeyTextBox.Text = previewKey;
                        HotkeyTextBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 255, 150));
                        if (HotkeyStatusText != null)
                        {
                            HotkeyStatusText.Text = "✅ 유효한 단축키";
                            HotkeyStatusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 255, 150));
                        }
                    }
                    else
                    {
                        HotkeyTextBox.Text = modifierText + "...";
                        HotkeyTextBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
                    }
                }
            }
        }
        
        private void HotkeyTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box ends capture, drops any unconfirmed combination by showing
            // _hotkeyString again, and resumes the owner's hotkey. A confirmed hotkey stays only
            // in memory until Save.
            _isCapturingHotkey = false;
            _hotkeyJustSet = false; // 플래그 리셋
            
            // 포커스를 잃으면 현재 설정된 단축키 표시
            HotkeyTextBox.Text = _hotkeyString;
            HotkeyTextBox.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            
            // 상태 텍스트 숨김
            if (HotkeyStatusText != null)
            {
                HotkeyStatusText.Visibility = Visibility.Hidden;
            }
            
            // 캡처 종료 시 기존 핫키 복원
            var mainWindow = this.Owner as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.RestoreHotkey();
                Console.WriteLine("[SettingsWindow] Restored hotkey after capture");
            }
            
            // 도움말 텍스트 복원
            if (HotkeyHelperText != null)
            {
                HotkeyHelperText.Text = "단축키를 변경하려면 텍스트 박스를 클릭하고 원하는 키 조합을 누르세요.";
            }
        }

        private void ResetHotkeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the field and the box text change. The default is persisted and announced only
            // when Save is pressed, so Cancel or Close leaves the stored hotkey as it was. The
            // status and helper texts are not touched.
            _hotkeyString = "Ctrl+Alt+C";
            HotkeyTextBox.Text = _hotkeyString;
            Console.WriteLine("[SettingsWindow] Hotkey reset to default");
        }
        
        // Tray 설정 체크박스 이벤트 핸들러
        private void MinimizeToTrayCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _minimizeToTray = MinimizeToTrayCheckBox.IsChecked == true;
            Console.WriteLine($"[SettingsWindow] Minimize to tray: {_minimizeToTray}");
        }
        
        /// <summary>
        /// Like the tray option, this reaches the owner only through UpdateTraySettings after a
        /// successful save.
        /// </summary>
        private void StartWithWindowsCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _startWithWindows = StartWithWindowsCheckBox.IsChecked == true;
            Console.WriteLine($"[SettingsWindow] Start with Windows: {_startWithWindows}");
        }

        /// <summary>
        /// Carries the enable flag and hotkey text as they were when Save was pressed; both
        /// properties can still be set after construction.
        /// </summary>
        public class HotkeyChangedEventArgs : EventArgs
        {
            public bool Enabled { get; set; }
            public string Hotkey { get; set; }

            public HotkeyChangedEventArgs(bool enabled, string hotkey)
            {
                Enabled = enabled;
                Hotkey = hotkey;
            }
        }
    }
}
