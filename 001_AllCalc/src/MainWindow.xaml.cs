/*
 * Hosts one TemplateCalculator in a borderless window and switches which template it shows, using
 * a menu tree read from templates/app.json at startup. A choice made through the category tabs and
 * dropdown, or through the category and type popups, ends in LoadCalculatorFromMenuItem or
 * LoadCalculatorByFile. These load the template into the same instance, resize the window to the
 * item's limits and focus the calculator. Values read from SettingsManager drive the window
 * opacity, the theme, tray behaviour, the Windows Run entry and a global hotkey, and the settings
 * dialog pushes live changes back through events. Closing hides the window to the tray unless
 * ExitApplication has set _isReallyClosing. The menu fields, _currentCategory and the lazily
 * fetched _settings are shared across these paths, and hotkey registration waits for
 * SourceInitialized.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AllCalc.Views;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Forms;
using AllCalc.Services;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;

namespace AllCalc
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Menu tree and window defaults parsed from app.json. It stays null when the file is
        /// missing or deserialization fails, and each method that walks it checks for null first.
        /// </summary>
        private AppConfig appConfig;
        /// <summary>
        /// The single calculator control shown in CalculatorHost. Every menu choice reloads a
        /// template into this same instance rather than creating a new one.
        /// </summary>
        private TemplateCalculator _calculatorInstance;
        /// <summary>
        /// Name of the selected top-level menu. ShowTypeModal looks it up by name in
        /// appConfig.menus to decide which children to list, so it must equal some menu's name for
        /// the type popup to open.
        /// </summary>
        private string _currentCategory = "계산기";
        /// <summary>
        /// Name of the calculator entry most recently chosen. It is set by LoadCalculator and by
        /// each selection path.
        /// </summary>
        private string _currentType = "일반 계산기";
        /// <summary>
        /// Created only in InitializeHotkeyService, so it is null until SourceInitialized fires.
        /// UpdateHotkey, TemporarilyDisableHotkey and OnClosed reach it through ?. and skip it
        /// before then.
        /// </summary>
        private HotkeyService _hotkeyService;
        /// <summary>
        /// Stays hidden while the window is on screen and is made visible only when the window is
        /// hidden to the tray. ShowWindow and the hotkey callback hide it again.
        /// </summary>
        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Set only by ExitApplication. While it is false and _minimizeToTray is on, a close
        /// request becomes a hide.
        /// </summary>
        private bool _isReallyClosing = false;
        /// <summary>
        /// SettingsManager.Instance, fetched on first use by whichever settings method runs first,
        /// so none of them depends on call order.
        /// </summary>
        private SettingsManager _settings;
        /// <summary>
        /// Default used until LoadTraySettings or UpdateTraySettings overwrites it; it decides
        /// whether closing hides or really closes.
        /// </summary>
        private bool _minimizeToTray = true;
        /// <summary>
        /// Mirrors the last state written to the Run registry value by UpdateStartupRegistry.
        /// </summary>
        private bool _startWithWindows = false;
        /// <summary>
        /// Hotkey text captured by TemporarilyDisableHotkey for RestoreHotkey. It stays empty until
        /// the first capture, and RestoreHotkey does nothing while it is empty.
        /// </summary>
        private string _savedHotkeyString = "";
        
        public MainWindow()
        {
            // Must run first, because CalculatorHost, CategoryTabs and ModalOverlay, used below,
            // are XAML-named elements that it creates.
            InitializeComponent();
            Console.WriteLine("[MainWindow] Constructor called");
            
            // app.json 로드
            Console.WriteLine("[MainWindow] Loading app.json...");
            // Must come before LoadCalculator. It fills appConfig, sizes the window and builds the
            // tabs, and LoadCalculator falls back to the "calculator" template when appConfig is
            // absent.
            LoadAppConfig();

            // 계산기 인스턴스 생성 및 호스트에 설정
            Console.WriteLine("[MainWindow] Creating calculator instance...");
            // Created before LoadCalculator, which calls LoadTemplate on it, and before
            // LoadAndApplySettings, which passes the theme to it and checks it for the WebView
            // opacity message.
            _calculatorInstance = new TemplateCalculator();
            CalculatorHost.Content = _calculatorInstance;

            // 템플릿 파일로 계산기 로드
            Console.WriteLine("[MainWindow] Loading Calculator...");
            LoadCalculator();
            
            // 키보드 이벤트 로깅용 핸들러
            this.PreviewTextInput += MainWindow_PreviewTextInput;
            // PreviewKeyDown tunnels from the window down before the focused element sees the key,
            // which lets Escape close the popup first.
            this.PreviewKeyDown += MainWindow_PreviewKeyDown;
            // TextInput 이벤트도 등록 (Bubble 단계에서도 캐치)
            this.TextInput += MainWindow_PreviewTextInput;
            // PreviewMouseDown으로 모달 외부 클릭 처리
            this.PreviewMouseDown += MainWindow_PreviewMouseDown;
            
            // The steps below depend on the calculator created above: LoadAndApplySettings hands
            // the saved theme to it through ApplyTheme.
            Console.WriteLine("[MainWindow] Keyboard event handlers attached");
            
            // 설정 적용
            LoadAndApplySettings();
            
            // 시스템 트레이 초기화
            InitializeSystemTray();
            
            // 트레이 설정 로드
            LoadTraySettings();
            
            // Window handle은 SourceInitialized 이후에 사용 가능
            SourceInitialized += (s, e) =>
            {
                // Runs once, when the Win32 handle exists. HotkeyService is built on this window
                // at that point and the saved hotkey is registered.
                Console.WriteLine("[MainWindow] Window handle created, initializing hotkey service");
                InitializeHotkeyService();
            };
            
            // Closing 이벤트 핸들러 - 최소화 대신 창 숨김
            Closing += (s, e) =>
            {
                Console.WriteLine($"[MainWindow] Window closing - _isReallyClosing: {_isReallyClosing}, _minimizeToTray: {_minimizeToTray}");
                // This handler is raised from base.OnClosing, after the OnClosing override has
                // already applied the same test to the same event arguments. A hidden window can
                // be brought back from the tray menu, by double-clicking the tray icon or with the
                // hotkey.
                if (!_isReallyClosing && _minimizeToTray)
                {
                    e.Cancel = true;
                    this.Hide();
                    _notifyIcon.Visible = true;
                    Console.WriteLine("[MainWindow] Window hidden and moved to tray");
                }
            };
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Bound to the custom title bar's left-button press. DragMove requires the left button
            // to be down, which this event guarantees.
            this.DragMove();
        }

        #region Category Tabs Methods

        /// <summary>
        /// Reads templates/app.json from the application base directory with JavaScriptSerializer
        /// into AppConfig, applies defaultWidth and defaultHeight when windowStyle is present, and
        /// builds the tabs. A missing file shows an error box and leaves appConfig null. Any
        /// exception, including one from tab creation, shows another box, and appConfig keeps
        /// whatever had been assigned before the failure.
        /// </summary>
        private void LoadAppConfig()
        {
            try
            {
                string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", "app.json");
                
                if (File.Exists(jsonPath))
                {
                    string jsonContent = File.ReadAllText(jsonPath);
                    var serializer = new JavaScriptSerializer();
                    appConfig = serializer.Deserialize<AppConfig>(jsonContent);
                    
                    // 윈도우 크기 설정
                    if (appConfig?.defaultSettings?.windowStyle != null)
                    {
                        // Applied only when windowStyle exists. AdjustWindowSize may change both
                        // values again when the first calculator loads.
                        this.Width = appConfig.defaultSettings.windowStyle.defaultWidth;
                        this.Height = appConfig.defaultSettings.windowStyle.defaultHeight;
                    }
                    
                    // Tabs are built only when the file was found, so a missing file leaves
                    // CategoryTabs as declared in XAML.
                    CreateCategoryTabs();
                }
                else
                {
                    MessageBox.Show("app.json 파일을 찾을 수 없습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"app.json 로드 중 오류 발생: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces every child of CategoryTabs with one button per menu, in appConfig order. Tag
        /// carries the MenuItem so CategoryTab_Click can recover it. Focusable false keeps keyboard
        /// focus on the calculator when a tab is clicked. The first menu's name becomes the current
        /// category.
        /// </summary>
        private void CreateCategoryTabs()
        {
            if (appConfig == null || appConfig.menus == null) return;

            CategoryTabs.Children.Clear();
            
            bool first = true;
            foreach (var menu in appConfig.menus)
            {
                // The Foreground brush taken through FindResource is a fixed value, not a live
                // reference, so ApplyTheme must reassign it on each tab whenever the theme
                // changes.
                var tabButton = new Button
                {
                    Content = menu.name,
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(0, 2, 12, 0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = (System.Windows.Media.SolidColorBrush)FindResource("CalcSelectorText"),
                    FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Fonts/#Pretendard"),
                    FontSize = 12,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = menu,
                    Focusable = false
                };

                // 커스텀 템플릿 적용
                tabButton.Style = CreateTabButtonStyle();

                // 첫 번째 카테고리는 선택 상태로 설정
                if (first)
                {
                    // Only the first menu is recorded. LoadCalculator sets the category again from
                    // menus[0] right after.
                    _currentCategory = menu.name;
                    first = false;
                }

                // A click opens that menu's dropdown and does not load anything by itself.
                tabButton.Click += CategoryTab_Click;
                CategoryTabs.Children.Add(tabButton);
            }
        }

        /// <summary>
        /// Builds a new Style per button whose ControlTemplate is a Border with CornerRadius 4
        /// wrapping a centered ContentPresenter. The template has no triggers, so the button shows
        /// no hover or pressed change of its own.
        /// </summary>
        private Style CreateTabButtonStyle()
        {
            var style = new Style(typeof(Button));
            var template = new ControlTemplate(typeof(Button));
            
            var border = new FrameworkElementFactory(typeof(Border));
            // Binding to the templated parent's Background is what lets the Transparent set on
            // each button show. Without it the Border would have no background at all.
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.PaddingProperty, new Thickness(0));
            
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            contentPresenter.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            
            border.AppendChild(contentPresenter);
            template.VisualTree = border;
            
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        /// <summary>
        /// Recovers the MenuItem placed in Tag by CreateCategoryTabs and returns quietly for any
        /// other sender. The category name is recorded even when the menu has no children and no
        /// dropdown opens.
        /// </summary>
        private void CategoryTab_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;
            var menu = button.Tag as MenuItem;
            if (menu == null) return;

            _currentCategory = menu.name;

            // 하위 메뉴 드롭다운 표시
            ShowSubcategoryDropdown(menu, button);
        }

        /// <summary>
        /// Rebuilds the dropdown list on each open, with one hoverable row per child. A menu
        /// without children returns before touching the popup, so its previous content and open
        /// state remain. Brushes are looked up with FindResource when the rows are built, and
        /// because the rows are rebuilt on every open they pick up the current theme.
        /// </summary>
        private void ShowSubcategoryDropdown(MenuItem categoryMenu, Button tabButton)
        {
            if (categoryMenu.children == null || categoryMenu.children.Count == 0) return;

            SubcategoryList.Children.Clear();
            
            foreach (var child in categoryMenu.children)
            {
                var item = new Border
                {
                    Padding = new Thickness(12, 8, 12, 8),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                var text = new TextBlock
                {
                    Text = child.name,
                    FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Fonts/#Pretendard"),
                    FontSize = 12,
                    Foreground = (System.Windows.Media.SolidColorBrush)FindResource("TextPrimary")
                };
                
                item.Child = text;

                // 호버 효과
                item.MouseEnter += (s, e) => {
                    // BorderColor is looked up at hover time, so the hover tint follows a theme
                    // change made while the list is open.
                    item.Background = (System.Windows.Media.SolidColorBrush)FindResource("BorderColor");
                };
                item.MouseLeave += (s, e) => {
                    item.Background = System.Windows.Media.Brushes.Transparent;
                };

                // 하위 메뉴 클릭 이벤트
                item.MouseDown += (s, e) => {
                    // The popup closes before the load, so any error box from the load appears
                    // with the dropdown already gone.
                    _currentType = child.name;
                    SubcategoryDropdown.IsOpen = false;
                    LoadCalculatorFromMenuItem(child);
                };

                SubcategoryList.Children.Add(item);
            }

            // 팝업 위치 설정
            SubcategoryDropdown.PlacementTarget = tabButton;
            // PlacementTarget is set before IsOpen, so the popup is positioned against the tab
            // that was just clicked.
            SubcategoryDropdown.IsOpen = true;
        }

        #endregion

        #region Title Bar Buttons

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Minimizing leaves the window on the taskbar. Only closing sends it to the tray.
            this.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close goes through OnClosing, so with _minimizeToTray on this hides the window
            // instead of exiting.
            this.Close();
        }

        #endregion

        /// <summary>
        /// Initial load: picks the first child of menus[0], records both names and loads it by
        /// file. Only the first category is checked. When there are no menus or that category has
        /// no children, the template named "calculator" is loaded instead. Exceptions are logged
        /// and shown in a box.
        /// </summary>
        private void LoadCalculator()
        {
            try
            {
                // 기본적으로 첫 번째 카테고리의 첫 번째 항목을 로드
                if (appConfig != null && appConfig.menus != null && appConfig.menus.Count > 0)
                {
                    var firstCategory = appConfig.menus[0];
                    if (firstCategory.children != null && firstCategory.children.Count > 0)
                    {
                        var firstMenu = firstCategory.children[0];
                        _currentCategory = firstCategory.name;
                        _currentType = firstMenu.name;
                        UpdateCategoryDisplay(firstCategory.name);
                        UpdateTypeDisplay(firstMenu.name);
                        // The return runs even when LoadCalculatorByFile rejected the item for
                        // lacking a file, so the "calculator" fallback is not tried in that case.
                        LoadCalculatorByFile(firstMenu);
                        return;
                    }
                }
                
                // 폴백: 기본 계산기 로드
                _calculatorInstance.LoadTemplate("calculator");
                Console.WriteLine("[MainWindow] Default calculator loaded");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error loading calculator: {ex.Message}");
                MessageBox.Show($"Error loading calculator: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Logging only. It is attached to both PreviewTextInput and TextInput, so a character that
        /// reaches the bubbling stage is logged twice.
        /// </summary>
        private void MainWindow_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Console.WriteLine($"[MainWindow] TextInput: '{e.Text}'");
        }

        /// <summary>
        /// Acts only on Escape while ModalOverlay is open. Marking it handled stops the keydown
        /// from reaching the focused element, and every other key passes through untouched.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Console.WriteLine($"[MainWindow] PreviewKeyDown: {e.Key}");
            
            // ESC 키로 모달 닫기 (WebView2에 도달하기 전에)
            if (e.Key == Key.Escape && ModalOverlay.IsOpen)
            {
                HideModal();
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Tunnels before any child sees the press. GetPosition gives coordinates relative to the
        /// popup child's top-left corner, and anything outside 0..ActualWidth by 0..ActualHeight
        /// counts as outside. Example: a 240x320 child and a press at (250, 10) give X greater than
        /// 240, so the popup closes and the press is consumed. A press inside leaves Handled false
        /// and routes on.
        /// </summary>
        private void MainWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // 모달이 열려있으면 모달 영역 밖 클릭 여부 확인
            if (ModalOverlay.IsOpen)
            {
                var child = ModalOverlay.Child as FrameworkElement;
                if (child != null)
                {
                    var localPosition = e.GetPosition(child);
                    
                    // 모달 영역 밖을 클릭하면 모달 닫기
                    if (localPosition.X < 0 || localPosition.Y < 0 ||
                        localPosition.X > child.ActualWidth || localPosition.Y > child.ActualHeight)
                    {
                        HideModal();
                        e.Handled = true;
                        return;
                    }
                }
            }
            
            // 그 외 클릭은 WebView2로 전달
            e.Handled = false;
        }

        /// <summary>
        /// When the popup is already open, it is closed now and reopened at Background priority.
        /// The close is therefore processed before ShowCategoryModal clears and refills the shared
        /// ModalContent. ShowModal then adds its own 100 ms wait.
        /// </summary>
        private void CategorySelector_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 모달이 이미 열려있으면 닫고 새로 열기
            if (ModalOverlay.IsOpen)
            {
                ModalOverlay.IsOpen = false;
                
                // 즉시 새 모달 열기
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowCategoryModal();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ShowCategoryModal();
            }
        }

        /// <summary>
        /// Same close-then-reopen sequence as CategorySelector_MouseDown, for the type list.
        /// </summary>
        private void TypeSelector_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 모달이 이미 열려있으면 닫고 새로 열기
            if (ModalOverlay.IsOpen)
            {
                ModalOverlay.IsOpen = false;
                
                // 즉시 새 모달 열기
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowTypeModal();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                ShowTypeModal();
            }
        }

        private void ModalItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 모달 내부 클릭 이벤트 처리 - 배경 클릭으로 닫히지 않도록 함
            e.Handled = true;
        }

        /// <summary>
        /// Clears the shared ModalContent, anchors the popup below CategoryDisplay when that
        /// element exists, and lists every top-level menu. Picking one records it, closes the
        /// popup, waits, then reuses the same popup for that category's types. Without a menu tree
        /// it shows an error box and returns with the content already cleared and the popup not
        /// opened.
        /// </summary>
        private void ShowCategoryModal()
        {
            ModalContent.Children.Clear();
            
            if (appConfig == null || appConfig.menus == null)
            {
                MessageBox.Show("메뉴 정보를 불러올 수 없습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // PlacementTarget 설정 - 드롭다운 박스의 하단에 맞춤
            var categoryDisplay = this.FindName("CategoryDisplay") as FrameworkElement;
            if (categoryDisplay != null)
            {
                // With Bottom placement the popup's top-left sits at the target's bottom-left, and
                // the offsets shift it 10 units left and 5 down.
                ModalOverlay.PlacementTarget = categoryDisplay;
                ModalOverlay.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                // 드롭다운 박스와 정확히 맞추기 위한 조정
                ModalOverlay.HorizontalOffset = -10;
                ModalOverlay.VerticalOffset = 5;
            }

            foreach (var menu in appConfig.menus)
            {
                var item = CreateModalItem(menu.icon, menu.name);
                // Awaiting Task.Delay resumes on the UI thread, so ShowTypeModal can touch the
                // popup. With ShowModal's 100 ms, the type list appears about 250 ms after the
                // click.
                item.MouseDown += async (s, e) =>
                {
                    _currentCategory = menu.name;
                    UpdateCategoryDisplay(menu.name);
                    
                    // 카테고리 모달 닫기
                    HideModal();
                    
                    // 카테고리 변경 시 모달이 닫힐 시간을 기다린 후 타입 모달 열기
                    await Task.Delay(150);
                    
                    // 타입 모달 열기
                    ShowTypeModal();
                };
                ModalContent.Children.Add(item);
            }

            ShowModal();
        }

        /// <summary>
        /// Anchors the popup below TypeDisplay and finds the first menu whose name equals
        /// _currentCategory. It lists that menu's children, substituting a default icon where the
        /// icon is empty. An unknown category or a null children list shows a warning box and
        /// leaves the popup closed.
        /// </summary>
        private void ShowTypeModal()
        {
            ModalContent.Children.Clear();
            
            if (appConfig == null || appConfig.menus == null)
            {
                MessageBox.Show("메뉴 정보를 불러올 수 없습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // PlacementTarget 설정 - 드롭다운 박스의 하단에 맞춤
            var typeDisplay = this.FindName("TypeDisplay") as FrameworkElement;
            if (typeDisplay != null)
            {
                ModalOverlay.PlacementTarget = typeDisplay;
                ModalOverlay.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                // 드롭다운 박스와 정확히 맞추기 위한 조정
                ModalOverlay.HorizontalOffset = -10;
                ModalOverlay.VerticalOffset = 5;
            }

            // 선택된 카테고리의 children을 표시
            MenuItem selectedMenu = null;
            foreach (var menu in appConfig.menus)
            {
                if (menu.name == _currentCategory)
                {
                    selectedMenu = menu;
                    break;
                }
            }

            if (selectedMenu == null || selectedMenu.children == null)
            {
                MessageBox.Show($"{_currentCategory}의 하위 메뉴를 찾을 수 없습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            foreach (var menu in selectedMenu.children)
            {
                // 아이콘이 없으면 기본 아이콘 사용
                string icon = string.IsNullOrEmpty(menu.icon) ? "M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z" : menu.icon;
                var item = CreateModalItem(icon, menu.name);
                
                // HideModal runs before LoadCalculatorByFile, so the popup is already closing when
                // the window is resized for the new calculator.
                item.MouseDown += (s, e) =>
                {
                    _currentType = menu.name;
                    UpdateTypeDisplay(menu.name);
                    HideModal();
                    
                    // 타입 선택 시 즉시 계산기 로드
                    LoadCalculatorByFile(menu);
                };
                ModalContent.Children.Add(item);
            }

            ShowModal();
        }

        /// <summary>
        /// Builds one popup row: a rounded Border holding a horizontal StackPanel with a 20x20
        /// Viewbox icon and a text label. iconPath must be valid path markup, because
        /// Geometry.Parse throws on anything else. The icon fill and text colour use resource
        /// references, so they follow later theme changes.
        /// </summary>
        private Border CreateModalItem(string iconPath, string text)
        {
            var border = new Border
            {
                Background = Brushes.Transparent,
                Padding = new Thickness(16, 12, 16, 12),
                Cursor = Cursors.Hand,
                CornerRadius = new CornerRadius(20),
                Focusable = false
            };

            // 호버 시 accent 색상 배경 유지
            border.MouseEnter += (s, e) =>
            {
                // Reads BorderColor from the window's dictionary at hover time. Alpha 60 of 255
                // makes the tint about 24% opaque. If the entry is not a SolidColorBrush, no hover
                // tint is applied.
                var accentColor = this.Resources["BorderColor"] as System.Windows.Media.SolidColorBrush;
                if (accentColor != null)
                {
                    var color = accentColor.Color;
                    border.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(60, color.R, color.G, color.B)
                    );
                }
            };
            border.MouseLeave += (s, e) => border.Background = Brushes.Transparent;

            var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            
            // SVG Viewbox로 아이콘 표시 (작게)
            var viewbox = new Viewbox 
            { 
                Width = 20, 
                Height = 20, 
                Margin = new Thickness(0, 0, 12, 0)
            };
            
            var path = new System.Windows.Shapes.Path 
            { 
                Data = System.Windows.Media.Geometry.Parse(iconPath)
            };
            
            // A resource reference rather than a fixed brush, so replacing TextTertiary in
            // ApplyTheme recolours icons that are already shown.
            path.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextTertiary");
            
            viewbox.Child = path;
            
            var textBlock = new TextBlock
            {
                Text = text,
                FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Pretendard"),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            
            textBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");

            stackPanel.Children.Add(viewbox);
            stackPanel.Children.Add(textBlock);
            border.Child = stackPanel;

            return border;
        }

        /// <summary>
        /// async void, so callers return before the popup opens. The popup opens after 100 ms,
        /// which means a HideModal issued within that window is undone when the delay ends.
        /// </summary>
        private async void ShowModal()
        {
            // 모달 표시 전에 약간의 지연을 주어 Popup이 안정적으로 초기화되도록 함
            await Task.Delay(100);
            ModalOverlay.IsOpen = true;
        }

        /// <summary>
        /// Closes at once, with no delay, and is public so code outside this class can close the
        /// popup too.
        /// </summary>
        public void HideModal()
        {
            ModalOverlay.IsOpen = false;
        }

        /// <summary>
        /// Only records the name; no element is updated here.
        /// </summary>
        private void UpdateCategoryDisplay(string category)
        {
            _currentCategory = category;
        }

        /// <summary>
        /// Only records the name; no element is updated here.
        /// </summary>
        private void UpdateTypeDisplay(string type)
        {
            _currentType = type;
        }

        /// <summary>
        /// Path used by the tab dropdown, with the same steps as LoadCalculatorByFile. It rejects
        /// an item without a file, loads the template, applies the item's size limits and queues
        /// focus. Failures from the load or the resize are logged and shown with the item's name.
        /// </summary>
        private void LoadCalculatorFromMenuItem(MenuItem menuItem)
        {
            if (menuItem == null || string.IsNullOrEmpty(menuItem.file))
            {
                MessageBox.Show("계산기 파일 정보가 없습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // menuItem.file is passed to LoadTemplate as it stands, the same way
                // LoadCalculator's fallback passes "calculator".
                _calculatorInstance.LoadTemplate(menuItem.file);
                Console.WriteLine($"[MainWindow] {menuItem.name} loaded from {menuItem.file}");
                
                // 계산기 크기 조정
                AdjustWindowSize(menuItem);

                // 계산기 로드 후 포커스 설정
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Queued at Loaded priority, this runs after pending data-binding and render
                    // work on the dispatcher, then gives keyboard focus to the calculator.
                    if (_calculatorInstance != null)
                    {
                        _calculatorInstance.Focus();
                        Console.WriteLine("[MainWindow] Focus set to calculator instance");
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error loading {menuItem.name}: {ex.Message}");
                MessageBox.Show($"Error loading {menuItem.name}: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Path used by the initial load and by the type popup. It rejects items without a file
        /// with a warning box, loads the template into the shared instance, applies size limits and
        /// queues focus. Errors are logged and shown with the item's name.
        /// </summary>
        private void LoadCalculatorByFile(MenuItem menuItem)
        {
            if (menuItem == null || string.IsNullOrEmpty(menuItem.file))
            {
                MessageBox.Show("계산기 파일 정보가 없습니다.", "오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                _calculatorInstance.LoadTemplate(menuItem.file);
                Console.WriteLine($"[MainWindow] {menuItem.name} loaded from {menuItem.file}");
                
                // 계산기 크기 조정
                AdjustWindowSize(menuItem);

                // 계산기 로드 후 포커스 설정
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_calculatorInstance != null)
                    {
                        _calculatorInstance.Focus();
                        Console.WriteLine("[MainWindow] Focus set to calculator instance");
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error loading {menuItem.name}: {ex.Message}");
                MessageBox.Show($"Error loading {menuItem.name}: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the window's size limits with the item's values, where 0 or less means no
        /// limit, then picks a size for each axis on its own. Below the minimum goes to the
        /// minimum, above the maximum goes to the maximum. With both bounds set and the size
        /// already inside, the midpoint is used.
        /// </summary>
        private void AdjustWindowSize(MenuItem menuItem)
        {
            // 최소/최대 크기 설정 (0이면 이전 계산기의 제한을 해제)
            this.MinWidth = menuItem.minWidth > 0 ? menuItem.minWidth : 0;
            this.MaxWidth = menuItem.maxWidth > 0 ? menuItem.maxWidth : double.PositiveInfinity;
            this.MinHeight = menuItem.minHeight > 0 ? menuItem.minHeight : 0;
            this.MaxHeight = menuItem.maxHeight > 0 ? menuItem.maxHeight : double.PositiveInfinity;
            
            // Width example with min 320 and max 480: current 600 gives 480, current 200 gives
            // 320, and current 350 gives (320+480)/2 = 400, so an in-range window still moves to
            // the midpoint. With only min 320 and current 350, the width stays 350.
            double targetWidth = this.Width;
            double targetHeight = this.Height;
            
            // 현재 크기가 범위 밖이면 조정
            if (menuItem.minWidth > 0 && this.Width < menuItem.minWidth)
                targetWidth = menuItem.minWidth;
            else if (menuItem.maxWidth > 0 && this.Width > menuItem.maxWidth)
                targetWidth = menuItem.maxWidth;
            else if (menuItem.minWidth > 0 && menuItem.maxWidth > 0)
                targetWidth = (menuItem.minWidth + menuItem.maxWidth) / 2;
                
            // Height follows the same three cases as width, independently of it.
            if (menuItem.minHeight > 0 && this.Height < menuItem.minHeight)
                targetHeight = menuItem.minHeight;
            else if (menuItem.maxHeight > 0 && this.Height > menuItem.maxHeight)
                targetHeight = menuItem.maxHeight;
            else if (menuItem.minHeight > 0 && menuItem.maxHeight > 0)
                targetHeight = (menuItem.minHeight + menuItem.maxHeight) / 2;
            
            // 크기 적용
            this.Width = targetWidth;
            // Both sizes are assigned after the new limits are in place, and each target already
            // lies within them when min is not larger than max.
            this.Height = targetHeight;
        }
        
        /// <summary>
        /// Centres the window using the work area's size. Example: a 1920x1040 work area and a
        /// 400x600 window give Left 760 and Top 220.
        /// </summary>
        private void CenterWindow()
        {
            var screenWidth = SystemParameters.WorkArea.Width;
            var screenHeight = SystemParameters.WorkArea.Height;
            
            this.Left = (screenWidth - this.Width) / 2;
            this.Top = (screenHeight - this.Height) / 2;
        }

        /// <summary>
        /// Toggles Topmost and swaps the pin icon: a filled shape painted through Fill when pinned,
        /// an outlined shape painted through Stroke when not. Both use a resource reference to
        /// TextSecondary, so they follow the theme. The tooltip is updated too. If PinIcon is not
        /// found, Topmost still toggles but the icon and tooltip stay as they are.
        /// </summary>
        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            // 창 고정 토글
            this.Topmost = !this.Topmost;
            
            // 핀 아이콘 업데이트
            var pinIcon = this.FindName("PinIcon") as Viewbox;
            if (pinIcon != null)
            {
                // 기존 아이콘 제거
                pinIcon.Child = null;
                
                if (this.Topmost)
                {
                    // 최상단 고정 상태 - 채워진 압정
                    var pinPath = new System.Windows.Shapes.Path
                    {
                        Data = System.Windows.Media.Geometry.Parse(
                            "M16,3 C16.5523,3 17,3.4477 17,4 C17,4.51283 16.5692,4.93551 16.117,4.99327 L16,5 L16,9.764 L17.894,13.553 C17.9603,13.6852 17.9953,13.8308 17.9963,13.9787 L18,14.116 L18,16.116 C18,16.6683 17.5523,17.116 17,17.116 C16.4871,17.116 16.0644,16.6852 16.0067,16.233 L16,16.116 L13,16.116 L13,20.116 C13,20.6683 12.5523,21.116 12,21.116 C11.4871,21.116 11.0644,20.6852 11.0067,20.233 L11,20.116 L11,16.116 L7,16.116 C6.44772,16.116 6,15.6683 6,15.116 C6,14.9529 6.04439,14.8007 6.12,14.6687 L6.166,14.562 L8.06,10.771 L8.06,5.009 C7.5477,4.9512 7.127,4.5285 7.0693,4.016 L7.06,3.9 C7.06,3.3477 7.5077,2.9 8.06,2.9 L8.177,2.907 L16,3 Z"
                        )
                    };
                    pinPath.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextSecondary");
                    pinIcon.Child = pinPath;
                    // 툴팁 업데이트
                    var pinButton = this.FindName("PinButton") as Button;
                    if (pinButton != null)
                    {
                        pinButton.ToolTip = "최상단 고정 해제";
                    }
                }
                else
                {
                    // 일반 상태 - 윤곽선 압정 (스트로크)
                    var pinPath = new System.Windows.Shapes.Path
                    {
                        Data = System.Windows.Media.Geometry.Parse("M9,4 L9,10 L7,14 L7,16 L17,16 L17,14 L15,10 L15,4 M12,16 L12,21 M8,4 L16,4"),
                        StrokeThickness = 2,
                        StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                        StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                        StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
                    };
                    pinPath.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextSecondary");
                    pinIcon.Child = pinPath;
                    // 툴팁 업데이트
                    var pinButton = this.FindName("PinButton") as Button;
                    if (pinButton != null)
                    {
                        pinButton.ToolTip = "최상단 고정";
                    }
                }
            }
        }

        /// <summary>
        /// Opens SettingsWindow modally with this window as owner. While it is open, its
        /// OpacityChanged, ThemeChanged and HotkeyChanged events are applied live. It is also
        /// invoked from the tray menu with null arguments, which it never reads. Failures are
        /// logged and shown in a box.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Console.WriteLine("[MainWindow] Opening settings window...");
                
                // 설정 창 생성
                SettingsWindow settingsWindow = new SettingsWindow();
                settingsWindow.Owner = this;
                
                // 창 투명도 변경 이벤트 처리
                settingsWindow.OpacityChanged += (s, opacity) =>
                {
                    // Applied as received from the dialog, without the 0.3 to 1.0 clamp used by
                    // LoadAndApplySettings.
                    this.Opacity = opacity;
                    
                    // 계산기 WebView2에도 투명도 전달
                    if (_calculatorInstance != null && _calculatorInstance.webView != null && _calculatorInstance.webView.CoreWebView2 != null)
                    {
                        try
                        {
                            // Example: opacity 0.75 becomes {"type":"setOpacity","opacity":0.75}.
                            // The invariant culture keeps the decimal point whatever the system
                            // culture is.
                            string jsonMessage = $"{{\"type\":\"setOpacity\",\"opacity\":{opacity.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}";
                            _calculatorInstance.webView.CoreWebView2.PostWebMessageAsString(jsonMessage);
                            Console.WriteLine($"[MainWindow] Sent opacity to WebView: {opacity}");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[MainWindow] Error sending opacity to WebView: {ex.Message}");
                        }
                    }
                };
                
                // 테마 변경 이벤트 처리
                settingsWindow.ThemeChanged += (s, theme) =>
                {
                    this.ApplyTheme(theme);
                };
                
                // 단축키 변경 이벤트 처리
                settingsWindow.HotkeyChanged += (s, hotkeyInfo) =>
                {
                    // UpdateHotkey unregisters the current hotkey before registering the new one,
                    // so switching combinations never leaves two registered.
                    this.UpdateHotkey(hotkeyInfo.Enabled, hotkeyInfo.Hotkey);
                };
                
                // 설정 창 표시
                bool? result = settingsWindow.ShowDialog();
                
                if (result == true)
                {
                    // Only a true result reloads. After a cancel, changes the events already
                    // applied stay in effect because nothing here reverts them.
                    Console.WriteLine("[MainWindow] Settings saved");
                    // 설정이 저장되었으므로 투명도와 테마 재로드
                    LoadAndApplySettings();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error opening settings: {ex.Message}");
                MessageBox.Show("설정창을 열 수 없습니다: " + ex.Message, "오류", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads WindowOpacity and Theme from the Application section. Opacity is parsed with the
        /// current culture and clamped to 0.3..1.0, and text that does not parse leaves the opacity
        /// unchanged. Any non-empty theme string goes to ApplyTheme, where every value other than
        /// "light" selects dark. Errors are only logged.
        /// </summary>
        private void LoadAndApplySettings()
        {
            try
            {
                if (_settings == null)
                {
                    _settings = SettingsManager.Instance;
                }
                
                // 창 투명도 로드
                string opacityValue = _settings.GetValue("Application", "WindowOpacity", "1");
                if (!string.IsNullOrEmpty(opacityValue) && double.TryParse(opacityValue, out double opacity))
                {
                    // Clamp examples: 0.1 becomes 0.3, 2 becomes 1.0, 0.8 stays 0.8. The message
                    // below carries the parsed value before clamping, so a stored 0.1 posts 0.1.
                    this.Opacity = Math.Max(0.3, Math.Min(1.0, opacity));
                    
                    // 계산기 WebView2에도 초기 투명도 전달
                    if (_calculatorInstance != null && _calculatorInstance.webView != null && _calculatorInstance.webView.CoreWebView2 != null)
                    {
                        try
                        {
                            // The invariant culture keeps the JSON number as 0.5 under a
                            // comma-decimal culture too.
                            string jsonMessage = $"{{\"type\":\"setOpacity\",\"opacity\":{opacity.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}";
                            _calculatorInstance.webView.CoreWebView2.PostWebMessageAsString(jsonMessage);
                            Console.WriteLine($"[MainWindow] Sent initial opacity to WebView: {opacity}");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[MainWindow] Error sending initial opacity: {ex.Message}");
                        }
                    }
                }
                
                // 테마 설정도 로드
                string theme = _settings.GetValue("Application", "Theme", "dark");
                if (!string.IsNullOrEmpty(theme))
                {
                    ApplyTheme(theme);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error loading settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the service on this window, then registers the stored hotkey only when
        /// HotkeyEnabled is true. Any exception is logged. An exception thrown after construction
        /// leaves the service in place with no hotkey registered.
        /// </summary>
        private void InitializeHotkeyService()
        {
            try
            {
                Console.WriteLine("[MainWindow] InitializeHotkeyService called");
                _hotkeyService = new HotkeyService(this);
                Console.WriteLine("[MainWindow] HotkeyService created");
                
                // 설정에서 단축키 로드
                if (_settings == null)
                {
                    _settings = SettingsManager.Instance;
                }
                
                string hotkeyEnabled = _settings.GetValue("Application", "HotkeyEnabled", "True");
                bool enabled = false;
                
                if (!string.IsNullOrEmpty(hotkeyEnabled))
                {
                    // bool.Parse accepts "true" or "false" in any letter case, with surrounding
                    // whitespace. Other text throws and jumps to the catch below, so no hotkey is
                    // registered.
                    enabled = bool.Parse(hotkeyEnabled);
                }
                
                string hotkeyString = _settings.GetValue("Application", "Hotkey", "Ctrl+3");
                // 설정값이 없거나 빈 문자열이면 기본값 사용
                if (string.IsNullOrEmpty(hotkeyString))
                {
                    // Used only when GetValue yields null or empty, which gives Ctrl+Alt+C instead
                    // of the Ctrl+3 passed as the default argument.
                    hotkeyString = "Ctrl+Alt+C";
                }
                
                // 단축키가 활성화되어 있을 때만 시스템에 등록
                if (enabled)
                {
                    RegisterHotkey(hotkeyString);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error initializing hotkey service: {ex.Message}");
            }
        }

        /// <summary>
        /// Converts the text with HotkeyService.ParseHotkey into a Key and ModifierKeys. Text that
        /// cannot be parsed is only logged. When the service reports a failed registration, a
        /// warning box names the combination. The callback brings the window back from the tray or
        /// the taskbar and activates it.
        /// </summary>
        private void RegisterHotkey(string hotkeyString)
        {
            try
            {
                Key key;
                ModifierKeys modifiers;
                
                if (HotkeyService.ParseHotkey(hotkeyString, out key, out modifiers))
                {
                    Console.WriteLine($"[MainWindow] Registering hotkey: {modifiers}+{key}");
                    
                    if (_hotkeyService.RegisterHotkey(key, modifiers, () =>
                    {
                        // 핫키 콜백 - 창 표시
                        this.Dispatcher.Invoke(() =>
                        {
                            Console.WriteLine("[MainWindow] Hotkey pressed - showing window");
                            // A window hidden to the tray is shown again and the tray icon is
                            // hidden. A minimized one is restored below.
                            if (!this.IsVisible)
                            {
                                this.Show();
                                _notifyIcon.Visible = false;
                            }
                            if (this.WindowState == WindowState.Minimized)
                            {
                                this.WindowState = WindowState.Normal;
                            }
                            this.Activate();
                            // Setting Topmost on and back again brings a window that was behind
                            // others to the front, keeping any pin the user set with PinButton.
                            bool pinned = this.Topmost;
                            this.Topmost = true;
                            this.Topmost = pinned;
                            this.Focus();
                        });
                    }))
                    {
                        Console.WriteLine("[MainWindow] Hotkey registered successfully");
                    }
                    else
                    {
                        Console.WriteLine("[MainWindow] Failed to register hotkey");
                        // 단축키 등록 실패 시 사용자에게 알림
                        MessageBox.Show(
                            $"단축키 등록에 실패했습니다.\n" +
                            $"다른 프로그램이 {hotkeyString}를 사용 중일 수 있습니다.",
                            "단축키 등록 실패",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                else
                {
                    Console.WriteLine("[MainWindow] Failed to parse hotkey string: " + hotkeyString);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error registering hotkey: {ex.Message}");
            }
        }

        /// <summary>
        /// Always unregisters first, so a disabled hotkey or an empty string leaves no hotkey
        /// registered. Otherwise it registers the new text through RegisterHotkey. Exceptions are
        /// logged.
        /// </summary>
        private void UpdateHotkey(bool enabled, string hotkeyString)
        {
            try
            {
                // 현재 등록된 핫키 제거
                _hotkeyService?.UnregisterHotkey();
                
                // 새 핫키 등록 (활성화된 경우에만)
                if (enabled && !string.IsNullOrEmpty(hotkeyString))
                {
                    RegisterHotkey(hotkeyString);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error updating hotkey: {ex.Message}");
            }
        }

        /// <summary>
        /// Public half of a pair with RestoreHotkey. It captures the stored Hotkey setting into
        /// _savedHotkeyString, then unregisters. HotkeyEnabled is not consulted here.
        /// </summary>
        public void TemporarilyDisableHotkey()
        {
            try
            {
                // 설정에서 저장된 단축키 로드
                if (_settings == null)
                {
                    _settings = SettingsManager.Instance;
                }
                
                _savedHotkeyString = _settings.GetValue("Application", "Hotkey", "Ctrl+3");
                
                // 핫키 등록 해제
                _hotkeyService?.UnregisterHotkey();
                Console.WriteLine($"[MainWindow] Temporarily disabled hotkey: {_savedHotkeyString}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error temporarily disabling hotkey: {ex.Message}");
            }
        }

        /// <summary>
        /// Re-registers the text captured by TemporarilyDisableHotkey, not a fresh read of the
        /// Hotkey setting. An empty HotkeyEnabled keeps enabled true. "True" parses to true, while
        /// text such as "yes" makes TryParse fail and set enabled to false, so nothing is
        /// registered.
        /// </summary>
        public void RestoreHotkey()
        {
            try
            {
                // 설정에서 저장된 단축키 로드하여 재등록
                if (_settings == null)
                {
                    _settings = SettingsManager.Instance;
                }
                
                string hotkeyEnabled = _settings.GetValue("Application", "HotkeyEnabled", "True");
                bool enabled = true;
                
                if (!string.IsNullOrEmpty(hotkeyEnabled))
                {
                    bool.TryParse(hotkeyEnabled, out enabled);
                }
                
                // 활성화되어 있고 저장된 단축키가 있으면 재등록
                if (enabled && !string.IsNullOrEmpty(_savedHotkeyString))
                {
                    RegisterHotkey(_savedHotkeyString);
                    Console.WriteLine($"[MainWindow] Restored hotkey: {_savedHotkeyString}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error restoring hotkey: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores the theme in the application-wide GlobalTheme resource, then copies each Light*
        /// or Dark* entry into its active key in the window's Resources. Elements bound through
        /// resource references update from that. Only "light" selects the light set; any other
        /// value gives dark. The calculator, the tab buttons, the popup border and the app icon are
        /// then updated directly. Exceptions are logged.
        /// </summary>
        private void ApplyTheme(string theme)
        {
            try
            {
                // 전역 테마 리소스 업데이트
                Application.Current.Resources["GlobalTheme"] = theme;
                
                // 테마에 따른 리소스 값 변경
                var resources = this.Resources;
                
                if (theme == "light")
                {
                    // 라이트 테마 색상 적용
                    resources["WindowBackground"] = resources["LightWindowBackground"];
                    resources["TitleBarBg"] = resources["LightTitleBarBg"];
                    resources["NavBarBg"] = resources["LightNavBarBg"];
                    resources["ModalBg"] = resources["LightModalBg"];
                    resources["BorderColor"] = resources["LightBorderColor"];
                    resources["TextPrimary"] = resources["LightTextPrimary"];
                    resources["TextSecondary"] = resources["LightTextSecondary"];
                    resources["TextTertiary"] = resources["LightTextTertiary"];
                    resources["Accent"] = resources["LightAccent"];
                    
                    // 카테고리 선택기 색상도 변경
                    resources["CalcSelectorBg"] = resources["LightCalcSelectorBg"];
                    resources["CalcSelectorText"] = resources["LightCalcSelectorText"];
                    resources["CalcSelectorIcon"] = resources["LightCalcSelectorIcon"];
                    resources["CalcSelectorSeparator"] = resources["LightCalcSelectorSeparator"];
                }
                else // dark theme
                {
                    // 다크 테마 색상 적용
                    resources["WindowBackground"] = resources["DarkWindowBackground"];
                    resources["TitleBarBg"] = resources["DarkTitleBarBg"];
                    resources["NavBarBg"] = resources["DarkNavBarBg"];
                    resources["ModalBg"] = resources["DarkModalBg"];
                    resources["BorderColor"] = resources["DarkBorderColor"];
                    resources["TextPrimary"] = resources["DarkTextPrimary"];
                    resources["TextSecondary"] = resources["DarkTextSecondary"];
                    resources["TextTertiary"] = resources["DarkTextTertiary"];
                    resources["Accent"] = resources["DarkAccent"];
                    
                    // 카테고리 선택기 색상도 변경
                    resources["CalcSelectorBg"] = resources["DarkCalcSelectorBg"];
                    resources["CalcSelectorText"] = resources["DarkCalcSelectorText"];
                    resources["CalcSelectorIcon"] = resources["DarkCalcSelectorIcon"];
                    resources["CalcSelectorSeparator"] = resources["DarkCalcSelectorSeparator"];
                }
                
                // Calculator 테마 적용
                if (_calculatorInstance != null)
                {
                    // The calculator receives the same theme string unchanged, including values
                    // other than "light" and "dark".
                    _calculatorInstance.ApplyTheme(theme);
                }
                
                // 카테고리 탭 버튼들의 Foreground 색상 직접 업데이트
                foreach (var child in CategoryTabs.Children)
                {
                    if (child is Button button)
                    {
                        // FindResource now returns the brush just copied into CalcSelectorText,
                        // replacing the fixed brush each tab received when it was built.
                        button.Foreground = (System.Windows.Media.SolidColorBrush)this.FindResource("CalcSelectorText");
                    }
                }
                
                // 모달 오버레이 배경색 업데이트
                var modalBorder = ModalOverlay?.Child as Border;
                if (modalBorder != null)
                {
                    if (theme == "light")
                    {
                        // Fixed colours rather than resource references: white for light and RGB
                        // 42, 42, 62 for dark.
                        modalBorder.Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(255, 255, 255));
                    }
                    else
                    {
                        modalBorder.Background = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(42, 42, 62));
                    }
                }
                
                // AppIcon 표시 처리
                var appIcon = this.FindName("AppIcon") as System.Windows.Controls.Image;
                if (appIcon != null)
                {
                    if (theme == "light")
                    {
                        // 라이트 테마에서는 아이콘에 더 진한 회색 오버레이 적용
                        var overlayBrush = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(64, 64, 64));
                        // Light theme sets an OpacityMask and Opacity 0.9. The dark branch clears
                        // both, so switching back undoes the change.
                        appIcon.OpacityMask = overlayBrush;
                        appIcon.Opacity = 0.9;
                    }
                    else
                    {
                        // 다크 테마에서는 오버레이 제거
                        appIcon.OpacityMask = null;
                        appIcon.Opacity = 1.0;
                    }
                }
                
                Console.WriteLine($"[MainWindow] Theme applied: {theme}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error applying theme: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the WinForms tray icon, hidden, and its menu with open, settings, a separator and
        /// exit; double-click also opens the window. The icon is tried as icon.ico, then icon.png,
        /// then the system application icon, and any load error also falls back to the system icon.
        /// Failures outside the icon step are only logged.
        /// </summary>
        private void InitializeSystemTray()
        {
            try
            {
                // NotifyIcon 초기화
                _notifyIcon = new NotifyIcon();
                
                // 아이콘 설정 - Assets/Icons/icon.ico 사용
                try
                {
                    // EXE와 같은 폴더의 Assets/Icons/icon.ico 경로 생성
                    string exePath = AppDomain.CurrentDomain.BaseDirectory;
                    string iconPath = Path.Combine(exePath, "Assets", "Icons", "icon.ico");
                    
                    if (File.Exists(iconPath))
                    {
                        _notifyIcon.Icon = new System.Drawing.Icon(iconPath);
                        Console.WriteLine("[MainWindow] Tray icon loaded from icon.ico");
                    }
                    else
                    {
                        // ICO 파일이 없으면 PNG 시도
                        string pngPath = Path.Combine(exePath, "Assets", "Icons", "icon.png");
                        if (File.Exists(pngPath))
                        {
                            // PNG를 Icon으로 변환
                            using (var bitmap = new System.Drawing.Bitmap(pngPath))
                            {
                                // GetHicon makes an icon handle from the PNG bitmap, and
                                // Icon.FromHandle wraps it for the tray. The bitmap is disposed
                                // when the using block ends.
                                _notifyIcon.Icon = System.Drawing.Icon.FromHandle(bitmap.GetHicon());
                                Console.WriteLine("[MainWindow] Tray icon loaded from icon.png");
                            }
                        }
                        else
                        {
                            // 기본 아이콘 사용
                            _notifyIcon.Icon = System.Drawing.SystemIcons.Application;
                            Console.WriteLine("[MainWindow] Icon file not found, using default icon");
                        }
                    }
                }
                catch (Exception iconEx)
                {
                    // 아이콘 로드 실패 시 기본 아이콘 사용
                    _notifyIcon.Icon = System.Drawing.SystemIcons.Application;
                    Console.WriteLine($"[MainWindow] Error loading icon: {iconEx.Message}");
                }
                
                _notifyIcon.Text = "모든계산기";
                _notifyIcon.Visible = false; // 초기에는 숨김
                
                // Context menu 생성
                System.Windows.Forms.ContextMenuStrip contextMenu = new System.Windows.Forms.ContextMenuStrip();
                System.Windows.Forms.ToolStripMenuItem openMenuItem = new System.Windows.Forms.ToolStripMenuItem("열기");
                openMenuItem.Click += (s, e) => ShowWindow();
                
                System.Windows.Forms.ToolStripSeparator separator = new System.Windows.Forms.ToolStripSeparator();
                
                System.Windows.Forms.ToolStripMenuItem settingsMenuItem = new System.Windows.Forms.ToolStripMenuItem("설정");
                settingsMenuItem.Click += (s, e) => 
                {
                    ShowWindow();
                    // The window is shown first, so the dialog opens over a visible owner.
                    // SettingsButton_Click never reads its arguments.
                    SettingsButton_Click(null, null);
                };
                
                System.Windows.Forms.ToolStripMenuItem exitMenuItem = new System.Windows.Forms.ToolStripMenuItem("종료");
                // Exit goes through ExitApplication, which sets _isReallyClosing so the close is
                // not turned into a hide.
                exitMenuItem.Click += (s, e) => ExitApplication();
                
                contextMenu.Items.Add(openMenuItem);
                contextMenu.Items.Add(settingsMenuItem);
                contextMenu.Items.Add(separator);
                contextMenu.Items.Add(exitMenuItem);
                
                _notifyIcon.ContextMenuStrip = contextMenu;
                
                // 더블클릭 시 창 표시
                _notifyIcon.DoubleClick += (s, e) => ShowWindow();
                
                Console.WriteLine("[MainWindow] System tray initialized");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error initializing system tray: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads MinimizeToTray and StartWithWindows with bool.Parse. Invalid text throws into the
        /// catch, so later fields keep their earlier values and the registry step is skipped. On
        /// each start the Run entry is rewritten or removed to match the stored setting.
        /// </summary>
        private void LoadTraySettings()
        {
            try
            {
                if (_settings == null)
                {
                    _settings = SettingsManager.Instance;
                }
                
                // 트레이 최소화 설정 로드
                string minimizeToTray = _settings.GetValue("Application", "MinimizeToTray", "True");
                if (!string.IsNullOrEmpty(minimizeToTray))
                {
                    _minimizeToTray = bool.Parse(minimizeToTray);
                }
                else
                {
                    // An empty or missing value means hide to tray on close.
                    _minimizeToTray = true;
                }
                
                // Windows 시작 시 실행 설정 로드
                string startWithWindows = _settings.GetValue("Application", "StartWithWindows", "False");
                if (!string.IsNullOrEmpty(startWithWindows))
                {
                    _startWithWindows = bool.Parse(startWithWindows);
                    UpdateStartupRegistry(_startWithWindows);
                }
                
                Console.WriteLine($"[MainWindow] Tray settings loaded - MinimizeToTray: {_minimizeToTray}, StartWithWindows: {_startWithWindows}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error loading tray settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Show comes before the state change so a hidden window reappears, Normal undoes a
        /// minimize, and Activate brings it to the foreground. The tray icon is hidden while the
        /// window is visible.
        /// </summary>
        private void ShowWindow()
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
            _notifyIcon.Visible = false; // 창 표시 시 트레이 아이콘 숨김
        }

        private void ExitApplication()
        {
            // The flag must be set before Close, because OnClosing and the Closing handler both
            // check it.
            _isReallyClosing = true;
            this.Close();
        }

        /// <summary>
        /// Cancels the close and hides to the tray unless ExitApplication set _isReallyClosing or
        /// _minimizeToTray is off. base.OnClosing then raises the Closing event, whose handler sees
        /// e.Cancel already set.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // _isReallyClosing이 false이고 최소화 설정이 활성화되어 있으면 창을 숨김
            if (!_isReallyClosing && _minimizeToTray)
            {
                e.Cancel = true;
                this.Hide();
                _notifyIcon.Visible = true;
            }
            
            base.OnClosing(e);
        }

        /// <summary>
        /// The tray icon is hidden and disposed so it does not remain in the notification area
        /// after exit. The hotkey service is disposed when it exists.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            
            // 단축키 정리
            _hotkeyService?.Dispose();
            
            base.OnClosed(e);
        }

        /// <summary>
        /// Opens the current user's Run key for writing and does nothing if the key is absent.
        /// Enabling writes the value AllCalc as the quoted executable path plus --startup; the
        /// quotes keep a path with spaces as one argument. Disabling calls DeleteValue with
        /// throwOnMissingValue false, so an absent value raises no error. Failures are logged.
        /// </summary>
        private void UpdateStartupRegistry(bool enable)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (key != null)
                    {
                        if (enable)
                        {
                            // Location is the file path of the executing assembly, which becomes
                            // the command stored for startup.
                            string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                            key.SetValue("AllCalc", "\"" + exePath + "\" --startup");
                            Console.WriteLine("[MainWindow] Added to Windows startup");
                        }
                        else
                        {
                            key.DeleteValue("AllCalc", false);
                            Console.WriteLine("[MainWindow] Removed from Windows startup");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainWindow] Error updating startup registry: {ex.Message}");
            }
        }

        /// <summary>
        /// Public entry that applies tray settings at once and rewrites the Run entry. It does not
        /// write to SettingsManager, so the next start takes its values from LoadTraySettings
        /// again.
        /// </summary>
        public void UpdateTraySettings(bool minimizeToTray, bool startWithWindows)
        {
            _minimizeToTray = minimizeToTray;
            _startWithWindows = startWithWindows;
            UpdateStartupRegistry(_startWithWindows);
            Console.WriteLine($"[MainWindow] Tray settings updated - MinimizeToTray: {_minimizeToTray}, StartWithWindows: {_startWithWindows}");
        }
    }
}
