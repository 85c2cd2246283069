/*
 * Runs the separately built Updater program as a child process on a throwaway folder tree and
 * checks what it copies. Each test gets a unique root holding a download/temp folder with two
 * files, an empty app/target folder, and an update.json that lists both files plus one name
 * pointing out of temp. Dispose removes the whole root. The tests pass temp, target and a third
 * argument, then inspect target, temp and the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AllCalc.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A GUID per instance keeps parallel or leftover runs from sharing files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "UpdaterTests_" + Guid.NewGuid().ToString("N"));
        private readonly string _temp;
        private readonly string _target;

        public UpdaterTests()
        {
            _temp = Path.Combine(_root, "download", "temp");
            _target = Path.Combine(_root, "app", "target");
            Directory.CreateDirectory(Path.Combine(_temp, "templates"));
            Directory.CreateDirectory(_target);
            File.WriteAllText(Path.Combine(_temp, "templates", "a.html"), "page");
            File.WriteAllText(Path.Combine(_temp, "plain.txt"), "plain");
            // This file lands in download, beside temp, so the ../escape.txt entry names a real
            // file outside temp.
            File.WriteAllText(Path.Combine(_temp, "..", "escape.txt"), "escape");
            File.WriteAllText(Path.Combine(_temp, "update.json"),
                "[{\"n\":\"templates/a.html\",\"p\":\"u1\"},{\"n\":\"plain.txt\",\"p\":\"u2\"},{\"n\":\"../escape.txt\",\"p\":\"u3\"}]");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Runs the built Updater.exe as AllCalc starts it, under Mono with MONO_IOMAP=all.
        /// </summary>
        private static int RunUpdater(params string[] args)
        {
            var startInfo = new ProcessStartInfo("mono")
            {
                Arguments = $"\"{typeof(Updater.UpdateItem).Assembly.Location}\" " + string.Join(" ", Array.ConvertAll(args, a => $"\"{a}\"")),
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(startInfo))
            {
                // Output is drained before waiting so a full pipe cannot block the child process;
                // a run longer than 30 seconds fails the test.
                process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void CopiesListedFilesIntoTargetOnly()
        {
            Assert.Equal(0, RunUpdater(_temp, _target, "999999"));

            Assert.Equal("page", File.ReadAllText(Path.Combine(_target, "templates", "a.html")));
            Assert.Equal("plain", File.ReadAllText(Path.Combine(_target, "plain.txt")));
            // _target/.. is the app folder, and the escaping entry must not be copied there.
            Assert.False(File.Exists(Path.Combine(_target, "..", "escape.txt")));
            // A fully successful run removes the temp folder.
            Assert.False(Directory.Exists(_temp));
        }

        [Fact]
        public void FailedCopyKeepsTempFolderAndExitCode()
        {
            // A folder in the file's place makes the copy fail, as a locked file would; Mono copies
            // into one level of folder, so two are made.
            Directory.CreateDirectory(Path.Combine(_target, "plain.txt", "plain.txt"));

            Assert.Equal(1, RunUpdater(_temp, _target, "999999"));

            Assert.Equal("page", File.ReadAllText(Path.Combine(_target, "templates", "a.html")));
            // The file whose copy failed stays in temp, while a.html, listed before it, was still
            // copied.
            Assert.True(File.Exists(Path.Combine(_temp, "plain.txt")));
        }

        [Fact]
        public void TooFewArgumentsChangeNothing()
        {
            // The exit code is not checked here; the test only confirms that neither folder was
            // touched.
            RunUpdater(_temp, _target);

            Assert.Empty(Directory.GetFileSystemEntries(_target));
            Assert.True(File.Exists(Path.Combine(_temp, "update.json")));
        }
    }
}
