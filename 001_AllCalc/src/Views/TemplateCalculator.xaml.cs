/*
 * Hosts an HTML calculator page in a WebView2 control and connects it to WPF. The constructor
 * starts WebView2 setup, which registers a document-created script that applies the theme before
 * page scripts run. A caller then uses LoadTemplate to point the view at a templates HTML file,
 * with theme and opacity in the query. Each successful navigation re-attaches the web message
 * handler, injects a console bridge and probes the page for handleKeyboardInput. Only a found
 * function sets isInitialized, which gates the window-level keyboard handlers that forward keys to
 * the page as scripts. Messages from the page drive console logging, clipboard copy and paste,
 * popup windows and closing the main window's modal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using AllCalc.Services;

namespace AllCalc.Views
{
    public partial class TemplateCalculator : UserControl
    {
        /// <summary>
        /// Set to true only when the loaded page defines handleKeyboardInput. It is reset to false
        /// at the start of every successful navigation, so key forwarding and ExecuteScriptAsync
        /// treat the old page as gone until the new one passes the probe. A failed navigation
        /// leaves it unchanged.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Shared settings instance, read for the Application/Theme value (default "dark") whenever
        /// the GlobalTheme application resource is missing.
        /// </summary>
        private readonly SettingsManager _settings;

        public TemplateCalculator()
        {
            Console.WriteLine("[TemplateCalculator] Constructor called");
            _settings = SettingsManager.Instance;
            InitializeComponent();
            Console.WriteLine("[TemplateCalculator] InitializeComponent completed");
            
            // Set focusable properties on UserControl
            this.Focusable = true;
            // The control itself can take focus but is skipped in Tab order; keyboard input
            // reaches the page through the window-level preview handlers instead.
            this.IsTabStop = false;
            
            // InitializeWebView is async void, so the constructor returns while WebView2 is still
            // being created, and a LoadTemplate call can arrive before the core exists. Errors
            // raised during that setup are caught and shown inside InitializeWebView, not here.
            InitializeWebView();
        }

        /// <summary>
        /// LoadTemplate overwrites these with the file name (any query removed) and the calculator
        /// type passed in; they start as "calculator" and "basic".
        /// </summary>
        private string currentTemplate = "calculator";
        private string currentType = "basic";

        /// <summary>
        /// Prepares WebView2 once per control. It makes the view and its grid transparent, waits
        /// for the core, turns on scripts, web messages and dialogs, registers the theme script for
        /// every future document and hooks NavigationCompleted. The message handler is not attached
        /// here; that happens after each successful navigation. Any failure is logged and shown in
        /// a message box and never rethrown, since an async void method has no caller to receive
        /// it.
        /// </summary>
        private async void InitializeWebView()
        {
            try
            {
                Console.WriteLine("[TemplateCalculator] InitializeWebView started");
                
                // WebView2 투명 배경 설정 (theme.css의 !important 규칙과 함께 작동)
                webView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                
                // WPF 컨테이너도 투명하게 설정 (배경 색상 렌더링 방지)
                var container = this.FindName("containerGrid") as Grid;
                // containerGrid is looked up by name and may not exist, so the background is only
                // set when the lookup finds a Grid.
                if (container != null)
                {
                    container.Background = System.Windows.Media.Brushes.Transparent;
                }
                
                // 테마는 URL 파라미터로 전달되므로 여기서는 확인만 함 (로깅 생략)
                var currentTheme = Application.Current.Resources["GlobalTheme"] as string;
                if (string.IsNullOrEmpty(currentTheme))
                {
                    currentTheme = _settings.GetValue("Application", "Theme", "dark");
                }
                
                // Creates the CoreWebView2. Every CoreWebView2 setting and script registration
                // below needs it, so they all come after this await.
                await webView.EnsureCoreWebView2Async();
                Console.WriteLine("[TemplateCalculator] WebView2 core initialized");
                
                webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                webView.CoreWebView2.Settings.IsScriptEnabled = true;
                // Web messages must be enabled for the postMessage calls in the injected scripts
                // to reach CoreWebView2_WebMessageReceived.
                webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;

                // 페이지가 로드되기 전에 즉시 테마 적용 (깜빡거림 방지)
                var theme = Application.Current.Resources["GlobalTheme"] as string 
                    ?? _settings.GetValue("Application", "Theme", "dark") 
                    ?? "dark";
                    
                // The theme is resolved from the GlobalTheme resource, then from settings, then
                // "dark", and is fixed into the script text at this moment. The script sets
                // data-theme on the root element and stores the theme in localStorage. If body
                // does not exist yet, clearing its inline background colour waits for
                // DOMContentLoaded, leaving the colour to the page's CSS.
                string preInitScript = $@"
                    (function() {{
                        // 페이지 로드 즉시 테마 적용
                        document.documentElement.setAttribute('data-theme', '{theme}');
                        localStorage.setItem('theme', '{theme}');
                        
                        // body 배경을 테마에 맞게 설정
                        if (document.body) {{
                            // 배경색은 CSS 변수로 처리하도록 남김
                            document.body.style.backgroundColor = '';
                        }} else {{
                            document.addEventListener('DOMContentLoaded', function() {{
                                // 배경색은 CSS 변수로 처리하도록 남김
                                document.body.style.backgroundColor = '';
                            }});
                        }}
                    }})();
                ";
                
                // Registered scripts run when each new document is created, before the document's
                // own scripts. Every later navigation therefore starts with this theme already
                // set.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(preInitScript);

                webView.GotFocus += (s, e) => 
                {
                    Console.WriteLine("[TemplateCalculator] WebView got focus - HTML handles keyboard events directly");
                };

                // Every navigation raises this event, including the NavigateToString error page,
                // and the handler then runs the post-load setup.
                webView.NavigationCompleted += WebView_NavigationCompleted;
                
                Console.WriteLine("[TemplateCalculator] NavigationCompleted handler attached");
                Console.WriteLine("[TemplateCalculator] WebView initialization complete, waiting for LoadTemplate call...");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TemplateCalculator] WebView2 initialization failed: {ex.Message}");
                MessageBox.Show($"WebView2 initialization failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs a script in the current document that wraps console.log, error, warn and info. Each
        /// call still writes to the page console and also posts {type:'console', level, message} to
        /// the host. The script also adds a document click listener that posts {type:'closePopup'}.
        /// A window flag stops a second run in the same document from wrapping twice; a new
        /// navigation gets a new window, so the script installs again. Injection errors are logged
        /// and swallowed, so the caller's later steps still run.
        /// </summary>
        private async Task InjectConsoleLogger()
        {
            Console.WriteLine("[TemplateCalculator] InjectConsoleLogger started");
            
            // Only the log wrapper JSON-stringifies object arguments, falling back to String when
            // stringify throws. The error, warn and info wrappers use String, so an object passed
            // to them arrives as [object Object]. Arguments are joined with spaces:
            // console.log('a', {b:1}) posts a {"b":1}.
            string consoleLoggerScript = @"
                (function() {
                    // 이미 설치되었는지 확인
                    if (window.__consoleLoggerInstalled) {
                        console.log('[Console Logger] Already installed');
                        if (window.chrome && window.chrome.webview) {
                            window.chrome.webview.postMessage({
                                type: 'console',
                                level: 'log',
                                message: '[Console Logger] Already installed'
                            });
                        }
                        return;
                    }
                    window.__consoleLoggerInstalled = true;
                    
                    // WebView2 클릭 시 팝업 닫기 요청
                    document.addEventListener('click', function() {
                        if (window.chrome && window.chrome.webview) {
                            window.chrome.webview.postMessage({
                                type: 'closePopup'
                            });
                        }
                    });
                    
                    // 원본 console 메서드 저장
                    const originalLog = console.log;
                    const originalError = console.error;
                    const originalWarn = console.warn;
                    const originalInfo = console.info;
                    
                    // console.log 오버라이드
                    console.log = function(...args) {
                        originalLog.apply(console, args);
                        try {
                            if (window.chrome && window.chrome.webview) {
                                window.chrome.webview.postMessage({
                                    type: 'console',
                                    level: 'log',
                                    message: args.map(arg => {
                                        if (typeof arg === 'object') {
                                            try {
                                                return JSON.stringify(arg);
                                            } catch {
                                                return String(arg);
                                            }
                                        }
                                        return String(arg);
                                    }).join(' ')
                                });
                            }
                        } catch (e) {
                            originalLog('Failed to send log to C#:', e);
                        }
                    };
                    
                    // console.error 오버라이드
                    console.error = function(...args) {
                        originalError.apply(console, args);
                        try {
                            if (window.chrome && window.chrome.webview) {
                                window.chrome.webview.postMessage({
                                    type: 'console',
                                    level: 'error',
                                    message: args.map(arg => String(arg)).join(' ')
                                });
                            }
                        } catch (e) {}
                    };
                    
                    // console.warn 오버라이드
                    console.warn = function(...args) {
                        originalWarn.apply(console, args);
                        try {
                            if (window.chrome && window.chrome.webview) {
                                window.chrome.webview.postMessage({
                                    type: 'console',
                                    level: 'warn',
                                    message: args.map(arg => String(arg)).join(' ')
                                });
                            }
                        } catch (e) {}
                    };
                    
                    // console.info 오버라이드
                    console.info = function(...args) {
                        originalInfo.apply(console, args);
                        try {
                            if (window.chrome && window.chrome.webview) {
                                window.chrome.webview.postMessage({
                                    type: 'console',
                                    level: 'info',
                                    message: args.map(arg => String(arg)).join(' ')
                                });
                            }
                        } catch (e) {}
                    };
                    
                    console.log('[Console Logger] Console logging interceptor installed');
                })();
            ";

            try
            {
                // The result is the JSON of the script's completion value. The function returns
                // nothing, so this is expected to log null.
                var result = await webView.CoreWebView2.ExecuteScriptAsync(consoleLoggerScript);
                Console.WriteLine($"[TemplateCalculator] Console logger injection result: {result}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TemplateCalculator] Failed to inject console logger: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles messages posted by the page. The message is read as text and routed by plain
        /// substring checks rather than parsing, for closePopup, console, clipboard and popup. The
        /// checks match only the compact form "key":"value" with no spaces, for example
        /// {"type":"console","level":"warn","message":"hi"}. Anything not wrapped in braces, such
        /// as a posted bare string, is ignored. All errors are logged and never rethrown.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Console.WriteLine($"[TemplateCalculator] WebMessageReceived event triggered!");
            
            try
            {
                if (e == null)
                {
                    Console.WriteLine("[TemplateCalculator] WebMessageReceivedEventArgs is null");
                    return;
                }

                string message = "";
                
                // WebMessageAsJson 시도
                try
                {
                    // For an object posted from script this is its JSON text. For a posted string
                    // it is a JSON string literal in quotes, which the brace check below then
                    // rejects.
                    message = e.WebMessageAsJson;
                    if (!string.IsNullOrEmpty(message))
                    {
                        Console.WriteLine($"[TemplateCalculator] JSON message received: {message}");
                    }
                }
                catch
                {
                    // TryGetWebMessageAsString 시도
                    try
                    {
                        // Reached only if reading the JSON throws. If this call throws as well,
                        // the message is dropped.
                        message = e.TryGetWebMessageAsString();
                        if (!string.IsNullOrEmpty(message))
                        {
                            Console.WriteLine($"[TemplateCalculator] String message received: {message}");
                        }
                    }
                    catch
                    {
                        return; // 메시지를 읽을 수 없으면 무시
                    }
                }
                
                // Empty text stops here, as does text that does not start with { and end with },
                // so only JSON objects reach the type checks.
                if (string.IsNullOrEmpty(message))
                {
                    return; // 빈 메시지는 무시
                }
                
                // JSON 형식 확인
                if (!message.StartsWith("{") || !message.EndsWith("}"))
                {
                    return; // JSON이 아니면 무시
                }

                // closePopup은 console 로그 출력 안 함
                if (message.Contains("\"type\":\"closePopup\""))
                {
                    // The document click listener posts closePopup, so any click in the page hides
                    // the main window's modal through MainWindow.HideModal. Nothing happens if the
                    // control is not hosted in a MainWindow.
                    var mainWindow = Window.GetWindow(this) as MainWindow;
                    if (mainWindow != null)
                    {
                        mainWindow.HideModal();
                    }
                    return;
                }
                
                // Handle console messages from WebView2
                if (message.Contains("\"type\":\"console\""))
                {
                    // Extract log level
                    string logLevel = "LOG";
                    string logMessage = "";
                    
                    // The level defaults to LOG; error, warn and info are matched in that order by
                    // their compact "level" substring.
                    if (message.Contains("\"level\":\"error\""))
                        logLevel = "ERROR";
                    else if (message.Contains("\"level\":\"warn\""))
                        logLevel = "WARN";
                    else if (message.Contains("\"level\":\"info\""))
                        logLevel = "INFO";
                    
                    // Extract the message content
                    int msgIndex = message.IndexOf("\"message\":\"");
                    if (msgIndex != -1)
                    {
                        // The marker "message":" is 11 characters long, so this index points at
                        // the first character of the value. The value ends at the next quote
                        // character: for {"type":"console","level":"info","message":"x=1"} the
                        // output is [WebView2 INFO] x=1.
                        msgIndex += 11; // Skip past "message":"
                        int endIndex = message.IndexOf("\"", msgIndex);
                        if (endIndex != -1)
                        {
                            logMessage = message.Substring(msgIndex, endIndex - msgIndex);
                            // Unescape the message
                            logMessage = logMessage.Replace("\\\"", "\"")
                                                  .Replace("\\\\", "\\")
                                                  .Replace("\\n", "\n")
                                                  .Replace("\\r", "\r")
                                                  .Replace("\\t", "\t");
                        }
                    }
                    
                    if (!string.IsNullOrEmpty(logMessage))
                    {
                        Console.WriteLine($"[WebView2 {logLevel}] {logMessage}");
                    }
                    // Console messages stop here, so their text is never checked against the
                    // clipboard or popup rules.
                    return; // Don't process other logic
                }
                
                // Clipboard 처리
                if (message.Contains("\"type\":\"clipboard\""))
                {
                    // Copy and paste are the only clipboard actions handled. After this branch,
                    // control falls through to the popup check, which only matches a popup type.
                    if (message.Contains("\"action\":\"copy\""))
                    {
                        // HTML에서 복사 요청
                        string textToCopy = "";
                        // The "text":" substring only decides whether to deserialize; the value
                        // itself comes from the dictionary. A text value that is not a string
                        // becomes empty and is reported as nothing to copy.
                        int textStartIndex = message.IndexOf("\"text\":\"");
                        if (textStartIndex != -1)
                        {
                            // The serializer reads the text value with its JSON escapes undone,
                            // so quotes, backslashes, newlines and tabs are copied as they are.
                            var copyData = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(message);
                            textToCopy = copyData["text"] as string ?? "";
                        }
                        
                        if (!string.IsNullOrEmpty(textToCopy))
                        {
                            // Clipboard.SetText runs on the UI thread through the dispatcher, as
                            // the WPF clipboard needs an STA thread.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                Clipboard.SetText(textToCopy);
                                Console.WriteLine($"[TemplateCalculator] Copied to clipboard: {textToCopy}");
                            });
                        }
                        else
                        {
                            Console.WriteLine($"[TemplateCalculator] No text to copy found in message");
                        }
                    }
                    else if (message.Contains("\"action\":\"paste\""))
                    {
                        // 클립보드 -> HTML
                        Application.Current.Dispatcher.Invoke<Task>(async () =>
                        {
                            try
                            {
                                // Reads the clipboard text and hands it to the page's
                                // handleClipboardPaste, if defined, as a single-quoted JavaScript
                                // string literal. Backslashes are doubled first, so the
                                // backslashes added by the later replacements are not doubled
                                // again: it's becomes it\'s and a line break becomes \n. Clipboard
                                // and script errors are logged inside this lambda.
                                if (Clipboard.ContainsText())
                                {
                                    string clipboardText = Clipboard.GetText();
                                    Console.WriteLine($"[TemplateCalculator] Pasting from clipboard: {clipboardText}");
                                    
                                    // 특수 문자 이스케이프 처리
                                    string escapedText = clipboardText
                                        .Replace("\\", "\\\\")
                                        .Replace("'", "\\'")
                                        .Replace("\"", "\\\"")
                                        .Replace("\n", "\\n")
                                        .Replace("\r", "\\r");
                                    
                                    // The typeof check lets a page without handleClipboardPaste
                                    // ignore the paste instead of throwing.
                                    string pasteScript = $"if (typeof handleClipboardPaste === 'function') {{ handleClipboardPaste('{escapedText}'); }}";
                                    await webView.CoreWebView2.ExecuteScriptAsync(pasteScript);
                                }
                                else
                                {
                                    Console.WriteLine("[TemplateCalculator] No text in clipboard");
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[TemplateCalculator] Clipboard access error: {ex.Message}");
                            }
                        });
                    }
                }

                // 팝업 처리
                if (message.Contains("\"type\":\"popup\"") && message.Contains("\"action\":\"open\""))
                {
                    // JSON 형식: { type: "popup", action: "open", html: "..." }
                    
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        try 
                        {
                            // The whole message is deserialized into a dictionary. A malformed
                            // message throws, the catch below logs it, and no window opens.
                            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                            var data = serializer.Deserialize<Dictionary<string, object>>(message);
                            
                            if (data != null)
                            {
                                var popup = new HtmlPopupWindow();
                                
                                // 사이즈 설정
                                if (data.ContainsKey("width") && data.ContainsKey("height"))
                                {
                                    double w = Convert.ToDouble(data["width"]);
                                    double h = Convert.ToDouble(data["height"]);
                                    popup.SetSize(w, h);
                                }
                                else
                                {
                                    popup.SetSize(800, 600); // 기본값
                                }
                                
                                // The popup is owned by the application's main window. Show, not
                                // ShowDialog, opens it without blocking, and each popup message
                                // creates a new window.
                                popup.Owner = Application.Current.MainWindow;

                                // html takes precedence over url. With neither key, the popup is
                                // still shown, and this code loads no content into it.
                                if (data.ContainsKey("html"))
                                {
                                    string html = data["html"].ToString();
                                    popup.LoadHtml(html);
                                }
                                else if (data.ContainsKey("url"))
                                {
                                    string url = data["url"].ToString();
                                    popup.LoadUrl(url);
                                }
                                
                                popup.Show();
                                Console.WriteLine("[TemplateCalculator] Popup window opened");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[TemplateCalculator] Error opening popup: {ex.Message}");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TemplateCalculator] Error processing WebMessage: {ex.Message}");
                Console.WriteLine($"[TemplateCalculator] Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Stores the theme in the GlobalTheme application resource, which later LoadTemplate calls
        /// read for the URL theme value. If the core exists, it also sets data-theme and the
        /// localStorage theme in the current page. The script is started but not awaited, so the
        /// log line can come first and script errors do not reach this catch. Before the core
        /// exists, only the resource changes.
        /// </summary>
        public void ApplyTheme(string theme)
        {
            try
            {
                Application.Current.Resources["GlobalTheme"] = theme; // Notify all resources including global background
                
                // WebView2 투명 배경 유지
                webView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                
                // WPF 컨테이너도 투명 유지
                var container = this.FindName("containerGrid") as Grid;
                if (container != null)
                {
                    container.Background = System.Windows.Media.Brushes.Transparent;
                }
                
                if (webView != null && webView.CoreWebView2 != null)
                {
                    string script = $@"
                        if (document.documentElement) {{
                            document.documentElement.setAttribute('data-theme', '{theme}');
                            localStorage.setItem('theme', '{theme}');
                        }}
                    ";
                    webView.CoreWebView2.ExecuteScriptAsync(script);
                    Console.WriteLine($"[TemplateCalculator] Applied theme: {theme}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TemplateCalculator] Error applying theme: {ex.Message}");
            }
        }

        /// <summary>
        /// Clamps the value to 0.3 through 1.0 and stores it in the page's localStorage under
        /// opacity; it changes no styles itself. For example, 0.1 becomes 0.3 and 1.5 becomes 1.0.
        /// With no core yet the call does nothing, and the script is not awaited.
        /// </summary>
        public void ApplyOpacity(double opacity)
        {
            try
            {
                if (webView != null && webView.CoreWebView2 != null)
                {
                    // Clamp opacity between 0.3 and 1.0
                    opacity = Math.Max(0.3, Math.Min(1.0, opacity));
                    
                    // JavaScript에서 이미 부모 창의 투명도를 동적으로 읽어옴 - 
                    // body와 calculator의 opacity는 변경하지 않고 렌더링만 처리
                    string script = $@"
                        (function() {{
                            // 투명도 설정 비활성화 - WebView2 투명도는 WPF 레벨에서 처리
                            // body와 calculator의 opacity를 변경하지 않음 (CSS 변수로 처리)
                            
                            // localStorage에 저장 (나중에 참조용)
                            localStorage.setItem('opacity', '{opacity}');
                            
                            console.log('[HTML] Opacity setting stored:', '{opacity}');
                        }})();
                    ";
                    webView.CoreWebView2.ExecuteScriptAsync(script);
                    Console.WriteLine($"[TemplateCalculator] Applied opacity: {opacity}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TemplateCalculator] Error applying opacity: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs after every navigation; a failed navigation does nothing. On success it sets up the
        /// page connection in this order: clear isInitialized, re-attach the message handler, post
        /// the window opacity, inject the console bridge, queue focus, keep the view transparent,
        /// wait, then probe the page. isInitialized becomes true only if handleKeyboardInput
        /// exists. Because this is async void, other UI work, including key events, runs during its
        /// awaits, and the isInitialized gate drops those keys.
        /// </summary>
        private async void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Console.WriteLine($"[TemplateCalculator] NavigationCompleted - Success: {e.IsSuccess}");
            
            if (e.IsSuccess)
            {
                // Cleared first, so keys typed while the new page starts are dropped rather than
                // sent to a page whose functions may not exist yet.
                isInitialized = false;
                
                // 내비게이션 완료 후 메시지 핸들러 다시 등록
                try
                {
                    // WebMessageReceived 핸들러 재등록 (작동 안 할 수 있으므로)
                    webView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
                    // Removing before adding keeps exactly one subscription however many
                    // navigations occur. The same CoreWebView2 serves every navigation, so a plain
                    // += would add another handler each time.
                    webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                    Console.WriteLine("[TemplateCalculator] WebMessageReceived handler re-attached");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[TemplateCalculator] Failed to register WebMessageReceived: {ex.Message}");
                }
                
                // 초기 투명도를 WebView에 전달
                try
                {
                    // The main window's Opacity is the initial value; if there is no main window,
                    // nothing is posted.
                    var mainWindow = Application.Current.MainWindow;
                    if (mainWindow != null)
                    {
                        double initialOpacity = mainWindow.Opacity;
                        // The message is sent as a string holding JSON, so the page has to parse
                        // it itself. The opacity uses the invariant number format, for example
                        // 0.85, under any culture.
                        string opacityMessage = $"{{\"type\":\"setOpacity\",\"opacity\":{initialOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}";
                        // The page receives this string as message event data through
                        // window.chrome.webview, so only a page that listens for messages reacts.
                        webView.CoreWebView2.PostWebMessageAsString(opacityMessage);
                        Console.WriteLine($"[TemplateCalculator] Sent initial opacity to WebView after navigation: {initialOpacity}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[TemplateCalculator] Failed to send initial opacity: {ex.Message}");
                }

                try
                {
                    // 메시지 핸들러 처리 실패해도 console logger는 주입 (별도)
                    await InjectConsoleLogger();
                    Console.WriteLine("[TemplateCalculator] Console logger injected");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[TemplateCalculator] Failed to inject console logger: {ex.Message}");
                }

                // Use UI thread invocation for WebView2 focus handling
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Queued at Loaded priority, so the focus call runs after higher-priority work
                    // already queued, such as layout and rendering.
                    webView.Focus();
                    Console.WriteLine("[TemplateCalculator] WebView focused on UI thread");
                }), System.Windows.Threading.DispatcherPriority.Loaded);

                // 테마는 앱 시작 시 이미 설정되므로 여기서는 확인만 함
                var currentTheme = Application.Current.Resources["GlobalTheme"] as string;
                if (string.IsNullOrEmpty(currentTheme))
                {
                    currentTheme = _settings.GetValue("Application", "Theme", "dark");
                }

                // WebView 배경 투명 유지 (WPF 컨테이너에서 Background 제어)
                webView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                
                // WPF 컨테이너도 투명에 설정하여 배경 색상이 보이지 않도록
                var container = this.FindName("containerGrid") as Grid;
                if (container != null)
                {
                    container.Background = System.Windows.Media.Brushes.Transparent;
                }

                // Gives the page 100 ms before the probe below.
                await Task.Delay(100);
                
                try
                {
                    string testScript = @"console.log('[WebView2] JavaScript is working'); 'JavaScript OK'";
                    // ExecuteScriptAsync returns the JSON of the last expression, here the quoted
                    // string "JavaScript OK". It is used only for the log line.
                    string result = await webView.CoreWebView2.ExecuteScriptAsync(testScript);
                    Console.WriteLine($"[TemplateCalculator] JavaScript test result: {result}");
                    
                    string functionCheckScript = "typeof handleKeyboardInput === 'function' ? 'exists' : 'not found'";
                    string functionResult = await webView.CoreWebView2.ExecuteScriptAsync(functionCheckScript);
                    Console.WriteLine($"[TemplateCalculator] handleKeyboardInput function check: {functionResult}");
                    
                    // The probe returns a JSON string such as "exists" in quotes, so Contains is
                    // used instead of equality. With "not found" the flag stays false, and every
                    // forwarded key is ignored until a later navigation passes the probe.
                    if (functionResult.Contains("exists"))
                    {
                        isInitialized = true;
                        Console.WriteLine("[TemplateCalculator] Calculator JavaScript ready!");
                    }
                }
                catch (Exception jsEx)
                {
                    Console.WriteLine($"[TemplateCalculator] JavaScript test failed: {jsEx.Message}");
                }
            }
        }

        /// <summary>
        /// Attaches the window-level preview key handlers each time the control becomes visible.
        /// Unsubscribing first keeps one subscription per window even after repeated show and hide.
        /// Preview events tunnel down from the window, so these handlers see keys before the
        /// elements below it.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            
            if (e.Property == UserControl.IsVisibleProperty && (bool)e.NewValue)
            {
                // Window.GetWindow returns null while the control is not in a window, and then
                // nothing is attached.
                var window = Window.GetWindow(this);
                if (window != null)
                {
                    Console.WriteLine("[TemplateCalculator] Attaching keyboard event handlers to window");
                    window.PreviewTextInput -= Window_PreviewTextInput;
                    window.PreviewKeyDown -= Window_PreviewKeyDown;
                    window.PreviewTextInput += Window_PreviewTextInput;
                    window.PreviewKeyDown += Window_PreviewKeyDown;
                    Console.WriteLine("[TemplateCalculator] Keyboard event handlers attached successfully");
                }
            }
        }

        /// <summary>
        /// Same as the two-argument form with type "basic".
        /// </summary>
        public void LoadTemplate(string templateName)
        {
            LoadTemplate(templateName, "basic");
        }

        /// <summary>
        /// Finds templates/&lt;name&gt;.html under the app base directory, otherwise in a templates
        /// folder found by going up from it. It then navigates to the file as a URI with query
        /// parameters. A name may carry its own query: "scientific?mode=deg" gives file scientific
        /// and query ?mode=deg. That query replaces the type parameter, so the URL ends
        /// scientific.html?mode=deg&amp;theme=dark&amp;opacity=1. A missing file shows an inline
        /// error page, and exceptions show a message box.
        /// </summary>
        public void LoadTemplate(string templateName, string calculatorType)
        {
            try
            {
                Console.WriteLine($"[TemplateCalculator] LoadTemplate called with: {templateName}, type: {calculatorType}");
                
                // templateName에 쿼리는 있을 수 있지만 파일명에서는 분리
                string fileName = templateName;
                string queryString = "";
                
                if (templateName.Contains("?"))
                {
                    var parts = templateName.Split('?');
                    fileName = parts[0];
                    queryString = "?" + parts[1];
                }
                
                currentTemplate = fileName;
                currentType = calculatorType;
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                
                // templates 폴더에서 템플릿 파일 찾기
                string templatePath = System.IO.Path.Combine(basePath, "templates", fileName + ".html");
                
                Console.WriteLine($"[TemplateCalculator] Looking for template at: {templatePath}");
                
                // templates 폴더가 없으면 AllCalc 프로젝트에서 찾기
                if (!System.IO.File.Exists(templatePath))
                {
                    // Tried only when the first path has no file. Whether this one exists is
                    // checked next, and this path is the one the error page reports.
                    templatePath = System.IO.Path.Combine(System.IO.Directory.GetParent(basePath).Parent.FullName, "templates", fileName + ".html");
                    Console.WriteLine($"[TemplateCalculator] Template not found, trying: {templatePath}");
                }

                if (System.IO.File.Exists(templatePath))
                {
                    Console.WriteLine($"[TemplateCalculator] Template found, loading from: {templatePath}");
                    
                    // URL 생성 - 쿼리 파라미터 포함
                    string templateUrl = new Uri(templatePath).AbsoluteUri;
                    
                    // 쿼리 파라미터 추가
                    var currentTheme = Application.Current.Resources["GlobalTheme"] as string 
                        ?? _settings.GetValue("Application", "Theme", "dark") 
                        ?? "dark";
                    
                    // 현재 윈도우 투명도 가져오기
                    double currentOpacity = 1.0;
                    var mainWindow = Application.Current.MainWindow;
                    if (mainWindow != null)
                    {
                        currentOpacity = mainWindow.Opacity;
                    }
                    
                    // WebView 배경 투명 유지
                    webView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                    
                    // WPF 컨테이너도 투명에 설정하여 배경 색상이 보이지 않도록
                    var container = this.FindName("containerGrid") as Grid;
                    if (container != null)
                    {
                        container.Background = System.Windows.Media.Brushes.Transparent;
                    }
                    
                    if (!string.IsNullOrEmpty(queryString))
                    {
                        // Theme and opacity are appended in every branch. The invariant culture
                        // keeps a decimal point, so 0.9 never becomes 0,9 under a culture that
                        // uses commas.
                        templateUrl += queryString + $"&theme={currentTheme}&opacity={currentOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                    }
                    else if (!string.IsNullOrEmpty(calculatorType))
                    {
                        // Without a query in the name, the type leads, as in
                        // ?type=basic&theme=dark&opacity=1; an empty type leaves only theme and
                        // opacity.
                        templateUrl += $"?type={calculatorType}&theme={currentTheme}&opacity={currentOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                    }
                    else
                    {
                        templateUrl += $"?theme={currentTheme}&opacity={currentOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                    }
                    
                    // Setting Source starts the navigation; NavigationCompleted then does the page
                    // setup.
                    webView.Source = new Uri(templateUrl);
                    Console.WriteLine($"[TemplateCalculator] WebView source set to: {templateUrl}");
                }
                else
                {
                    Console.WriteLine($"[TemplateCalculator] ERROR: Template not found at any location");
                    string fallbackHtml = $@"<html><body style='font-family: Segoe UI; padding: 20px;'><h2>Template Load Failed</h2><p>'{templateName}.html' file not found.</p><p>Path: {templatePath}</p></body></html>";
                    // Navigating to this string also raises NavigationCompleted. This page has no
                    // handleKeyboardInput, so isInitialized stays false and keyboard forwarding
                    // stays off.
                    webView.NavigateToString(fallbackHtml);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TemplateCalculator] ERROR: Template load failed: {ex.Message}");
                MessageBox.Show($"Template load failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Forwards typed characters to the page as {type:'character', key:...}. While
        /// isInitialized is false the text is dropped here and left unhandled for WPF. Backslash,
        /// single quote and double quote are escaped so the text fits inside the single-quoted
        /// literal; for example, ' becomes \'. Errors from the script run are logged, never thrown.
        /// </summary>
        private async void Window_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Console.WriteLine($"[TemplateCalculator] Window_PreviewTextInput called - Text: '{e.Text}'");
            
            if (!isInitialized)
            {
                Console.WriteLine($"[TemplateCalculator] WARNING: WebView not initialized yet, ignoring input");
                return;
            }
            
            Console.WriteLine($"[TemplateCalculator] Processing text input: '{e.Text}'");
            
            try
            {
                string escapedText = e.Text
                    .Replace("\\", "\\\\")
                    .Replace("'", "\\'")
                    .Replace("\"", "\\\"");
                
                string script = $@"
                    (function() {{
                        var message = {{
                            type: 'character',
                            key: '{escapedText}'
                        }};
                        console.log('[HTML] Receiving from WPF:', message);
                        
                        // Use only direct function call
                        if (typeof handleKeyboardInput === 'function') {{
                            handleKeyboardInput(message);
                        }}
                    }})()";
                
                // Handled is set before the await, while the tunneling event is still routing,
                // so WPF does not process the key a second time.
                e.Handled = true;
                await webView.CoreWebView2.ExecuteScriptAsync(script);
                Console.WriteLine($"[TemplateCalculator] Script executed successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TemplateCalculator] ERROR executing script: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Forwards Enter, Escape, Delete, Backspace, F9 and any key pressed while Ctrl is held, as
        /// {type:'keydown', key, ctrl, shift, alt}. Other keys stay unhandled and, if they produce
        /// text, arrive through PreviewTextInput. The key is sent as the WPF Key name, for example
        /// Back for Backspace and C for Ctrl+C. Key.Enter and Key.Return are the same value, so
        /// that pair counts once.
        /// </summary>
        private async void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            Console.WriteLine($"[TemplateCalculator] Window_PreviewKeyDown called - Key: {e.Key}");
            
            if (!isInitialized)
            {
                Console.WriteLine($"[TemplateCalculator] WARNING: WebView not initialized yet, ignoring key");
                return;
            }
            
            bool isSpecialKey = e.Key == Key.Enter ||
                               e.Key == Key.Return ||
                               e.Key == Key.Escape ||
                               e.Key == Key.Delete ||
                               e.Key == Key.Back ||
                               e.Key == Key.F9;
            
            // Read from Keyboard.Modifiers, the current modifier state, rather than from the event
            // arguments.
            bool isControlKey = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            
            // Specifically log Ctrl+C, Ctrl+V clipboard operations
            bool isCopyShortcut = isControlKey && e.Key == Key.C;
            bool isPasteShortcut = isControlKey && e.Key == Key.V;
            // Only logged here. Ctrl+C and Ctrl+V are forwarded like any other Ctrl key, so the
            // page decides what copy and paste do.
            if (isCopyShortcut || isPasteShortcut)
            {
                Console.WriteLine($"[TemplateCalculator] Detected clipboard shortcut: Ctrl+{e.Key}");
            }
            
            if (isSpecialKey || isControlKey)
            {
                Console.WriteLine($"[TemplateCalculator] Processing special key: {e.Key}, Ctrl: {isControlKey}");
                try
                {
                    string keyName = e.Key.ToString();
                    bool shiftKey = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                    bool altKey = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
                    
                    Console.WriteLine($"[TemplateCalculator] Sending to JavaScript - Key: {keyName}, Ctrl: {isControlKey}, Shift: {shiftKey}, Alt: {altKey}");
                    
                    // bool.ToString gives True or False, so ToLower turns them into the JavaScript
                    // literals true and false.
                    string script = $@"
                        (function() {{
                            var message = {{
                                type: 'keydown',
                                key: '{keyName}',
                                ctrl: {isControlKey.ToString().ToLower()},
                                shift: {shiftKey.ToString().ToLower()},
                                alt: {altKey.ToString().ToLower()}
                            }};
                            console.log('[HTML] Receiving special key from WPF:', message);
                            
                            // Use only direct function call
                            if (typeof handleKeyboardInput === 'function') {{
                                handleKeyboardInput(message);
                            }} else {{
                                console.log('[HTML] handleKeyboardInput function not found!');
                            }}
                        }})()";
                    
                    // As in the text handler, the flag is set before awaiting; otherwise keys such
                    // as Enter or Escape would also reach WPF elements and commands.
                    e.Handled = true;
                    await webView.CoreWebView2.ExecuteScriptAsync(script);
                    Console.WriteLine($"[TemplateCalculator] Special key script executed successfully");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[TemplateCalculator] ERROR executing special key script: {ex.Message}");
                }
            }
            else
            {
                Console.WriteLine($"[TemplateCalculator] Key {e.Key} is not a special key, not processing");
            }
        }

        // Test-related public methods
        public async System.Threading.Tasks.Task<string> ExecuteScriptAsync(string script)
        {
            // Waits one second once if the page has not passed the probe, then runs the script
            // regardless. The returned string is the JSON encoding of the result, so a string
            // result comes back wrapped in double quotes.
            if (!isInitialized)
            {
                await System.Threading.Tasks.Task.Delay(1000); // Wait briefly if not initialized
            }
            // Goes through the WPF control's ExecuteScriptAsync rather than CoreWebView2 directly.
            return await webView.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Calls the page's window.testHelper.clickButton with the id in a single-quoted literal.
        /// It returns true only when the JSON result is exactly true; any other result gives false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ClickButton(string buttonId)
        {
            string script = $"window.testHelper.clickButton('{buttonId}')";
            string result = await ExecuteScriptAsync(script);
            return result == "true";
        }

        /// <summary>
        /// Trim removes every leading and trailing double quote from the JSON result, so a quoted
        /// 42 becomes 42. Escape sequences inside the value are left as they are.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetResult()
        {
            string script = "window.testHelper.getResult()";
            string result = await ExecuteScriptAsync(script);
            // Remove JSON string quotes
            return result.Trim('"');
        }

        /// <summary>
        /// Same quote trimming as GetResult, applied to window.testHelper.getExpression.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetExpression()
        {
            string script = "window.testHelper.getExpression()";
            string result = await ExecuteScriptAsync(script);
            return result.Trim('"');
        }

        /// <summary>
        /// Runs window.testHelper.clear and discards its result.
        /// </summary>
        public async System.Threading.Tasks.Task Clear()
        {
            string script = "window.testHelper.clear()";
            await ExecuteScriptAsync(script);
        }
    }
}
