/*
 * Drives UpdateService against a local HTTP server that publishes a current version, a list of two
 * versions and a file list for each version. The fixture fills the server and stores its address
 * in the settings once per test class. Each test's constructor resets the last installed version
 * to 1.0.0, so every test starts with both versions pending. Tests that change the shared server
 * files put them back before they end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AllCalc.Models;
using AllCalc.Services;
using Xunit;

namespace AllCalc.Tests
{
    /// <summary>
    /// Serves the update server's layout. UpdateService reads UpdateBaseUrl once, in its static
    /// constructor, so the setting is made here, before any test touches UpdateService.
    /// </summary>
    public sealed class UpdateServerFixture : IDisposable
    {
        public TestHttpServer Server { get; } = new TestHttpServer();

        public UpdateServerFixture()
        {
            string url = Server.BaseUrl;
            Server.Files["/version.json"] = "{\"version\": \"1.2.0\"}";
            Server.Files["/versions.txt"] = "1.1.0\r\n1.2.0\r\n";
            // Both versions list templates/a.html, but only 1.1.0 lists b.txt, so merging the two
            // lists should give two items, with a.html taken from 1.2.0.
            Server.Files["/deploy/1.1.0/update.json"] =
                $"[{{\"n\":\"templates/a.html\",\"p\":\"{url}/files/1.1.0/a.html\"}},{{\"n\":\"b.txt\",\"p\":\"{url}/files/b.txt\"}}]";
            Server.Files["/deploy/1.2.0/update.json"] =
                $"[{{\"n\":\"templates/a.html\",\"p\":\"{url}/files/1.2.0/a.html\"}}]";
            Server.Files["/files/1.1.0/a.html"] = "old page";
            Server.Files["/files/1.2.0/a.html"] = "new page";
            Server.Files["/files/b.txt"] = "b content";

            SettingsManager.Instance.SetValue("Update", "UpdateBaseUrl", url);
        }

        public void Dispose() => Server.Dispose();
    }

    public class UpdateServiceTests : IClassFixture<UpdateServerFixture>
    {
        private readonly TestHttpServer _server;

        public UpdateServiceTests(UpdateServerFixture fixture)
        {
            _server = fixture.Server;
            // xUnit builds a new instance for each test, so this runs before every test and undoes
            // the 1.2.0 that the first test sets at its end.
            SettingsManager.Instance.SetValue("Update", "LastUpdateVersion", "1.0.0");
        }

        [Fact]
        public async Task UpdateIsFoundMergedAndDownloaded()
        {
            var service = new UpdateService();
            Assert.True(await service.CheckForUpdatesAsync());

            List<UpdateItem> items = await service.GetUpdateListAsync();
            Assert.Equal(2, items.Count);
            // For a name listed by both versions, the later version's path is expected to win.
            Assert.Equal($"{_server.BaseUrl}/files/1.2.0/a.html", items.Find(i => i.n == "templates/a.html").p);

            Assert.True(await service.DownloadUpdatesAsync(items));
            string tempPath = Path.Combine(Path.GetTempPath(), "AllCalcUpdate");
            Assert.Equal("new page", File.ReadAllText(Path.Combine(tempPath, "templates", "a.html")));
            Assert.Equal("b content", File.ReadAllText(Path.Combine(tempPath, "b.txt")));

            // Once the installed version equals the server's 1.2.0, no update should be reported.
            SettingsManager.Instance.SetValue("Update", "LastUpdateVersion", "1.2.0");
            Assert.False(await service.CheckForUpdatesAsync());
        }

        [Fact]
        public async Task MissingListOfOneVersionStopsUpdate()
        {
            string list = _server.Files["/deploy/1.1.0/update.json"];
            // The server belongs to the fixture and is shared across the class, so the list is
            // restored in finally even when the assertion fails.
            _server.Files.Remove("/deploy/1.1.0/update.json");
            try
            {
                Assert.Empty(await new UpdateService().GetUpdateListAsync());
            }
            finally
            {
                _server.Files["/deploy/1.1.0/update.json"] = list;
            }
        }

        [Fact]
        public async Task NameLeavingTempFolderFailsDownload()
        {
            // A name that climbs out of the download folder must make the whole download report
            // failure.
            var items = new List<UpdateItem> { new UpdateItem { n = "../x", p = $"{_server.BaseUrl}/files/b.txt" } };
            Assert.False(await new UpdateService().DownloadUpdatesAsync(items));
        }
    }
}
