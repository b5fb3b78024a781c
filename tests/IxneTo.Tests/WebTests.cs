using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxneTo.Tests
{
    /// <summary>
    /// The web jobs against the web stand-in.
    /// </summary>
    public class WebTests
    {
        /// <summary>
        /// Maps 0181A001 to serial 100001 and 0181A002 to 100002. Any other ID has no entry.
        /// </summary>
        const string Serials = "serial 0181A001 100001\nserial 0181A002 100002\n";

        [Theory]
        [InlineData("1.0.0.1", true)]
        [InlineData("1.0.0.0", false)]
        [InlineData("0.9", false)]
        public void UpdateCheckAtStartOffersOnlyANewerVersion(string published, bool offered)
        {
            using (new WebServer("software IxneTo " + published + " http://127.0.0.1/IxneTo.zip Note de version " + published + "\n"))
            {
                string shown = null;
                // A Forms timer runs on the UI thread's message loop, so it still ticks while the
                // Version dialog is shown during the master's start. It records the dialog's texts
                // and then clicks its only button to close it.
                System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
                closer.Tick += (sender, e) =>
                {
                    Form dialog = Application.OpenForms.OfType<Version>().FirstOrDefault();
                    if (dialog != null)
                    {
                        // Non-button texts are joined in control order: the note, the URL, then
                        // the heading.
                        shown = string.Join("|", dialog.Controls.Cast<Control>().Where(c => !(c is Button)).Select(c => c.Text));
                        dialog.Controls.OfType<Button>().Single().PerformClick();
                    }
                };
                closer.Start();
                using (IxneTo_master master = new IxneTo_master())
                {
                    master.Show();
                    Application.DoEvents();
                    Assert.Equal("IxneTo  - v.1.0   build: 0.0", master.Text);
                }
                closer.Dispose();

                Assert.Equal(offered ? "Note de version 1.0.0.1|http://127.0.0.1/IxneTo.zip|Une nouvelle version de IxneTo est disponible:" : null, shown);
                // No Version dialog is left open after the master is disposed.
                Assert.Empty(Application.OpenForms.OfType<Version>());
            }
        }

        [Fact]
        public void UpdateCheckOffersNothingWhenTheServerDoesNotAnswer()
        {
            // Nothing listens on loopback port 1 here, so the check cannot connect and must report
            // no update.
            Properties.Settings.Default.serverAddress = "http://127.0.0.1:1/";
            try
            {
                Assert.False(Version.checkversion());
            }
            finally
            {
                Properties.Settings.Default.serverAddress = "https://" + WebUtil.serverName + "/";
            }
        }

        [Fact]
        public void DiscoveryLooksUpTheSerialAndListsUnknownDevicesToo()
        {
            using (new WebServer(Serials))
            using (IxneTo_master master = new IxneTo_master())
            {
                master.allowDiscover = true;
                // 0181A001 is in Serials, so its lookup returns 100001.
                EnOcean_app.rcvProcess(Wire.Answer(0x0181A001, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_ID_ANSWER, new byte[] { 0xD2, 0x01, 0x02 }));
                // 0181A009 has no serial line, so the lookup is refused. The device is still
                // listed, with serial 0.
                EnOcean_app.rcvProcess(Wire.Answer(0x0181A009, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_ID_ANSWER, new byte[] { 0xD2, 0x01, 0x02 }));
                // A third lookup right after: every answer, the refusal too, gave its connection back.
                EnOcean_app.rcvProcess(Wire.Answer(0x0181A002, EnOceanFunctionNumber.ENOCEAN_FUNCTION_NUMBER_QUERY_ID_ANSWER, new byte[] { 0xD2, 0x01, 0x04 }));

                // The list is ordered by ID, so 0181A009 comes last although it was heard second.
                Assert.Equal(new uint[] { 100001, 100002, 0 }, master.IxneToItems.Select(x => x.serialNumber));
                // -64dBm comes from Answer's default rssi byte 0x40 (64). A device without a
                // serial shows no "n°" part.
                Assert.Equal(new[] { "0181A001    n° 100001  -64dBm", "0181A002    n° 100002  -64dBm", "0181A009    -64dBm" }, master.listBoxIxneToItems.Items.Cast<string>());
                // Clears the saved file so later masters start with no devices.
                master.IxneToItems.Clear();
                master.SaveIxneToToFile();
            }
        }

        [Fact]
        public void PostIsEchoedWithATokenAndRefusedWithout()
        {
            using (new WebServer(Serials))
            {
                byte[] body = Encoding.ASCII.GetBytes("{\"id\": \"0181A001\"}");
                Assert.Equal("0181A001", (string)((JObject)WebUtil.postWeb("api/devices.php", body, "jeton"))["id"]);
                Assert.True(((JObject)WebUtil.postWeb("api/devices.php", body, "")).ContainsKey("error"));
            }
        }

        [Fact]
        public void EveryRequestTurnsAnOldRuntimesSsl3AndTls10IntoTls12()
        {
            using (new WebServer(Serials))
            {
                foreach (Action request in new Action[] { () => WebUtil.check_connection(), () => WebUtil.getWeb("ping.php"),
                    () => WebUtil.getWebJson("api/GetSerialFromID.php?EnOceanID=0181A001"), () => WebUtil.postWeb("api/devices.php", new byte[0], "jeton") })
                {
                    // Each request starts from SSL3 plus TLS 1.0. The check after it shows that
                    // every one of the four calls leaves exactly TLS 1.2.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls;
                    request();
                    Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
                }
                for (int i = 0; i < 100 && WebUtil.connectionInProgress; i++)
                    Thread.Sleep(50);
            }
        }

        [Fact]
        public void CheckConnectionReportsWhetherTheServerAnswers()
        {
            using (new WebServer(Serials))
            {
                // check_connection returns true at once. serverConnected and serverResponse are
                // read only after connectionInProgress clears or 5 s pass.
                Assert.True(WebUtil.check_connection());
                for (int i = 0; i < 100 && WebUtil.connectionInProgress; i++)
                    Thread.Sleep(50);
                Assert.True(WebUtil.serverConnected);
                Assert.Equal("OK", WebUtil.serverResponse);
            }
        }
    }
}
