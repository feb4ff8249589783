/*
 * Tests DeletionWrapper against a temporary folder of its own. It checks grouping the folder's
 * ipsw files by the version in their names, and picking the latest firmware names from a release
 * list read from a file or, through the firmware server, from a URL. It also checks picking the
 * highest version from a list of names. The folder is created with each test instance and deleted
 * with its contents in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using FirmwareServer;
using IPSWCleaner;
using Newtonsoft.Json;
using Xunit;

namespace IPSW.Tests
{
    public class DeletionWrapperTests : IDisposable
    {
        /// <summary>
        /// A field initializer, so the new instance xUnit makes for each test gives each test its
        /// own folder.
        /// </summary>
        private readonly string g_folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(g_folder, true);
        }

        private static string Info(object info)
        {
            // IOSFileInfo holds the info as a JSON string inside the outer JSON, so the object is
            // serialized twice.
            return JsonConvert.SerializeObject(new { IOSFileInfo = JsonConvert.SerializeObject(info) });
        }

        /// <summary>
        /// A release list of three results: last_ipsw with no config, after a config with
        /// useLastIpsw true, and before one; A is listed twice.
        /// </summary>
        private string ReleaseList(int ok)
        {
            string path = Path.Combine(g_folder, "ipsw_list.json");
            // ok is written as given: with 1 the results count, and with 0 GetLatestIpsw gives
            // nothing.
            File.WriteAllText(path, "{\"ok\": " + ok + ", \"results\": [" + string.Join(",",
                Info(new { ipsw = new { a = "A_1.0_X.ipsw", b = "" }, last_ipsw = new { l = "L1_0.9_X.ipsw" } }),
                Info(new { config = new { useLastIpsw = "true" }, last_ipsw = new { l = "L2_0.8_X.ipsw" }, ipsw = new { a = "A_1.0_X.ipsw" } }),
                Info(new { last_ipsw = new { l = "L3_0.7_X.ipsw" }, config = new { useLastIpsw = "true" } })) + "]}");
            return path;
        }

        [Fact]
        public void VersionListGroupsTheFoldersIpswByVersionNewestFirst()
        {
            foreach (string name in new[] { "A_14.0_X.ipsw", "B_14.0_Y.ipsw", "C_9.3_Z.ipsw", "D_14.0.1_W.ipsw", "E_15.0_V.dmg" })
            {
                File.WriteAllText(Path.Combine(g_folder, name), "");
            }
            var versions = new DeletionWrapper(g_folder).GetVersionList();

            // The version is the part between the underscores: D gives 14.0.1, A and B give 14.0,
            // and C gives 9.3. The .dmg file is not counted, and keys come newest first.
            Assert.Equal(new[] { "14.0.1", "14.0", "9.3" }, versions.Keys.Select(v => v.ToString()));
            Assert.Equal(new[] { "A_14.0_X.ipsw", "B_14.0_Y.ipsw" }, versions[new Version(14, 0)].Select(Path.GetFileName).OrderBy(n => n));

            File.WriteAllText(Path.Combine(g_folder, "Restore.ipsw"), "");
            // One ipsw name with no version in it makes the whole result null rather than being
            // skipped.
            Assert.Null(new DeletionWrapper(g_folder).GetVersionList());
        }

        [Fact]
        public void LatestIpswTakesLastIpswOnlyAfterAConfigThatAsksForIt()
        {
            // Of L1, L2 and L3, only L2 follows a useLastIpsw config within its result. A, listed
            // twice, comes back once.
            Assert.Equal(new[] { "A_1.0_X.ipsw", "L2_0.8_X.ipsw" }, new DeletionWrapper(g_folder, ReleaseList(1)).GetLatestIpsw().Cast<string>());
            Assert.Empty(new DeletionWrapper(g_folder, ReleaseList(0)).GetLatestIpsw());
        }

        [Fact]
        public void LatestIpswIsReadFromTheServersReleaseList()
        {
            ReleaseList(1);
            int port = DownloaderTest.FreePort();
            Server server = new Server(g_folder, port);
            server.Start();
            try
            {
                // ReleaseList wrote the file into the server's root, so this URL serves the same
                // list.
                string url = string.Format("http://127.0.0.1:{0}/ipsw_list.json", port);
                Assert.Equal(new[] { "A_1.0_X.ipsw", "L2_0.8_X.ipsw" }, new DeletionWrapper(g_folder, url).GetLatestIpsw().Cast<string>());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void LatestVersionIsTheHighestOfTheListAndEmptyForNone()
        {
            DeletionWrapper wrapper = new DeletionWrapper(g_folder);
            Assert.Equal("14.0.1", wrapper.GetLatestVersion(new[] { "A_9.3_X.ipsw", "B_14.0.1_Y.ipsw", "C_14.0_Z.ipsw" }));
            // An empty list gives an empty string, not null.
            Assert.Equal(string.Empty, wrapper.GetLatestVersion(new string[0]));
        }
    }
}
