/*
 * Tests, against the firmware server, which ids the wrapper reports as targets, how packageDMG
 * copies the latest version's files, and the heartbeat with and without a server.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace IPSW.Tests
{
    public class ServerListTests : DownloaderTest
    {
        [Theory]
        [InlineData(false, "false", "[\"A_1.0_X.ipsw\"]")]
        [InlineData(false, "true", "[\"A_1.0_X.ipsw\",\"B_0.9_Y.ipsw\"]")]
        [InlineData(true, "true", "[\"C_2.0_Z.ipsw\"]")]
        public void TargetsComeFromTheReleaseListOrInDevelopModeFromTheServer(bool developMode, string useLast, string targets)
        {
            // The iPod entry is left out of every expected target list below.
            string info = JsonConvert.SerializeObject(new
            {
                ipsw = new Dictionary<string, string> { { "A", "A_1.0_X.ipsw" }, { "iPod1,1", "iPod1,1_1.0_X.ipsw" } },
                config = new { useLastIpsw = useLast },
                last_ipsw = new { B = "B_0.9_Y.ipsw" },
            });
            ServeFile("ipsw_list.json", JsonConvert.SerializeObject(new { ok = 1, results = new[] { new { IOSFileInfo = info } } }));
            ServeFile("C_2.0_Z.ipsw", "");
            // An entry without an image counts as held, so nothing is downloaded.
            ServeFile("dmg_size.json", "{\"A_1.0_X.ipsw\": {}, \"B_0.9_Y.ipsw\": {}, \"C_2.0_Z.ipsw\": {}}");
            Wrapper.DevelopMode = developMode;

            Wrapper.ReportAndCheckStart();
            Wrapper.ReportAndCheckStart(false);

            // Without develop mode, useLastIpsw false gives only A and true adds B from last_ipsw.
            // In develop mode the target is the ipsw the server holds, C.
            Assert.EndsWith("\"target_firmware_ids\":" + targets + "}", Requests("POST /api/had_firmwares/").Last());
        }

        [Fact]
        public void PackageCopiesTheLatestVersionsIpswAndImage()
        {
            // A kept ipsw: its extracted image is the 1-byte entry.
            MakeIpsw(Path.Combine(Dmg, Ipsw), 1);
            File.WriteAllBytes(Path.Combine(Dmg, "big.dmg"), new byte[3000]);
            ServeFile("latest_version.json", "[\"iPhone9,1_13.7_17H35_Restore.ipsw\", \"" + Ipsw + "\"]");

            Wrapper.packageDMG();

            // latest_version.json names 13.7 and 14.0, so 14.0 wins and its ipsw and image are
            // copied into a 14.0 folder.
            Assert.Equal("14.0", Wrapper.LatestVersion);
            Assert.Equal(1, EntrySize(Path.Combine(Dmg, "14.0", Ipsw), "big.dmg"));
            Assert.Equal(3000, new FileInfo(Path.Combine(Dmg, "14.0", "big.dmg")).Length);
        }

        [Fact]
        public void HeartbeatChecksInAndFailsWithoutAServer()
        {
            Assert.Equal(0, Wrapper.HeartbeatEvent());
            Assert.Contains("\"id\":\"" + Wrapper.MacAddress + "\"", Requests("POST /api/checkin/ 200").Single());

            // Without a Domain, the check-in fails and gives -1.
            Wrapper.Domain = null;
            Assert.Equal(-1, Wrapper.HeartbeatEvent());
        }
    }
}
