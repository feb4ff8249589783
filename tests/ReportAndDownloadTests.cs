/*
 * Runs ReportAndCheckStart against a server holding one ipsw, with a dmg_size.json naming big.dmg
 * at 3000 bytes, and checks where the files end up and what is reported. Each test changes what
 * already lies in iosdltmp or the dmg folder before the round.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace IPSW.Tests
{
    /// <summary>
    /// The server holds one ipsw whose biggest image, big.dmg, is 3000 bytes.
    /// </summary>
    public class ReportAndDownloadTests : DownloaderTest
    {
        public ReportAndDownloadTests()
        {
            MakeIpsw(Path.Combine(Root, Ipsw), 3000);
            ServeFile("dmg_size.json", "{\"" + Ipsw + "\": {\"dmg\": \"big.dmg\", \"size\": 3000}}");
        }

        private void AssertKeptWithTheBiggestImageExtracted()
        {
            // Kept means three things: big.dmg is extracted at full size into the dmg folder, its
            // entry in the kept ipsw is cut to 1 byte, and small.dmg keeps its 1000 bytes.
            Assert.Equal(3000, new FileInfo(Path.Combine(Dmg, "big.dmg")).Length);
            Assert.Equal(1, EntrySize(Path.Combine(Dmg, Ipsw), "big.dmg"));
            Assert.Equal(1000, EntrySize(Path.Combine(Dmg, Ipsw), "small.dmg"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ServedIpswEndsInTheDmgFolderAndIsReported(bool relativeDmgFolder)
        {
            string workingFolder = Environment.CurrentDirectory;
            if (relativeDmgFolder)
            {
                // The wrapper's own default form: a dmg folder relative to the working folder.
                Environment.CurrentDirectory = Home;
                Wrapper.dmgFolder = "dmg";
            }
            try
            {
                Assert.Equal(0, Wrapper.ReportAndCheckStart());
            }
            finally
            {
                // Restored in finally, so a failed assertion does not leave later tests working in
                // Home.
                Environment.CurrentDirectory = workingFolder;
            }

            AssertKeptWithTheBiggestImageExtracted();
            // The partial copy in iosdltmp is gone once the ipsw is kept.
            Assert.False(File.Exists(Path.Combine(Home, "iosdltmp", Ipsw)));
            Assert.Contains(Requests("POST /api/had_firmwares/ 200"), r => r.Contains("\"had_firmware_ids\":[\"" + Ipsw + "\"]"));
            // The last progress report is 100 with finished set.
            Assert.Contains(Requests("POST /api/update_progress/ 200"), r => r.EndsWith("\"progress\":100,\"finished\":1}"));
        }

        [Theory]
        [InlineData(false, "206")]
        [InlineData(true, "416")]
        public void PartialDownloadIsCompletedAndACompleteOneIsOnlyExtracted(bool complete, string status)
        {
            byte[] ipsw = File.ReadAllBytes(Path.Combine(Root, Ipsw));
            Directory.CreateDirectory(Path.Combine(Home, "iosdltmp"));
            // A complete file makes the ranged GET start at its end, so the server answers 416 and
            // the file is only extracted. Half a file makes the GET resume from the midpoint,
            // which gets 206.
            File.WriteAllBytes(Path.Combine(Home, "iosdltmp", Ipsw), complete ? ipsw : ipsw.Take(ipsw.Length / 2).ToArray());

            Assert.Equal(0, Wrapper.ReportAndCheckStart());

            // A single GET shows the download resumed instead of starting over.
            Assert.Equal(status, Requests("GET /" + Ipsw).Single().Split(' ')[2]);
            AssertKeptWithTheBiggestImageExtracted();
        }

        [Fact]
        public void ImageAlreadyInTheDmgFolderWithItsSizeIsNotDownloaded()
        {
            // A file with the name and size given in dmg_size.json counts as held.
            File.WriteAllBytes(Path.Combine(Dmg, "big.dmg"), new byte[3000]);

            Assert.Equal(0, Wrapper.ReportAndCheckStart());

            Assert.Empty(Requests("POST /api/get_ipsw/"));
            Assert.Empty(Requests("GET /" + Ipsw));
        }

        [Fact]
        public void FailedDownloadEndsTheRoundAndTheNextRoundAsksAgain()
        {
            // A folder where the download goes makes it fail.
            string inTheWay = Directory.CreateDirectory(Path.Combine(Home, "iosdltmp", Ipsw)).FullName;
            int result = 0;
            Thread work = new Thread(() => result = Wrapper.ReportAndCheckStart());
            work.Start();
            // The round runs on its own thread so that a hang fails the test after 10 seconds
            // instead of blocking the run. Stop ends the round either way before cleanup.
            bool ended = work.Join(10000);
            Wrapper.Stop = true;
            work.Join();
            // Counted before the second round: one request means the failed round asked once and
            // then gave up with -1.
            int requests = Requests("POST /api/get_ipsw/").Length;
            Wrapper.Stop = false;
            Directory.Delete(inTheWay);

            // With the folder gone, the next round asks again and completes.
            Assert.Equal(0, Wrapper.ReportAndCheckStart());

            Assert.True(ended);
            Assert.Equal(-1, result);
            Assert.Equal(1, requests);
            AssertKeptWithTheBiggestImageExtracted();
        }
    }
}
