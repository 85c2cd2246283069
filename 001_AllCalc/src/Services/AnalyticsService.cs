/*
 * Decides when to report install, update, daily live and uninstall events and posts each one as
 * JSON. The public methods check guards kept in the Analytics section of the shared
 * SettingsManager, then pass the event to SendEventAsync, which reads the collect URL, adds
 * app_version and a persisted client_id, and returns true only after the POST completes. A guard
 * is written and saved only after that true result, except for the first ReportedVersion, which is
 * stored without a send. So a failed or unconfigured send is tried again on the next call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AllCalc.Services
{
    /// <summary>
    /// Sends install, update, live and uninstall events to Google Analytics with the GA4
    /// Measurement Protocol. The collect URL (with its measurement_id and api_secret) is the
    /// setting Application/AnalyticsUrl; while it is empty nothing is sent. Failures are logged
    /// and never thrown.
    /// </summary>
    public class AnalyticsService
    {
        /// <summary>
        /// Lazy in its default mode builds the single instance on first use of Instance, and only
        /// once even when threads race.
        /// </summary>
        private static readonly Lazy<AnalyticsService> _instance = new Lazy<AnalyticsService>(() => new AnalyticsService());
        public static AnalyticsService Instance => _instance.Value;

        private const string SECTION = "Analytics";
        private readonly SettingsManager _settings;
        private readonly UpdateVersionManager _versionManager;
        private readonly JavaScriptSerializer _serializer;

        private AnalyticsService()
        {
            _settings = SettingsManager.Instance;
            _versionManager = new UpdateVersionManager();
            _serializer = new JavaScriptSerializer();
        }

        /// <summary>
        /// Sent once; after a send that succeeded it is never sent again.
        /// </summary>
        public async Task SendInstallEventAsync()
        {
            // Only the exact text "True" counts as sent. An absent key, "" or any other value lets
            // the event go out.
            if (_settings.GetValue(SECTION, "InstallSent", "False") == "True")
            {
                return;
            }

            if (await SendEventAsync("install", new Dictionary<string, object>()))
            {
                _settings.SetValue(SECTION, "InstallSent", "True");
                _settings.Save();
            }
        }

        /// <summary>
        /// The first time the version is only remembered; when it differs from the version last
        /// reported, "update" is sent with both versions.
        /// </summary>
        public async Task CheckAndSendUpdateEventAsync()
        {
            string currentVersion = _versionManager.GetLastUpdateVersion();
            string reportedVersion = _settings.GetValue(SECTION, "ReportedVersion", "");
            if (currentVersion == reportedVersion)
            {
                return;
            }

            // Trace: with reported "" and current "1.0.0", "1.0.0" is stored and no event is sent.
            // When current later becomes "1.1.0", update is sent with previous_version "1.0.0",
            // and "1.1.0" is stored only if that send succeeds. A failed send returns before
            // storing, so the same pair is tried again.
            if (!string.IsNullOrEmpty(reportedVersion) &&
                !await SendEventAsync("update", new Dictionary<string, object> { { "previous_version", reportedVersion } }))
            {
                return;
            }

            _settings.SetValue(SECTION, "ReportedVersion", currentVersion);
            _settings.Save();
        }

        /// <summary>
        /// At most once per calendar day.
        /// </summary>
        public async Task SendLiveEventAsync()
        {
            // The guard is the local calendar date as text, so calls at 23:59 and 00:01 send
            // twice, while two calls on the same day send once.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            if (_settings.GetValue(SECTION, "LastLiveDate", "") == today)
            {
                return;
            }

            if (await SendEventAsync("live", new Dictionary<string, object>()))
            {
                _settings.SetValue(SECTION, "LastLiveDate", today);
                _settings.Save();
            }
        }

        /// <summary>
        /// There is no guard and no stored state: every call posts, and its result is ignored.
        /// </summary>
        public async Task SendUninstallEventAsync()
        {
            await SendEventAsync("uninstall", new Dictionary<string, object>());
        }

        private async Task<bool> SendEventAsync(string eventName, Dictionary<string, object> parameters)
        {
            try
            {
                string url = _settings.GetValue("Application", "AnalyticsUrl", "");
                if (string.IsNullOrEmpty(url))
                {
                    Console.WriteLine($"[AnalyticsService] AnalyticsUrl not configured, {eventName} event not sent");
                    return false;
                }

                // This is written into the caller's dictionary and replaces any app_version it
                // carried.
                parameters["app_version"] = _versionManager.GetLastUpdateVersion();
                // Serializes to {"client_id": ..., "events": [{"name": ..., "params": {...}}]},
                // with one event per request.
                var payload = new Dictionary<string, object>
                {
                    { "client_id", GetClientId() },
                    { "events", new[] { new Dictionary<string, object> { { "name", eventName }, { "params", parameters } } } }
                };

                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("User-Agent", "AllCalc/1.0");
                    client.Headers.Add("Content-Type", "application/json");
                    // A failed connection or an error status makes UploadStringTaskAsync throw,
                    // and the catch turns that into false.
                    await client.UploadStringTaskAsync(url, "POST", _serializer.Serialize(payload));
                }

                Console.WriteLine($"[AnalyticsService] Event sent: {eventName}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AnalyticsService] Error sending {eventName} event: {ex.Message}");
                return false;
            }
        }

        private string GetClientId()
        {
            // The id is created once and saved at once, so later events carry the same id. Because
            // this runs inside SendEventAsync's try, a failing Save here also yields false.
            string clientId = _settings.GetValue(SECTION, "ClientId", "");
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = Guid.NewGuid().ToString();
                _settings.SetValue(SECTION, "ClientId", clientId);
                _settings.Save();
            }
            return clientId;
        }
    }
}
