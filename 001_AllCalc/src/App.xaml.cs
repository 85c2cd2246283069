/*
 * Runs the calculator as a single instance and starts its background services. OnStartup first
 * handles an uninstall argument, then claims a named mutex. A second process instead writes one
 * line over a named pipe to the first and exits, while the first serves that pipe on a background
 * thread. After that, startup migrates settings, fires analytics events, applies the saved theme,
 * shows or hides the main window, and starts two 24-hour DispatcherTimers for update checks and
 * live events. Settings and analytics are process-wide instances held in fields, and OnExit stops
 * the timers, releases the mutex and saves settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Reflection;
using AllCalc.Services;

namespace AllCalc
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Created in OnStartup after the window is shown; CheckForUpdatesAsync returns early while
        /// it is still null.
        /// </summary>
        private UpdateService? _updateService;
        /// <summary>
        /// Its tick calls CheckForUpdatesAsync, which restarts this timer after each check that
        /// runs to the end, so the 24 hours count from the last completed check.
        /// </summary>
        private DispatcherTimer? _updateTimer;
        /// <summary>
        /// Sends only live events; the live event at startup is sent separately by
        /// SendAnalyticsEventsAsync.
        /// </summary>
        private DispatcherTimer? _liveEventTimer;  // 24시간마다 실행되는 Live 이벤트 타이머
        /// <summary>
        /// Key under the "Version" settings section holding the local time of the last completed
        /// check, written as yyyy-MM-dd HH:mm:ss.
        /// </summary>
        private const string LAST_UPDATE_CHECK_KEY = "LastUpdateCheck";
        
        // Single instance management
        private Mutex? _appMutex;
        /// <summary>
        /// Both names must match across processes: the first instance owns the mutex and serves the
        /// pipe, and later ones test the mutex and write to the pipe.
        /// </summary>
        private const string MUTEX_NAME = "AllCalc_SingleInstance_Mutex";
        private const string PIPE_NAME = "AllCalc_SingleInstance_Pipe";
        /// <summary>
        /// Replaced by a fresh server on every pass of the pipe thread; OnExit closes whichever one
        /// is current.
        /// </summary>
        private NamedPipeServerStream? _pipeServer;
        private Thread? _pipeServerThread;
        
        // Settings and Analytics
        private SettingsManager? _settings;
        /// <summary>
        /// Both come from their Instance properties, set either in OnStartup or in
        /// HandleUninstallAsync; the methods that use them with ! run only after one of those
        /// assignments.
        /// </summary>
        private AnalyticsService? _analytics;
        
        // Window activation API
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        
        /// <summary>
        /// Fallback lookup by exact window title, used only when the pipe cannot be reached.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);
        
        /// <summary>
        /// True when the window is minimized; it decides between restoring and plainly showing the
        /// window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);
        
        /// <summary>
        /// Win32 ShowWindow commands: 9 restores a minimized window, 5 shows it at its current size
        /// and position.
        /// </summary>
        private const int SW_RESTORE = 9;
        private const int SW_SHOW = 5;
        private const int SW_SHOWNORMAL = 1;

        /// <summary>
        /// Steps run in a fixed order: uninstall, single-instance test, pipe server, settings and
        /// analytics, theme, window, then the update and live timers. The method is async void and
        /// only the uninstall branch awaits; the update check and analytics calls are not awaited,
        /// so startup continues while they run.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            
            // Check for uninstall mode (highest priority)
            if (e.Args.Length > 0 && e.Args[0].Equals("uninstall", StringComparison.OrdinalIgnoreCase))
            {
                System.Console.WriteLine("[App] Uninstall mode detected");
                // Runs before the mutex test so an uninstall can proceed while another instance
                // holds it; only the first argument is checked, and case is ignored, so
                // "UNINSTALL" also matches.
                await HandleUninstallAsync();
                // Shutdown is requested only after the awaited uninstall work, including its
                // two-second delay, has finished.
                Current.Shutdown();
                return;
            }
            
            // Check for existing instance
            _appMutex = new Mutex(true, MUTEX_NAME, out bool createdNew);
            // The mutex is requested as initially owned, so createdNew is false exactly when
            // another process already created this name; this process then owns nothing and only
            // hands off.
            if (!createdNew)
            {
                // Another instance is already running
                System.Console.WriteLine("[App] Another instance is already running");
                // Disposed and nulled so OnExit does not try to release a mutex this process never
                // owned.
                _appMutex.Dispose();
                _appMutex = null;
                // Runs before Shutdown, so the existing window is asked to come forward before
                // this process exits.
                ActivateExistingInstance();
                Current.Shutdown();
                return;
            }
            
            // Start named pipe server to listen for activation requests
            StartNamedPipeServer();
            
            // Check for startup parameter
            bool startMinimized = false;
            // --startup may appear at any position and the first match ends the scan; it only
            // takes effect later if MinimizeToTray is also set.
            if (e.Args.Length > 0)
            {
                foreach (string arg in e.Args)
                {
                    if (arg.Equals("--startup", StringComparison.OrdinalIgnoreCase))
                    {
                        startMinimized = true;
                        System.Console.WriteLine("[App] Starting with --startup parameter (minimized to tray)");
                        break;
                    }
                }
            }
            
            // Initialize settings manager and analytics
            _settings = SettingsManager.Instance;
            _analytics = AnalyticsService.Instance;
            
            // Migrate App.config settings to encrypted settings.dat
            MigrateAppConfigSettings();
            
            // Send analytics events
            _ = SendAnalyticsEventsAsync();
            
            // Apply global theme from settings
            string savedTheme = _settings.GetValue("Application", "Theme", "dark");
            // Set before MainWindow is constructed, so the resource already holds the saved theme,
            // defaulting to "dark", when the window is built.
            Current.Resources["GlobalTheme"] = savedTheme;
            
            MainWindow mainWindow = new MainWindow();
            
            // If started with --startup parameter and MinimizeToTray is enabled, start minimized to tray
            if (startMinimized)
            {
                // A tray start needs both --startup and MinimizeToTray set to true; otherwise the
                // window is shown normally even with --startup.
                string? minimizeToTrayStr = _settings.GetValue("Application", "MinimizeToTray", "False");
                if (!string.IsNullOrEmpty(minimizeToTrayStr) && bool.Parse(minimizeToTrayStr))
                {
                    // Start minimized to tray without showing in taskbar
                    mainWindow.WindowState = WindowState.Minimized;
                    // Kept out of the taskbar, the window is reachable only through the tray or a
                    // pipe activation, and the pipe handler sets ShowInTaskbar back to true.
                    mainWindow.ShowInTaskbar = false;
                    mainWindow.Visibility = Visibility.Hidden; // Hide initially
                    mainWindow.Show();
                    mainWindow.Hide(); // Hide immediately to prevent flashing
                }
                else
                {
                    // Normal start
                    mainWindow.Show();
                }
            }
            else
            {
                // Normal start
                mainWindow.Show();
            }
            
            // Check for updates after app starts (24 hours policy is handled inside CheckForUpdatesAsync)
            _updateService = new UpdateService();
            // Not awaited; exceptions are caught and logged inside CheckForUpdatesAsync, and its
            // 24-hour gate may skip this first call.
            _ = CheckForUpdatesAsync();
            
            // Setup periodic update check timer (runs every 24 hours)
            SetupUpdateTimer();
            
            // Setup Live event timer (runs every 24 hours)
            SetupLiveEventTimer();
        }
        
        /// <summary>
        /// The first tick fires 24 hours after start. Ticks run on the UI thread, so the update
        /// dialog and progress window can be shown directly.
        /// </summary>
        private void SetupUpdateTimer()
        {
            _updateTimer = new DispatcherTimer();
            _updateTimer.Interval = TimeSpan.FromHours(24); // Check every 24 hours
            _updateTimer.Tick += async (sender, args) =>
            {
                await CheckForUpdatesAsync();
            };
            _updateTimer.Start();
            Console.WriteLine("[App] Update timer started (24 hours interval)");
        }

        /// <summary>
        /// Runs from startup and from the timer. It returns early, without saving a check time,
        /// when the service is missing, auto update is off, the last check is under 24 hours old or
        /// the update list is empty. Otherwise it asks the service for updates and prompts the user
        /// only when an .exe is among the files. It then records the check time and restarts the
        /// timer, and any exception ends in a log line.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                if (_updateService == null)
                {
                    Console.WriteLine("[App] UpdateService not initialized, skipping update check");
                    return;
                }
                
                // Only a value that parses as false disables checks; a missing or unparsable value
                // counts as enabled, e.g. "yes" fails TryParse and the check goes ahead.
                if (bool.TryParse(_settings!.GetValue("Application", "AutoUpdate", "True"), out bool autoUpdate) && !autoUpdate)
                {
                    Console.WriteLine("[App] Auto update disabled, skipping update check");
                    return;
                }
                
                Console.WriteLine("[App] Checking for updates...");
                
                // Check 24-hour policy
                string lastCheck = _settings!.GetValue("Version", LAST_UPDATE_CHECK_KEY, "");
                // MinValue makes the gap to now enormous, so a missing or unparsable stored time
                // always lets the check run.
                DateTime lastCheckTime = DateTime.MinValue;
                
                if (!string.IsNullOrEmpty(lastCheck))
                {
                    if (DateTime.TryParse(lastCheck, out DateTime parsed))
                    {
                        lastCheckTime = parsed;
                    }
                }
                
                // If less than 24 hours since last check, skip
                if ((DateTime.Now - lastCheckTime).TotalHours < 24)
                {
                    // Example: a last check at 08:00 yesterday with the time now 07:00 gives 23
                    // hours, so the check is skipped and the timer is not restarted.
                    Console.WriteLine($"[App] Last check was at {lastCheckTime}, skipping...");
                    return;
                }
                
                // The file list is fetched only when this reports true; a false result still falls
                // through to saving the check time.
                bool updateAvailable = await _updateService.CheckForUpdatesAsync();
                
                if (updateAvailable)
                {
                    Console.WriteLine("[App] Update available!");
                    
                    // Get list of files to update
                    var updateList = await _updateService.GetUpdateListAsync();
                    
                    // A null or empty list returns before SaveLastCheckTime, so the next startup
                    // or tick checks again instead of waiting 24 hours.
                    if (updateList == null || updateList.Count == 0)
                    {
                        Console.WriteLine("[App] No update items found");
                        return;
                    }
                    
                    // Check if update contains any EXE files
                    bool hasExeFile = false;
                    // One .exe entry, matched by suffix with case ignored, is enough to switch to
                    // the interactive path; e.g. a list holding only .dll and .json entries is
                    // applied silently.
                    foreach (var item in updateList)
                    {
                        if (item.n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            hasExeFile = true;
                            Console.WriteLine($"[App] EXE file found in update: {item.n}");
                            break;
                        }
                    }
                    
                    if (hasExeFile)
                    {
                        // Update contains EXE file - ask user for confirmation
                        Console.WriteLine("[App] Update contains EXE files - asking user for confirmation");
                        
                        // Show confirmation dialog
                        var result = System.Windows.MessageBox.Show(
                            "새로운 업데이트가 있습니다. 지금 업데이트하시겠습니까?",
                            "업데이트 가능",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Information);
                        
                        // Choosing No leaves the update unapplied but still records the check time
                        // below, so the prompt returns only after another 24 hours.
                        if (result == System.Windows.MessageBoxResult.Yes)
                        {
                            // Hide main window before showing progress dialog
                            System.Windows.Window? mainWindow = System.Windows.Application.Current.MainWindow;
                            // The window reference is kept so the window can be shown again if the
                            // update fails.
                            if (mainWindow != null)
                            {
                                mainWindow.Hide();
                                Console.WriteLine("[App] Main window hidden for update");
                            }
                            
                            // Show progress dialog
                            UpdateProgressWindow progressWindow = new UpdateProgressWindow();
                            progressWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                            progressWindow.Show();
                            
                            // Progress<T> captures the UI synchronization context when it is
                            // created here, so each message reaches the progress window on the UI
                            // thread.
                            var progress = new Progress<string>(message =>
                            {
                                Console.WriteLine($"[App] Update progress: {message}");
                                progressWindow.UpdateProgress(message);
                            });
                            
                            // On success nothing here closes the progress window or shows the main
                            // window again; only the failure branch restores them.
                            if (!await _updateService.PerformUpdateAsync(progress))
                            {
                                // Error occurred - show message and restore main window
                                progressWindow.Close();
                                // The service's own error text is shown when it has one, otherwise
                                // a generic message.
                                string errorMsg = _updateService.LastErrorMessage ?? "업데이트 중 오류가 발생했습니다";
                                Console.WriteLine($"[App] Update failed with error: {errorMsg}");
                                System.Windows.MessageBox.Show(
                                    $"업데이트를 완료할 수 없습니다.\n\n{errorMsg}",
                                    "업데이트 실패",
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Warning);
                                
                                // Show main window again after failed update
                                if (mainWindow != null)
                                {
                                    mainWindow.Show();
                                    mainWindow.Activate();
                                    Console.WriteLine("[App] Main window shown after failed update");
                                }
                            }
                        }
                        // User clicked No - just continue without updating
                    }
                    else
                    {
                        // Update contains no EXE files - perform silent update
                        Console.WriteLine("[App] Update contains no EXE files - performing silent update");
                        // Messages go only to the console; the user sees nothing during a silent
                        // update.
                        var progress = new Progress<string>(message =>
                        {
                            Console.WriteLine($"[App] Silent update progress: {message}");
                        });
                        
                        if (!await _updateService.PerformUpdateAsync(progress))
                        {
                            Console.WriteLine("[App] Silent update failed");
                        }
                    }
                }
                else
                {
                    Console.WriteLine("[App] No updates available");
                }
                
                // Save last check time
                SaveLastCheckTime();
                // The timer's 24 hours restart from the saved time, so its next tick is not skipped
                _updateTimer?.Stop();
                _updateTimer?.Start();
            }
            catch (Exception ex)
            {
                // A failure anywhere above skips saving the time, so the stored time stays old and
                // the next startup or tick checks again.
                Console.WriteLine($"[App] Error checking for updates: {ex.Message}");
            }
        }
        
        /// <summary>
        /// The written format is read back by DateTime.TryParse in CheckForUpdatesAsync; a failed
        /// save leaves the old time in place, so the next check is not held back.
        /// </summary>
        private void SaveLastCheckTime()
        {
            try
            {
                _settings!.SetValue("Version", LAST_UPDATE_CHECK_KEY, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                _settings.Save();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[App] Error saving last check time: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Starts a background thread that listens for activation requests via Named Pipe
        /// </summary>
        private void StartNamedPipeServer()
        {
            // Loops for the life of the process and serves one connection at a time: create a
            // server, block until a client connects, read one line, dispose, repeat. Disposing the
            // StreamReader also disposes the pipe, so a fresh server is built on every pass.
            _pipeServerThread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // Create a new pipe server for each connection
                        _pipeServer = new NamedPipeServerStream(PIPE_NAME, PipeDirection.In);
                        
                        try
                        {
                            Console.WriteLine("[App] Named pipe server waiting for connection...");
                            // Blocks this background thread, not the UI, until a second instance
                            // connects.
                            _pipeServer.WaitForConnection();
                            
                            using (StreamReader reader = new StreamReader(_pipeServer))
                            {
                                // Only the first line is read; any other text, or a client that
                                // closes without writing and yields null, is ignored.
                                string? message = reader.ReadLine();
                                
                                if (message == "ACTIVATE")
                                {
                                    // Dispatcher.Invoke blocks the pipe thread until the UI work
                                    // finishes, so the next connection is not accepted before the
                                    // window has been restored.
                                    Console.WriteLine("[App] Received activation request from another instance");
                                    
                                    // Activate main window on UI thread
                                    Dispatcher.Invoke(() =>
                                    {
                                        System.Windows.Window? mainWindow = System.Windows.Application.Current.MainWindow;
                                        if (mainWindow != null)
                                        {
                                            // Restoring the state, showing the window and putting
                                            // it back in the taskbar together undo each part of
                                            // the tray start in OnStartup.
                                            if (mainWindow.WindowState == WindowState.Minimized)
                                            {
                                                mainWindow.WindowState = WindowState.Normal;
                                            }
                                            
                                            if (!mainWindow.IsVisible)
                                            {
                                                mainWindow.Show();
                                            }
                                            
                                            mainWindow.ShowInTaskbar = true;
                                            // Setting Topmost and then restoring it pushes the
                                            // window above others, keeping any pin the user set.
                                            bool pinned = mainWindow.Topmost;
                                            mainWindow.Topmost = true;
                                            mainWindow.Activate();
                                            mainWindow.Focus();
                                            mainWindow.Topmost = pinned;
                                            
                                            Console.WriteLine("[App] Main window activated");
                                        }
                                    });
                                }
                            }
                        }
                        finally
                        {
                            // Runs even when the read throws, so each pass releases its pipe
                            // before the next one is created.
                            _pipeServer?.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[App] Named pipe server error: {ex.Message}");
                        // The pause keeps a failure that repeats on every pass, such as a pipe
                        // that cannot be created, from spinning this thread at full speed.
                        Thread.Sleep(1000);
                    }
                }
            });
            
            // Marked as background before Start so the endless loop does not keep the process
            // running after the UI shuts down.
            _pipeServerThread.IsBackground = true;
            _pipeServerThread.Start();
        }
        
        /// <summary>
        /// Parses version string into major, minor, and build parts
        /// </summary>
        private int[] ParseVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return new int[3] { 0, 0, 0 };
                
            // Split by '.' and pad with zeros if needed
            string[] parts = version.Split('.');
            int[] result = new int[3];
            
            for (int i = 0; i < Math.Min(parts.Length, 3); i++)
            {
                if (int.TryParse(parts[i], out int part))
                {
                    result[i] = part;
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Compares two version strings
        /// Returns: -1 if version1 < version2, 0 if equal, 1 if version1 > version2
        /// </summary>
        private int CompareVersions(string version1, string version2)
        {
            int[] v1 = ParseVersion(version1);
            int[] v2 = ParseVersion(version2);
            
            // Compares major, then minor, then build, and the first difference decides; e.g.
            // "1.10.0" against "1.9.7" returns 1 at the minor part because 10 > 9, though the
            // plain string "1.10" sorts lower.
            for (int i = 0; i < 3; i++)
            {
                if (v1[i] < v2[i])
                    return -1;
                if (v1[i] > v2[i])
                    return 1;
            }
            
            return 0;
        }
        
        /// <summary>
        /// Migrate App.config settings to encrypted settings.dat file
        /// </summary>
        private void MigrateAppConfigSettings()
        {
            // Takes one of two paths. If the settings file already exists, it only fills a missing
            // UpdateBaseUrl and initializes or advances LastUpdateVersion. Otherwise it copies
            // every App.config appSetting once and initializes the version. Any exception is
            // logged and startup continues with whatever was already saved.
            try
            {
                // Skip migration if settings file already exists
                if (_settings!.SettingsFileExists())
                {
                    Console.WriteLine("[App] Settings file exists, skipping migration");
                    
                    // Fill in UpdateBaseUrl from App.config if it is missing
                    string? updateBaseUrl = _settings.GetValue("Update", "UpdateBaseUrl", "");
                    // Only a missing or empty value is filled; an UpdateBaseUrl already in
                    // settings is never overwritten from App.config.
                    if (string.IsNullOrEmpty(updateBaseUrl))
                    {
                        // Try to get from App.config
                        if (System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None)?.AppSettings?.Settings["UpdateBaseUrl"] != null)
                        {
                            updateBaseUrl = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None).AppSettings.Settings["UpdateBaseUrl"].Value;
                            _settings.SetValue("Update", "UpdateBaseUrl", updateBaseUrl);
                            _settings.Save();
                            Console.WriteLine($"[App] Migrated UpdateBaseUrl to Update section: {updateBaseUrl}");
                        }
                    }
                    
                    // Check if Assembly version is higher than stored version (indicates upgrade/install)
                    Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version!;
                    string currentVersion = $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
                    
                    string storedVersion = _settings.GetValue("Update", "LastUpdateVersion", "");
                    
                    // Initialize LastUpdateVersion if not set
                    if (string.IsNullOrEmpty(storedVersion))
                    {
                        _settings.SetValue("Update", "LastUpdateVersion", currentVersion);
                        _settings.Save();
                        Console.WriteLine($"[App] Initialized LastUpdateVersion from Assembly: {currentVersion}");
                    }
                    else
                    {
                        // Compare versions - if Assembly version is higher, this indicates an update happened
                        if (CompareVersions(currentVersion, storedVersion) > 0)
                        {
                            // Only an increase is written; a stored version above the assembly's,
                            // e.g. stored "2.0.0" against "1.9.0", is left as is.
                            Console.WriteLine($"[App] Assembly version ({currentVersion}) is higher than stored version ({storedVersion})");
                            Console.WriteLine("[App] This indicates an EXE update has occurred, updating stored version");
                            _settings.SetValue("Update", "LastUpdateVersion", currentVersion);
                            _settings.Save();
                            Console.WriteLine($"[App] Updated LastUpdateVersion to: {currentVersion}");
                        }
                        else
                        {
                            Console.WriteLine($"[App] Stored version ({storedVersion}) is current or higher than Assembly ({currentVersion})");
                        }
                    }
                    // Returning here keeps the App.config copy below from running again on later
                    // starts.
                    return;
                }
                
                System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
                
                // If App.config yields no settings collection, nothing is copied and
                // LastUpdateVersion is not initialized either.
                if (config?.AppSettings?.Settings != null)
                {
                    // UpdateBaseUrl goes to the Update section and every other key to Application,
                    // so e.g. a key named Theme becomes Application/Theme, which OnStartup reads
                    // for the theme.
                    foreach (System.Configuration.KeyValueConfigurationElement setting in config.AppSettings.Settings)
                    {
                        // Special case for UpdateBaseUrl - store in Update section
                        if (setting.Key == "UpdateBaseUrl")
                        {
                            _settings.SetValue("Update", setting.Key, setting.Value);
                            Console.WriteLine($"[App] Migrated setting to Update section: {setting.Key}");
                        }
                        else
                        {
                            _settings.SetValue("Application", setting.Key, setting.Value);
                            Console.WriteLine($"[App] Migrated setting to Application section: {setting.Key}");
                        }
                    }
                    
                    // Initialize LastUpdateVersion from Assembly version for new installations
                    Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version!;
                    string currentVersion = $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
                    _settings.SetValue("Update", "LastUpdateVersion", currentVersion);
                    Console.WriteLine($"[App] Initialized LastUpdateVersion from Assembly: {currentVersion}");
                    
                    // One Save after the loop writes all copied values and the version together.
                    _settings.Save();
                    Console.WriteLine("[App] App.config settings migrated to encrypted INI");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[App] Error migrating settings: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Send analytics events on app startup
        /// </summary>
        private async Task SendAnalyticsEventsAsync()
        {
            // The three calls run one after another in this order, and the first exception skips
            // the rest. It is started unawaited after migration, so settings already hold the
            // migrated values.
            try
            {
                // Send install event (only on first run)
                await _analytics!.SendInstallEventAsync();
                
                // Check and send update event (if version changed)
                await _analytics.CheckAndSendUpdateEventAsync();
                
                // Send live event (daily health-check)
                await _analytics.SendLiveEventAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[App] Error sending analytics events: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Setup timer to send Live event every 24 hours
        /// </summary>
        private void SetupLiveEventTimer()
        {
            // Its first tick comes 24 hours after start; the live event at startup comes from
            // SendAnalyticsEventsAsync.
            _liveEventTimer = new DispatcherTimer();
            _liveEventTimer.Interval = TimeSpan.FromHours(24);   // 24시간마다
            _liveEventTimer.Tick += async (sender, args) =>
            {
                await _analytics!.SendLiveEventAsync();
            };
            _liveEventTimer.Start();
            Console.WriteLine("[App] Live event timer started (24 hours interval)");
        }
        
        /// <summary>
        /// Handle uninstall mode: terminate app and send uninstall event
        /// </summary>
        private async Task HandleUninstallAsync()
        {
            // Other processes are terminated before the uninstall event is sent. Settings and
            // analytics are loaded here because this path leaves OnStartup before its usual
            // initialization.
            try
            {
                Console.WriteLine("[App] Starting uninstall process...");
                
                // Terminate any running AllCalc processes
                var currentProcess = Process.GetCurrentProcess();
                var processes = Process.GetProcessesByName("AllCalc");
                foreach (var process in processes)
                {
                    // The current process is excluded so it is not killed along with the others.
                    if (process.Id != currentProcess.Id)
                    {
                        try
                        {
                            Console.WriteLine($"[App] Terminating AllCalc process (PID: {process.Id})");
                            process.Kill();
                            // Waits at most 5 seconds per process; a failure to kill one is logged
                            // and the loop moves on.
                            process.WaitForExit(5000);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[App] Failed to terminate process {process.Id}: {ex.Message}");
                        }
                    }
                }
                
                // Initialize services
                _settings = SettingsManager.Instance;
                _analytics = AnalyticsService.Instance;
                
                // Send uninstall event
                Console.WriteLine("[App] Sending uninstall event to GA...");
                await _analytics.SendUninstallEventAsync();
                
                // Give the event time to be sent (2 seconds)
                await Task.Delay(2000);
                
                Console.WriteLine("[App] Uninstall process completed");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[App] Error during uninstall: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Activate existing application instance
        /// </summary>
        private void ActivateExistingInstance()
        {
            // Tries the pipe first and falls back to Win32 calls on any exception, such as the
            // 1-second connect timeout when the first instance is not yet serving the pipe.
            try
            {
                // Try to connect to named pipe
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.Out))
                {
                    pipeClient.Connect(1000); // 1 second timeout
                    
                    using (StreamWriter writer = new StreamWriter(pipeClient))
                    {
                        // This line is what the pipe thread compares with ACTIVATE; disposing the
                        // writer flushes it and closes the client end.
                        writer.WriteLine("ACTIVATE");
                        writer.Flush();
                    }
                    
                    Console.WriteLine("[App] Sent activation request to existing instance");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[App] Failed to activate existing instance: {ex.Message}");
                
                // Fallback: Try to find and activate window using Win32 API
                IntPtr hWnd = FindWindow(null, "모든계산기");
                // The match is on the exact window title with any window class; if no such window
                // exists nothing more happens and this process just exits.
                if (hWnd != IntPtr.Zero)
                {
                    // Restore if minimized
                    if (IsIconic(hWnd))
                    {
                        ShowWindow(hWnd, SW_RESTORE);
                    }
                    else
                    {
                        ShowWindow(hWnd, SW_SHOW);
                    }
                    
                    // Bring to front
                    BringWindowToTop(hWnd);
                    SetForegroundWindow(hWnd);
                    
                    Console.WriteLine("[App] Activated existing window via FindWindow");
                }
            }
        }
        
        /// <summary>
        /// Stops both timers first so no tick starts during teardown, then closes the pipe and
        /// releases the mutex, and saves settings last so values set during the session are
        /// written.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Stop update timer
            _updateTimer?.Stop();
            _liveEventTimer?.Stop();
            
            // Clean up named pipe and mutex
            _pipeServer?.Close();
            _pipeServerThread?.Abort();
            _appMutex?.ReleaseMutex();
            _appMutex?.Dispose();
            
            // Save settings before exit
            _settings?.Save();
            
            base.OnExit(e);
        }
    }
}
