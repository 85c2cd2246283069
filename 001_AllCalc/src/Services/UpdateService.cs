/*
 * Checks a configured update server for a newer release and works out which intermediate versions
 * lie between the saved version and the server's version. It then merges their file lists,
 * downloads the files into a temp folder and hands them to a separate Updater.exe process. The
 * server base address is read once per process in the static constructor and shared by all
 * instances; an empty base stops the update check before any request. PerformUpdateAsync drives
 * the order: CheckForUpdatesAsync, then GetUpdateListAsync, then DownloadUpdatesAsync, then
 * LaunchUpdater. Failures are logged to the console, turned into a user-facing message in
 * LastErrorMessage and returned as false or an empty list rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Windows;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using System.Web.Script.Serialization;
using AllCalc.Models;

namespace AllCalc.Services
{
    /// <summary>
    /// Besides LastErrorMessage, instances keep no per-update state, and the temp folder is one
    /// fixed path, so every instance and every run downloads into the same directory.
    /// </summary>
    public class UpdateService
    {
        // App.config에서 설정 읽기
        private static readonly string BASE_URL;
        /// <summary>
        /// Address of version.json, whose version field is compared with the saved version and
        /// becomes the update target.
        /// </summary>
        private static readonly string VERSION_URL;
        /// <summary>
        /// Address of versions.txt, the plain list of published versions from which the incremental
        /// update path is built.
        /// </summary>
        private static readonly string VERSION_LIST_URL;

        /// <summary>
        /// Runs once before the type is first used. The settings store wins over App.config, and an
        /// App.config value is copied into the settings store so later starts read it from there.
        /// Any exception inside leaves the address fields empty instead of failing type
        /// initialization.
        /// </summary>
        static UpdateService()
        {
            try
            {
                // settings.dat 파일을 우선 사용 (Updater와 동일)
                var settings = SettingsManager.Instance;
                // The empty default makes a missing key and an empty value behave the same, so
                // both fall through to App.config.
                BASE_URL = settings.GetValue("Update", "UpdateBaseUrl", "");

                // settings.dat에 없으면 App.config에서 읽기 (하위 호환)
                if (string.IsNullOrEmpty(BASE_URL))
                {
                    try
                    {
                        // Errors here are caught locally, so an unreadable App.config leaves the
                        // address empty and does not reach the outer catch.
                        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                        if (config?.AppSettings?.Settings["UpdateBaseUrl"] != null)
                        {
                            BASE_URL = config.AppSettings.Settings["UpdateBaseUrl"].Value;
                            Console.WriteLine($"[UpdateService] UpdateBaseUrl loaded from App.config: {BASE_URL}");

                            // 마이그레이션: App.config 값을 settings.dat에 저장
                            settings.SetValue("Update", "UpdateBaseUrl", BASE_URL);
                            // Save runs immediately, so the copy happens on the first start that
                            // finds the App.config value.
                            settings.Save();
                            Console.WriteLine("[UpdateService] UpdateBaseUrl saved to settings.dat for future use");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[UpdateService] Error reading App.config: {ex.Message}");
                    }
                }

                // 설정이 없으면 업데이트 기능 비활성화
                if (string.IsNullOrEmpty(BASE_URL))
                {
                    BASE_URL = "";  // 초기화만 하고 null 방지
                    VERSION_URL = "";
                    Console.WriteLine("[UpdateService] UpdateBaseUrl not configured, update check disabled");
                    // Returning here skips the HTTPS warning and the URL building;
                    // CheckForUpdatesAsync later sees the empty base and stops before any request.
                    return;
                }

                // HTTPS 검증 (보안)
                if (!(BASE_URL.StartsWith("https://")))
                {
                    // A base that is not HTTPS is only logged and is still used for all requests.
                    Console.WriteLine($"[UpdateService] Warning: UpdateBaseUrl should use HTTPS for security: {BASE_URL}");
                }

                // URL 정규화
                if (BASE_URL.EndsWith("/"))
                {
                    // TrimEnd removes every trailing slash, so a base ending in "//" also ends up
                    // with exactly one separator before "/version.json" and "/versions.txt".
                    BASE_URL = BASE_URL.TrimEnd('/');
                }

                VERSION_URL = BASE_URL + "/version.json";
                VERSION_LIST_URL = BASE_URL + "/versions.txt";

                Console.WriteLine($"[UpdateService] Configured BASE_URL: {BASE_URL}");
                Console.WriteLine($"[UpdateService] Configured VERSION_URL: {VERSION_URL}");
                Console.WriteLine($"[UpdateService] Configured VERSION_LIST_URL: {VERSION_LIST_URL}");
            }
            catch (Exception ex)
            {
                // Reached only when reading settings or building the addresses throws; the empty
                // base then stops the update check just as an unconfigured one does.
                BASE_URL = "";
                VERSION_URL = "";
                Console.WriteLine($"[UpdateService] Initialization error, update check disabled: {ex.Message}");
            }
        }

        /// <summary>
        /// Fixed AllCalcUpdate folder under the user's temp directory. Downloads land here, the
        /// updater's update.json is written here, and CleanupTempFiles deletes it recursively.
        /// </summary>
        private readonly string _tempPath;
        private readonly JavaScriptSerializer _serializer;
        private readonly UpdateVersionManager _versionManager;
        /// <summary>
        /// Korean, user-facing text of the last failure, set by the step that failed and read by
        /// PerformUpdateAsync to build its progress message.
        /// </summary>
        public string LastErrorMessage { get; private set; }

        public UpdateService()
        {
            _tempPath = Path.Combine(Path.GetTempPath(), "AllCalcUpdate");
            _serializer = new JavaScriptSerializer();
            _versionManager = new UpdateVersionManager();
        }

        public string GetCurrentVersion()
        {
            // Returns the version recorded after the last successful update, or "1.0.0" when none
            // is stored; the running assembly's version is not consulted.
            return _versionManager.GetLastUpdateVersion();
        }

        /// <summary>
        /// Returns true whenever the remote version string differs from the saved one, ignoring
        /// case. The test is equality, not ordering, so a remote "1.2.0" against a saved "1.3.0"
        /// also returns true, and GetUpdatePathAsync later finds an empty path for that case.
        /// Network and parse failures return false with LastErrorMessage set, so false means either
        /// up to date or failed.
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(BASE_URL))
                {
                    Console.WriteLine("[UpdateService] Update check skipped - UpdateBaseUrl not configured");
                    return false;
                }

                var currentVersion = GetCurrentVersion();
                Console.WriteLine($"[UpdateService] Current version: {currentVersion}");
                Console.WriteLine($"[UpdateService] Checking for updates at: {VERSION_URL}");

                using (var client = new WebClient())
                {
                    // Every WebClient in this class sends this same fixed User-Agent header.
                    client.Headers.Add("User-Agent", "AllCalc/1.0");
                    var json = await client.DownloadStringTaskAsync(VERSION_URL);

                    Console.WriteLine($"[UpdateService] Received version JSON: {json}");

                    // An empty body is treated as no update and leaves LastErrorMessage untouched.
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        Console.WriteLine("[UpdateService] Empty version response");
                        return false;
                    }

                    // Malformed JSON makes Deserialize throw into the general catch below, while a
                    // body without a version field gives a null or blank version and returns false
                    // here.
                    var versionInfo = _serializer.Deserialize<VersionInfo>(json);
                    if (versionInfo == null || string.IsNullOrWhiteSpace(versionInfo.version))
                    {
                        Console.WriteLine("[UpdateService] Invalid version info");
                        return false;
                    }

                    // INI에서 저장된 버전 확인
                    currentVersion = _versionManager.GetLastUpdateVersion();
                    Console.WriteLine($"[UpdateService] Current saved version: {currentVersion}");
                    Console.WriteLine($"[UpdateService] Remote version: {versionInfo.version}");
                    var needsUpdate = !string.Equals(currentVersion, versionInfo.version, StringComparison.OrdinalIgnoreCase);
                    Console.WriteLine($"[UpdateService] Update needed: {needsUpdate}");
                    return needsUpdate;
                }
            }
            catch (WebException webEx)
            {
                Console.WriteLine($"[UpdateService] Web error checking for updates: {webEx.Status} - {webEx.Message}");
                // For HTTP errors the server's error body is read and logged before the failure is
                // reported as a connection error.
                if (webEx.Response != null)
                {
                    using (var stream = webEx.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        Console.WriteLine($"[UpdateService] Response: {reader.ReadToEnd()}");
                    }
                }
                LastErrorMessage = "서버 연결 오류가 발생했습니다";
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateService] Error checking for updates: {ex.GetType().Name} - {ex.Message}");
                LastErrorMessage = "업데이트 확인 중 오류가 발생했습니다";
                return false;
            }
        }

        private int[] ParseVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return new int[] { 0, 0, 0 };

            var parts = version.Split('.');
            var result = new int[3];

            for (int i = 0; i < Math.Min(parts.Length, 3); i++)
            {
                if (int.TryParse(parts[i], out int value))
                    result[i] = value;
            }

            return result;
        }

        /// <summary>
        /// Compares major, minor and patch numerically in that order and returns -1, 0 or 1.
        /// Numeric comparison puts "1.10.0" above "1.9.0", which plain string comparison would not,
        /// and "1.0" equals "1.0.0".
        /// </summary>
        private int CompareVersions(string version1, string version2)
        {
            var v1 = ParseVersion(version1);
            var v2 = ParseVersion(version2);

            for (int i = 0; i < 3; i++)
            {
                if (v1[i] < v2[i]) return -1;
                if (v1[i] > v2[i]) return 1;
            }
            return 0; // versions are equal
        }

        /// <summary>
        /// Downloads versions.txt and returns one trimmed, non-empty entry per line. Splitting on
        /// both '\r' and '\n' with empty entries removed handles CRLF and LF files alike. Every
        /// failure, network errors included, returns an empty list, which GetUpdatePathAsync treats
        /// as an aborted update.
        /// </summary>
        private async Task<List<string>> GetVersionListAsync()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "AllCalc/1.0");
                    Console.WriteLine($"[UpdateService] Getting version list from: {VERSION_LIST_URL}");
                    var versionList = await client.DownloadStringTaskAsync(VERSION_LIST_URL);

                    if (string.IsNullOrWhiteSpace(versionList))
                    {
                        Console.WriteLine("[UpdateService] Empty version list");
                        return new List<string>();
                    }

                    // Parse version list (one version per line)
                    var versions = versionList.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                             .Select(v => v.Trim())
                                             .Where(v => !string.IsNullOrWhiteSpace(v))
                                             .ToList();

                    Console.WriteLine($"[UpdateService] Found {versions.Count} versions in list");
                    return versions;
                }
            }
            catch (WebException webEx)
            {
                Console.WriteLine($"[UpdateService] Failed to get version list: {webEx.Message}");
                return new List<string>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateService] Error getting version list: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns, in ascending order, every listed version strictly above currentVersion and at
        /// or below targetVersion. With current "1.0.0", target "1.3.0" and a list of 1.0.0, 1.1.0,
        /// 1.2.0, 1.3.0 and 1.4.0, the result is 1.1.0, 1.2.0, 1.3.0. An empty result means either
        /// nothing to do or a missing list, and only the latter sets LastErrorMessage.
        /// </summary>
        private async Task<List<string>> GetUpdatePathAsync(string currentVersion, string targetVersion)
        {
            // An empty path is also returned, without requesting versions.txt, when the current
            // version is numerically equal to or above the target.
            var path = new List<string>();

            // Check if current version is already newer than or equal to target
            if (CompareVersions(currentVersion, targetVersion) >= 0)
                return path;

            // 서버에서 버전 목록 가져오기
            var serverVersions = await GetVersionListAsync();

            // Sorting with CompareVersions means the line order in versions.txt does not matter
            // and the path comes out oldest first, which GetUpdateListAsync relies on when later
            // versions replace earlier entries.
            if (serverVersions.Count > 0)
            {
                Console.WriteLine("[UpdateService] Using server version list for update path");
                // Sort server versions
                serverVersions.Sort((a, b) => CompareVersions(a, b));

                // Find updates between current and target versions
                foreach (var version in serverVersions)
                {
                    // The target need not be listed itself, and a line repeated in versions.txt
                    // gives a repeated path entry.
                    if (CompareVersions(version, currentVersion) > 0 &&
                        CompareVersions(version, targetVersion) <= 0)
                    {
                        path.Add(version);
                    }
                }

                Console.WriteLine($"[UpdateService] Update path from server: {string.Join(" -> ", path)}");
            }
            else
            {
                // 버전 리스트가 없으면 업데이트 실패
                Console.WriteLine("[UpdateService] ERROR: Cannot get version list from server - update aborted");
                Console.WriteLine($"[UpdateService] Server must provide {VERSION_LIST_URL} for incremental updates");
                LastErrorMessage = "서버에서 버전 목록을 가져올 수 없습니다";
                // The caller receives the same empty list as when no update is needed; only
                // LastErrorMessage differs.
                return new List<string>();
            }

            return path;
        }

        /// <summary>
        /// Builds the combined file list for going from the saved version to the version in
        /// version.json. It fetches version.json, computes the path with GetUpdatePathAsync, then
        /// downloads deploy/&lt;version&gt;/update.json for each path entry in order and merges
        /// them. Any failure, including a single missing update.json, discards everything and
        /// returns an empty list with LastErrorMessage set.
        /// </summary>
        public async Task<List<UpdateItem>> GetUpdateListAsync()
        {
            try
            {
                // One WebClient serves every request in this method, and the requests are awaited
                // one after another, never overlapping.
                using (var client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "AllCalc/1.0");

                    // First, get version info to know which versions to update
                    Console.WriteLine($"[UpdateService] Getting version info from: {VERSION_URL}");
                    var versionJson = await client.DownloadStringTaskAsync(VERSION_URL);
                    var versionInfo = _serializer.Deserialize<VersionInfo>(versionJson);

                    if (versionInfo == null || string.IsNullOrWhiteSpace(versionInfo.version))
                    {
                        Console.WriteLine("[UpdateService] No version info available");
                        return new List<UpdateItem>();
                    }

                    var currentVersion = _versionManager.GetLastUpdateVersion();
                    var targetVersion = versionInfo.version;
                    Console.WriteLine($"[UpdateService] Current version: {currentVersion}");
                    Console.WriteLine($"[UpdateService] Target version: {targetVersion}");

                    // Calculate update path
                    var updatePath = await GetUpdatePathAsync(currentVersion, targetVersion);

                    if (updatePath.Count == 0)
                    {
                        Console.WriteLine("[UpdateService] No update path needed");
                        return new List<UpdateItem>();
                    }

                    Console.WriteLine($"[UpdateService] Update path: {string.Join(" -> ", updatePath)}");

                    // Download and combine update lists from all versions in the path
                    var allUpdateItems = new List<UpdateItem>();

                    foreach (var version in updatePath)
                    {
                        // The version text is used exactly as it was written in versions.txt to
                        // form this address.
                        var updateListUrl = $"{BASE_URL}/deploy/{version}/update.json";
                        Console.WriteLine($"[UpdateService] Getting update list for version {version} from: {updateListUrl}");

                        try
                        {
                            // A malformed update.json makes Deserialize throw an exception the
                            // inner catch does not handle, so it also ends the whole method
                            // through the outer general catch.
                            var updateJson = await client.DownloadStringTaskAsync(updateListUrl);
                            var updateList = _serializer.Deserialize<List<UpdateItem>>(updateJson);

                            // A null or empty list for one version adds nothing but does not stop
                            // the loop.
                            if (updateList != null && updateList.Count > 0)
                            {
                                // Because the path runs oldest first, removing any entry with the
                                // same n before adding lets the newest version win. If 1.1.0 and
                                // 1.3.0 both list the same n, only the 1.3.0 entry remains, and it
                                // moves to the end of the list.
                                Console.WriteLine($"[UpdateService] Found {updateList.Count} files for version {version}");

                                // Add items, avoiding duplicates (later versions override earlier ones)
                                foreach (var item in updateList)
                                {
                                    // Remove any existing item with the same filename
                                    allUpdateItems.RemoveAll(x => x.n == item.n);
                                    // Add the new item
                                    allUpdateItems.Add(item);
                                }
                            }
                        }
                        catch (WebException ex)
                        {
                            // The rethrown exception reaches this method's outer WebException
                            // catch, so the partly merged list is dropped.
                            Console.WriteLine($"[UpdateService] Warning: Could not get update.json for version {version}: {ex.Message}");
                            // Without this version's files the update would be incomplete, so it stops here
                            throw;
                        }
                    }

                    Console.WriteLine($"[UpdateService] Total {allUpdateItems.Count} files to update");
                    foreach (var item in allUpdateItems)
                    {
                        Console.WriteLine($"[UpdateService]   - {item.n}: {item.p}");
                    }

                    return allUpdateItems;
                }
            }
            catch (WebException webEx)
            {
                Console.WriteLine($"[UpdateService] Web error getting update list: {webEx.Status} - {webEx.Message}");
                LastErrorMessage = "업데이트 목록을 가져올 수 없습니다";
                return new List<UpdateItem>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateService] Error getting update list: {ex.GetType().Name} - {ex.Message}");
                LastErrorMessage = "업데이트 목록을 가져올 수 없습니다";
                return new List<UpdateItem>();
            }
        }

        /// <summary>
        /// Downloads every item into the temp folder one at a time, reporting each file through
        /// progress, and returns true only when every file exists after its download. The first
        /// failure of any kind, including a null list or a name rejected by GetLocalPath, stops the
        /// loop, deletes the whole temp folder with the files already fetched and returns false
        /// with LastErrorMessage set.
        /// </summary>
        public async Task<bool> DownloadUpdatesAsync(List<UpdateItem> updateItems, IProgress<string> progress = null)
        {
            try
            {
                Console.WriteLine($"[UpdateService] Starting download of {updateItems.Count} files to {_tempPath}");

                // Create temp directory
                if (!Directory.Exists(_tempPath))
                {
                    // CreateDirectory also creates missing parent folders, and an existing folder
                    // is reused as it is.
                    Directory.CreateDirectory(_tempPath);
                    Console.WriteLine($"[UpdateService] Created temp directory: {_tempPath}");
                }

                using (var client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "AllCalc/1.0");
                    var fileIndex = 0;

                    foreach (var item in updateItems)
                    {
                        fileIndex++;
                        Console.WriteLine($"[UpdateService] Downloading file {fileIndex}/{updateItems.Count}: {item.n}");
                        progress?.Report($"다운로드 중: {item.n}");

                        // Resolve the local path and keep it inside the temp directory
                        var localPath = GetLocalPath(item.n);

                        // Ensure directory exists
                        var localDir = Path.GetDirectoryName(localPath);
                        // Entries whose n contains subfolders need those folders created under the
                        // temp folder before the file can be written.
                        if (!Directory.Exists(localDir))
                        {
                            Directory.CreateDirectory(localDir);
                        }

                        Console.WriteLine($"[UpdateService] Downloading from: {item.p}");
                        Console.WriteLine($"[UpdateService] Saving to: {localPath}");

                        // Download file
                        try
                        {
                            // The existence check after this call is the only test of whether the
                            // download succeeded.
                            await client.DownloadFileTaskAsync(item.p, localPath);

                            // Verify file was downloaded
                            if (File.Exists(localPath))
                            {
                                var fileInfo = new FileInfo(localPath);
                                Console.WriteLine($"[UpdateService] Downloaded successfully: {item.n} ({fileInfo.Length} bytes)");
                            }
                            else
                            {
                                Console.WriteLine($"[UpdateService] Download failed - file not found: {localPath}");
                                // A plain Exception skips the WebException handler below and
                                // reaches the outer general catch.
                                throw new Exception($"Failed to download {item.n}");
                            }
                        }
                        catch (WebException wex)
                        {
                            Console.WriteLine($"[UpdateService] ============================================");
                            Console.WriteLine($"[UpdateService] DOWNLOAD FAILED FOR: {item.n}");
                            Console.WriteLine($"[UpdateService] URL: {item.p}");
                            Console.WriteLine($"[UpdateService] WebException Status: {wex.Status}");
                            Console.WriteLine($"[UpdateService] Message: {wex.Message}");

                            // Only an HttpWebResponse carries a status code, so other response
                            // types are skipped here.
                            if (wex.Response != null)
                            {
                                var response = wex.Response as HttpWebResponse;
                                if (response != null)
                                {
                                    Console.WriteLine($"[UpdateService] HTTP Status Code: {(int)response.StatusCode} {response.StatusCode}");
                                    Console.WriteLine($"[UpdateService] Status Description: {response.StatusDescription}");
                                }
                            }

                            if (wex.InnerException != null)
                            {
                                Console.WriteLine($"[UpdateService] Inner Exception: {wex.InnerException.GetType().Name}");
                                Console.WriteLine($"[UpdateService] Inner Message: {wex.InnerException.Message}");
                            }

                            Console.WriteLine($"[UpdateService] ============================================");
                            throw; // Re-throw to be caught by outer catch block
                        }
                    }
                }

                Console.WriteLine($"[UpdateService] All files downloaded successfully");
                return true;
            }
            catch (WebException webEx)
            {
                Console.WriteLine($"[UpdateService] ============================================");
                Console.WriteLine($"[UpdateService] DOWNLOAD ERROR (Outer Catch)");
                Console.WriteLine($"[UpdateService] WebException Status: {webEx.Status}");
                Console.WriteLine($"[UpdateService] Message: {webEx.Message}");

                if (webEx.InnerException != null)
                {
                    Console.WriteLine($"[UpdateService] Inner Exception Type: {webEx.InnerException.GetType().Name}");
                    Console.WriteLine($"[UpdateService] Inner Exception Message: {webEx.InnerException.Message}");
                }

                progress?.Report("다운로드 실패");
                LastErrorMessage = "파일 다운로드 실패";
                Console.WriteLine($"[UpdateService] ============================================");

                // Cleanup partial downloads
                Console.WriteLine($"[UpdateService] Cleaning up temp files...");
                // Deleting the folder removes every file of this run, so a later attempt downloads
                // from the first item again.
                CleanupTempFiles();
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateService] ============================================");
                Console.WriteLine($"[UpdateService] GENERAL ERROR during download");
                Console.WriteLine($"[UpdateService] Exception Type: {ex.GetType().Name}");
                Console.WriteLine($"[UpdateService] Message: {ex.Message}");
                Console.WriteLine($"[UpdateService] Stack Trace:");
                Console.WriteLine(ex.StackTrace);

                if (ex.InnerException != null)
                {
                    Console.WriteLine($"[UpdateService] Inner Exception: {ex.InnerException.GetType().Name}");
                    Console.WriteLine($"[UpdateService] Inner Message: {ex.InnerException.Message}");
                }

                Console.WriteLine($"[UpdateService] ============================================");

                progress?.Report("다운로드 실패");
                LastErrorMessage = "파일 다운로드 실패";

                // Cleanup partial downloads
                CleanupTempFiles();
                return false;
            }
        }

        /// <summary>
        /// Maps a list name to a full path under the temp folder, turning '/' into '\' first. The
        /// base gets exactly one trailing separator, so the case-insensitive prefix test rejects a
        /// sibling such as AllCalcUpdateX as well as names like "..\x.dll" or rooted paths that
        /// resolve outside the folder; those throw. For example, "lib/a.dll" becomes
        /// &lt;temp&gt;\AllCalcUpdate\lib\a.dll.
        /// </summary>
        private string GetLocalPath(string fileName)
        {
            var baseDir = Path.GetFullPath(_tempPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var localPath = Path.GetFullPath(Path.Combine(baseDir, fileName.Replace('/', '\\')));
            if (!localPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception($"Invalid file name in update list: {fileName}");
            }
            return localPath;
        }

        /// <summary>
        /// Writes the item list to update.json in the temp folder and starts Updater.exe from the
        /// application folder with four arguments: temp folder, application folder, this process id
        /// and the new version. Returns false when the list is empty, Updater.exe is missing or the
        /// start fails. If any entry ends in .exe, the updater gets a visible window and this
        /// application shuts down; otherwise the updater runs hidden and its exit is awaited in the
        /// background.
        /// </summary>
        public bool LaunchUpdater(List<UpdateItem> updateItems, string newVersion = "")
        {
            try
            {
                // Check if any EXE files are being updated
                bool hasExeUpdates = false;
                // A single entry whose n ends in .exe, matched case-insensitively, is enough to
                // choose the shutdown path.
                foreach (var item in updateItems)
                {
                    if (item.n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        hasExeUpdates = true;
                        break;
                    }
                }

                if (updateItems.Count > 0)
                {
                    var updaterDest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");

                    // The updater is looked up next to the running application rather than among
                    // the downloaded files; when it is absent the user sees an error box and
                    // nothing is started.
                    if (!File.Exists(updaterDest))
                    {
                        // 실행 폴더에 Updater.exe가 없으면 실패
                        Console.WriteLine($"[UpdateService] Updater.exe not found at: {updaterDest}");
                        LastErrorMessage = "업데이트 구성 요소를 찾을 수 없습니다";
                        System.Windows.MessageBox.Show("업데이트 구성 요소를 찾을 수 없습니다.\n프로그램을 다시 설치해주세요.",
                            "업데이트 오류", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        return false;
                    }

                    var updateListFile = Path.Combine(_tempPath, "update.json");
                    var json = _serializer.Serialize(updateItems);
                    // Writing needs the temp folder to exist; if it is missing this throws into
                    // the outer catch, which returns false.
                    File.WriteAllText(updateListFile, json);

                    // A quoted argument that ends in a backslash would have its closing quote read
                    // as an escaped quote when the command line is split, so the trailing
                    // backslash is removed first.
                    var targetDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                    var processId = Process.GetCurrentProcess().Id.ToString();

                    // newVersion is quoted even when it is empty, so the updater always receives
                    // four arguments, the last possibly an empty string.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = updaterDest,  // Use the Updater in main directory, not temp
                        Arguments = $"\"{_tempPath}\" \"{targetDir}\" {processId} \"{newVersion}\"",
                        UseShellExecute = false,
                        CreateNoWindow = !hasExeUpdates, // Show window for EXE updates (needed for restart)
                        WindowStyle = hasExeUpdates ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                        WorkingDirectory = targetDir
                    };

                    Console.WriteLine($"[UpdateService] Starting Updater.exe from: {updaterDest}");
                    Console.WriteLine($"[UpdateService] Arguments: {startInfo.Arguments}");
                    Console.WriteLine($"[UpdateService] Arg 1 (temp): {_tempPath}");
                    Console.WriteLine($"[UpdateService] Arg 2 (target): {targetDir}");
                    Console.WriteLine($"[UpdateService] Arg 3 (pid): {processId}");
                    Console.WriteLine($"[UpdateService] Arg 4 (version): {newVersion}");

                    // Log file path for debugging
                    var logFile = Path.Combine(Path.GetTempPath(), $"Updater_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                    Console.WriteLine($"[UpdateService] Updater log will be saved to: {logFile}");

                    if (hasExeUpdates)
                    {
                        Console.WriteLine($"[UpdateService] EXE update detected - updater will restart the application");
                    }
                    else
                    {
                        Console.WriteLine($"[UpdateService] Silent update - no EXE files to update");
                    }

                    // Launch the updater process
                    try
                    {
                        // Process.Start returns null when no new process is started, and that case
                        // is returned as failure.
                        var updaterProcess = Process.Start(startInfo);

                        if (updaterProcess != null)
                        {
                            Console.WriteLine($"[UpdateService] Updater started successfully with PID: {updaterProcess.Id}");

                            if (hasExeUpdates)
                            {
                                Console.WriteLine($"[UpdateService] EXE update detected - shutting down application for restart...");

                                // Give updater time to start
                                System.Threading.Thread.Sleep(1000);

                                // For EXE updates, shutdown and let updater restart
                                if (Application.Current != null)
                                {
                                    // The one-second Thread.Sleep above blocks the calling thread
                                    // while the updater starts; Shutdown is then marshalled to the
                                    // UI thread through the dispatcher. Without a WPF application
                                    // the process exits with code 0 directly.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        Console.WriteLine("[UpdateService] Calling Application.Current.Shutdown() from UI thread");
                                        Application.Current.Shutdown();
                                    });
                                }
                                else
                                {
                                    Console.WriteLine("[UpdateService] Application.Current is null, forcing process exit");
                                    Environment.Exit(0);
                                }
                            }
                            else
                            {
                                Console.WriteLine($"[UpdateService] Non-EXE update - running in background...");

                                // For non-EXE updates, run in background and continue normal operation
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        // The wait runs on a thread-pool thread so the caller
                                        // returns at once. The version is recorded only when the
                                        // updater exits with 0 and newVersion is not empty; in the
                                        // .exe branch this process saves nothing, and newVersion
                                        // reaches the updater only as its fourth argument.
                                        updaterProcess.WaitForExit();
                                        var exitCode = updaterProcess.ExitCode;
                                        Console.WriteLine($"[UpdateService] Updater completed with exit code: {exitCode}");

                                        if (exitCode == 0)
                                        {
                                            // Update completed successfully - save version
                                            if (!string.IsNullOrEmpty(newVersion))
                                            {
                                                _versionManager.SaveLastUpdateVersion(newVersion);
                                                Console.WriteLine($"[UpdateService] Version updated to: {newVersion}");
                                            }
                                            Console.WriteLine($"[UpdateService] Non-EXE update completed successfully");
                                        }
                                        else
                                        {
                                            Console.WriteLine($"[UpdateService] Updater failed with exit code: {exitCode}");
                                            // Set from the background thread after LaunchUpdater
                                            // has already returned true, so it is visible only to
                                            // a later read of LastErrorMessage.
                                            LastErrorMessage = $"업데이트 실패 (코드: {exitCode})";
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine($"[UpdateService] Error waiting for Updater: {ex.Message}");
                                    }
                                });

                                Console.WriteLine($"[UpdateService] Non-EXE update running in background, returning to normal operation");
                            }
                        }
                        else
                        {
                            Console.WriteLine("[UpdateService] WARNING: Process.Start returned null for Updater.exe");
                            return false;
                        }
                    }
                    catch (Exception startEx)
                    {
                        Console.WriteLine($"[UpdateService] ERROR: Failed to start Updater.exe: {startEx.Message}");
                        Console.WriteLine($"[UpdateService] Exception type: {startEx.GetType().Name}");
                        LastErrorMessage = $"Updater 실행 실패: {startEx.Message}";
                        return false;
                    }

                    return true;
                }
                // An empty item list starts nothing and returns false without setting a message.
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateService] Error launching updater: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Deletes the temp folder with everything in it, including update.json; a folder that
        /// cannot be deleted is only logged, never thrown.
        /// </summary>
        public void CleanupTempFiles()
        {
            try
            {
                if (Directory.Exists(_tempPath))
                {
                    Directory.Delete(_tempPath, true);
                    Console.WriteLine("[UpdateService] Temp files cleaned up");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateService] Error cleaning up temp files: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the full update in order and returns true only when the updater was started. False
        /// covers both an installation that is already current and every failure; the progress
        /// messages and LastErrorMessage tell them apart.
        /// </summary>
        public async Task<bool> PerformUpdateAsync(IProgress<string> progress = null)
        {
            try
            {
                Console.WriteLine("[UpdateService] === Starting PerformUpdateAsync ===");

                // Check for updates
                progress?.Report("업데이트 확인 중...");
                // Any difference between the saved and remote version continues here. When the
                // remote version is not actually higher, GetUpdateListAsync returns an empty list
                // and the run ends with the no-items message.
                if (!await CheckForUpdatesAsync())
                {
                    Console.WriteLine("[UpdateService] No updates available");
                    progress?.Report("최신 버전입니다.");
                    return false;
                }

                Console.WriteLine("[UpdateService] Update available, getting update list...");

                // Get update list
                progress?.Report("업데이트 목록 가져오는 중...");
                var updateItems = await GetUpdateListAsync();

                // An empty list also comes back when the list download failed, so this message can
                // follow a server error.
                if (updateItems == null || updateItems.Count == 0)
                {
                    Console.WriteLine("[UpdateService] No update items found");
                    progress?.Report("업데이트 항목이 없습니다.");
                    return false;
                }

                Console.WriteLine($"[UpdateService] Found {updateItems.Count} files to update");
                progress?.Report($"총 {updateItems.Count}개 파일 다운로드 준비 중...");

                // Small delay to show the total count
                await Task.Delay(100);

                Console.WriteLine($"[UpdateService] Starting downloads...");

                // Download updates
                progress?.Report("업데이트 다운로드 중...");
                // When this fails, DownloadUpdatesAsync has already deleted the temp folder.
                if (!await DownloadUpdatesAsync(updateItems, progress))
                {
                    Console.WriteLine("[UpdateService] Download failed");
                    var errorMsg = !string.IsNullOrEmpty(LastErrorMessage) ?
                        $"다운로드 실패: {LastErrorMessage}" : "다운로드 실패";
                    progress?.Report(errorMsg);
                    return false;
                }

                Console.WriteLine("[UpdateService] Downloads complete, launching updater...");

                // Launch updater - let it handle closing the application
                progress?.Report("업데이터 실행 중...");

                // Small delay to ensure user sees the message
                await Task.Delay(500);

                // Save new version for updater to record after successful update
                // Get target version from version URL
                string newVersion = "";
                // version.json is fetched again to get the version text passed to the updater; a
                // network or parse failure here falls to the outer catch and ends the run with
                // false.
                using (var client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "AllCalc/1.0");
                    var versionJson = await client.DownloadStringTaskAsync(VERSION_URL);
                    var versionInfo = _serializer.Deserialize<VersionInfo>(versionJson);
                    // A missing version leaves newVersion empty: the updater still starts, but the
                    // background branch then records no version.
                    if (versionInfo != null && !string.IsNullOrWhiteSpace(versionInfo.version))
                    {
                        newVersion = versionInfo.version;
                        Console.WriteLine($"[UpdateService] New version to be installed: {newVersion}");
                    }
                }

                // Launch updater with version parameter
                var launchSuccess = LaunchUpdater(updateItems, newVersion);

                if (launchSuccess)
                {
                    Console.WriteLine("[UpdateService] Updater launched successfully");
                    // The updater will handle closing the application
                    progress?.Report("업데이트 완료");

                    // Give a moment for updater to start before this process exits
                    await Task.Delay(1000);
                    // Don't call Application.Shutdown() here - let the updater do it
                }
                else
                {
                    Console.WriteLine("[UpdateService] Failed to launch updater");
                    progress?.Report("업데이터 실행 실패");
                    // If updater fails to start, keep the app running
                }

                return launchSuccess;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateService] Error performing update: {ex.GetType().Name} - {ex.Message}");
                Console.WriteLine($"[UpdateService] Stack trace: {ex.StackTrace}");
                LastErrorMessage = "업데이트 중 오류가 발생했습니다";
                progress?.Report("업데이트 오류가 발생했습니다");
                return false;
            }
        }
    }

    // Version manager for update service
    public class UpdateVersionManager
    {
        /// <summary>
        /// Key in the "Update" section of the shared settings that holds the last version installed
        /// through the updater.
        /// </summary>
        private const string LAST_UPDATE_VERSION_KEY = "LastUpdateVersion";
        private readonly SettingsManager _settings;

        public UpdateVersionManager()
        {
            // Uses the process-wide SettingsManager instance, the same store from which
            // UpdateService reads UpdateBaseUrl.
            _settings = SettingsManager.Instance;
        }

        /// <summary>
        /// An unset or empty value yields "1.0.0", so a fresh install is treated as 1.0.0 when the
        /// update path is built.
        /// </summary>
        public string GetLastUpdateVersion()
        {
            var savedVersion = _settings.GetValue("Update", LAST_UPDATE_VERSION_KEY, "");
            if (!string.IsNullOrEmpty(savedVersion))
            {
                return savedVersion;
            }

            // 기본 버전
            return "1.0.0";
        }

        /// <summary>
        /// Save writes the store right away; failures are logged and swallowed, so the caller
        /// cannot tell whether the version was kept.
        /// </summary>
        public void SaveLastUpdateVersion(string version)
        {
            try
            {
                _settings.SetValue("Update", LAST_UPDATE_VERSION_KEY, version);
                _settings.Save();
                Console.WriteLine($"[UpdateVersionManager] Saved update version to settings.dat: {version}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateVersionManager] Error saving version: {ex.Message}");
            }
        }

        /// <summary>
        /// Uses the same case-insensitive equality test as CheckForUpdatesAsync, so any difference,
        /// higher or lower, counts as needed.
        /// </summary>
        public bool IsUpdateNeeded(string remoteVersion)
        {
            var lastUpdateVersion = GetLastUpdateVersion();
            var needsUpdate = !string.Equals(lastUpdateVersion, remoteVersion, StringComparison.OrdinalIgnoreCase);
            Console.WriteLine($"[UpdateVersionManager] Last update version: {lastUpdateVersion}");
            Console.WriteLine($"[UpdateVersionManager] Remote version: {remoteVersion}");
            Console.WriteLine($"[UpdateVersionManager] Update needed: {needsUpdate}");
            return needsUpdate;
        }
    }
}
