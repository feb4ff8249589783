/*
 * Drives Form_SetIP through reflection, setting its private masked box and calling its key handler
 * directly. It tests saving an address on Enter, rejecting an invalid one, and how a dot moves the
 * caret.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using FD_IPSW_Downloader;
using Xunit;

namespace IPSW.Tests
{
    public class SetIPTests : DownloaderTest
    {
        private static T Field<T>(Form_SetIP form, string name)
        {
            // A wrong field name gives null from GetField, and the test then fails with a
            // NullReferenceException.
            return (T)typeof(Form_SetIP).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Press(Form_SetIP form, char key)
        {
            typeof(Form_SetIP).GetMethod("maskedTextBox1_KeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, new KeyPressEventArgs(key) });
        }

        [Fact]
        public void EnterSavesAValidIpWithItsPortAndAppliesIt()
        {
            string domainFile = Path.Combine(Home, "domain.txt");
            // The saved line has a different IP. The expected result keeps its port with the new
            // IP.
            File.WriteAllText(domainFile, "127.0.0.2:" + Port + "\r\n");
            // This Form1 is never shown, so its Load does not run; only its immediatePerform is
            // reached.
            using (Form_SetIP form = new Form_SetIP(Home, new Form1()))
            {
                form.Show();
                // The mask pads short octets with spaces, and the saved address has them removed.
                Field<MaskedTextBox>(form, "maskedTextBox1").Text = "127.0  .0  .1";
                Press(form, '\r');
            }

            Assert.Equal("127.0.0.1:" + Port, File.ReadAllText(domainFile).Trim());
            // WaitFor polls for up to 20 seconds (400 × 50 ms) because the cycle runs on the
            // thread pool.
            Assert.NotNull(WaitFor("POST /api/checkin/ 200"));
            // The cycle that immediatePerform started ends with packageDMG.
            Assert.NotNull(WaitFor("GET /latest_version.json"));
        }

        [Fact]
        public void InvalidIpWritesNothingAndSaysSo()
        {
            using (Form_SetIP form = new Form_SetIP(Home, null))
            {
                form.Show();
                Field<MaskedTextBox>(form, "maskedTextBox1").Text = "999.0  .0  .1";
                Press(form, '\r');

                Assert.False(File.Exists(Path.Combine(Home, "domain.txt")));
                Assert.True(Field<Label>(form, "label2").Visible);
                Assert.Equal("IP Invalid!", Field<Label>(form, "label2").Text);
            }
        }

        [Theory]
        [InlineData(5, 8)]
        [InlineData(4, 4)]
        [InlineData(13, 13)]
        public void DotJumpsToTheNextOctetExceptAtItsStartOrInTheLast(int caret, int moved)
        {
            using (Form_SetIP form = new Form_SetIP(Home, null))
            {
                form.Show();
                MaskedTextBox box = Field<MaskedTextBox>(form, "maskedTextBox1");
                box.SelectionStart = caret;
                Press(form, '.');
                Assert.Equal(moved, box.SelectionStart);
            }
        }
    }
}
