/*
 * Drives AnalyticsService against a local TestHttpServer and checks which events were posted.
 * xUnit builds a new class instance for each test, so each test gets a fresh server whose Posts
 * start empty. The SettingsManager and AnalyticsService singletons and their stored guards carry
 * over between tests, so each test resets the guards it depends on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AllCalc.Services;
using Xunit;

namespace AllCalc.Tests
{
    public class AnalyticsServiceTests : IDisposable
    {
        private readonly TestHttpServer _server = new TestHttpServer();
        private readonly SettingsManager _settings = SettingsManager.Instance;
        private readonly AnalyticsService _analytics = AnalyticsService.Instance;

        public AnalyticsServiceTests()
        {
            // Points the collect URL at this test's server, which SendEventAsync reads on every
            // send.
            _settings.SetValue("Application", "AnalyticsUrl", _server.BaseUrl + "/mp/collect");
        }

        public void Dispose()
        {
            // Cleared so that no later send targets this server after it is closed.
            _settings.SetValue("Application", "AnalyticsUrl", "");
            _server.Dispose();
        }

        /// <summary>
        /// The params of each posted event with this name, from bodies that carry a client_id.
        /// </summary>
        private List<Dictionary<string, object>> Events(string name)
        {
            // Parses each recorded body, keeps those with a non-empty client_id, and takes the
            // first event of each.
            var serializer = new JavaScriptSerializer();
            return _server.Posts
                .Select(body => serializer.Deserialize<Dictionary<string, object>>(body))
                .Where(body => !string.IsNullOrEmpty((string)body["client_id"]))
                .Select(body => (Dictionary<string, object>)((IList)body["events"])[0])
                .Where(e => (string)e["name"] == name)
                .Select(e => (Dictionary<string, object>)e["params"])
                .ToList();
        }

        [Fact]
        public async Task InstallAndLiveAreSentOnce()
        {
            // An empty string, rather than an absent key, still passes both guards, since only
            // "True" or today's date stops a send.
            _settings.SetValue("Analytics", "InstallSent", "");
            _settings.SetValue("Analytics", "LastLiveDate", "");

            await _analytics.SendInstallEventAsync();
            await _analytics.SendInstallEventAsync();
            await _analytics.SendLiveEventAsync();
            await _analytics.SendLiveEventAsync();

            Assert.Single(Events("install"));
            Assert.Single(Events("live"));
        }

        [Fact]
        public async Task UpdateIsSentWhenVersionChanges()
        {
            // The first check only records "1.0.0" because ReportedVersion is empty. The second
            // sends update with previous_version "1.0.0" and stores "1.1.0". The third finds the
            // versions equal and sends nothing, so exactly one update is expected.
            _settings.SetValue("Update", "LastUpdateVersion", "1.0.0");
            _settings.SetValue("Analytics", "ReportedVersion", "");
            await _analytics.CheckAndSendUpdateEventAsync();
            Assert.Empty(Events("update"));

            _settings.SetValue("Update", "LastUpdateVersion", "1.1.0");
            await _analytics.CheckAndSendUpdateEventAsync();
            await _analytics.CheckAndSendUpdateEventAsync();

            var update = Assert.Single(Events("update"));
            Assert.Equal("1.0.0", update["previous_version"]);
            Assert.Equal("1.1.0", update["app_version"]);
        }

        [Fact]
        public async Task UninstallIsSentEveryTime()
        {
            await _analytics.SendUninstallEventAsync();
            await _analytics.SendUninstallEventAsync();
            Assert.Equal(2, Events("uninstall").Count);
        }

        [Fact]
        public async Task NothingIsSentWithoutAnalyticsUrl()
        {
            // InstallSent is reset too, so install would be posted if the empty URL did not stop
            // it.
            _settings.SetValue("Application", "AnalyticsUrl", "");
            _settings.SetValue("Analytics", "InstallSent", "");

            await _analytics.SendInstallEventAsync();
            await _analytics.SendUninstallEventAsync();

            Assert.Empty(_server.Posts);
        }
    }
}
