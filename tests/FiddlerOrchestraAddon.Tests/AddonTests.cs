/*
 * Runs the Fiddler add-in end to end and checks two of its helpers. The first test loads the
 * add-in into a real viewer window and starts its listener on a free loopback port. A client that
 * uses the key shown in the view sends a request and a response for one session, and the test
 * checks that the viewer shows one finished session with the body and the client's device name.
 * The other tests check that a persisted device-id counter continues under a new generator, and
 * how release values map to framework versions.
 */
using Fiddler;
using FiddlerOrchestra.Connection;
using FiddlerOrchestra.Connection.Encryption;
using FiddlerOrchestra.Connection.Handshake.PerformerBuilders;
using FiddlerOrchestra.Connection.Transport;
using FiddlerOrchestra.Protocol;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using OS = FiddlerOrchestra.Connection.Handshake.OperatingSystem;

namespace FiddlerOrchestra.Addon.Tests
{
    public class AddonTests
    {
        /// <summary>
        /// Returns a fresh, unused folder path under the temp directory; the folder itself is not
        /// created here.
        /// </summary>
        private static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "orchestra-tests-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Polls the condition while pumping the Windows Forms message queue, so work queued to the
        /// UI thread can run. After 20 seconds it simply returns and leaves the next assertion to
        /// fail.
        /// </summary>
        private static void PumpUntil(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Searches all nested controls by name; Single throws when the name matches no control or
        /// more than one.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        [Fact]
        public void ClientRequestThenResponse_BecomeOneFinishedSessionWithTheDeviceName()
        {
            // The view keeps its key in the user's application data folder; point that elsewhere.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
            var viewer = new frmViewer();
            FiddlerApplication.UI = viewer;
            new FiddlerOrchestraAddon().OnLoad();
            var tab = viewer.tabsViews.TabPages[viewer.tabsViews.TabPages.Count - 1];
            var view = (FiddlerOrchestraConfigurationView)tab.Controls[0];
            viewer.Show();
            viewer.tabsViews.SelectedTab = tab;
            Application.DoEvents();

            // Binding to port 0 lets the system pick a free port, which is read back and released
            // so the add-in's listener can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Find<NumericUpDown>(view, "numPort").Value = port;
            Find<Button>(view, "BtnToogleListening").PerformClick();
            Assert.Equal("Waiting for connections", ((StatusStrip)Find<Control>(view, "StatusStrip")).Items[0].Text);

            // The client engine is built from the Base64 key that the view displays, so both sides
            // share a key and the encryption handshake can pass.
            var engine = EncryptionEngineFactory.Instance.CreateClientAesGcmEngine(Convert.FromBase64String(Find<TextBox>(view, "TbPrivateKey").Text));
            // The device name given here is the text the viewer is expected to show in its Device
            // name column.
            var performer = HandshakePerformerBuilder.Instance.BuildClientHandshakePerformer(new FiddlerOrchestra.Connection.Handshake.SystemInformation(OS.Linux, "test-device"))
                .WithAesGcmEncryptionHandshake(engine).WithProtocolVersionHandshake().Build();
            var connecting = ConnectionFactory.Instance.ConnectAsync("127.0.0.1", port, engine, performer);
            PumpUntil(() => connecting.IsCompleted);
            var client = connecting.Result;
            Assert.Equal(ConnectionStatus.Connected, client.Status);

            var request = Encoding.ASCII.GetBytes("GET http://example.test/a HTTP/1.1\r\nHost: example.test\r\n\r\n");
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\n");
            // Both messages carry session number 7, which is how the request and the later
            // response with body hi become the single session checked below.
            Assert.True(client.SendAsync(FiddlerOrchestraProtocol.Instance.PackRequest(7, request, new byte[0])).Result);
            Assert.True(client.SendAsync(FiddlerOrchestraProtocol.Instance.PackResponse(7, response, Encoding.ASCII.GetBytes("hi"))).Result);
            PumpUntil(() => viewer.GetAllSessions().Any(session => session.state == SessionStates.Done));
            Application.DoEvents();

            var received = viewer.GetAllSessions().Single();
            Assert.Equal(SessionStates.Done, received.state);
            Assert.Equal("hi", Encoding.ASCII.GetString(received.ResponseBody));
            var deviceColumn = viewer.lvSessions.Columns.Cast<ColumnHeader>().Single(column => column.Text == "Device name");
            Assert.Equal("test-device", received.ViewItem.SubItems[deviceColumn.Index].Text);

            // Teardown: the client closes, the listener is toggled off, and the test waits until
            // the button reads Start again before disposing the viewer.
            client.CloseAsync().Wait();
            Find<Button>(view, "BtnToogleListening").PerformClick();
            PumpUntil(() => Find<Button>(view, "BtnToogleListening").Text == "Start");
            viewer.Dispose();
        }

        [Fact]
        public void PersistingGenerator_NewGeneratorOnTheSameStoreContinuesTheCounter()
        {
            var folder = NewFolder();
            var first = new PersistingAesGcmDeviceIdGenerator(new EncryptionSecretsPersister(folder));
            // Bytes 4 to 7 of each id are read as an unsigned counter. The first generator hands
            // out 0 and then 1, and a new generator over the same folder must continue at 2.
            var counters = new[] { first.GenerateId(), first.GenerateId() }.Select(id => BitConverter.ToUInt32(id, 4)).ToArray();

            var afterRestart = new PersistingAesGcmDeviceIdGenerator(new EncryptionSecretsPersister(folder)).GenerateId();

            Assert.Equal(new uint[] { 0, 1 }, counters);
            Assert.Equal(2u, BitConverter.ToUInt32(afterRestart, 4));
        }

        [Fact]
        public void FromRelease_MapsTheDocumentedMinimumReleaseNumbers()
        {
            // Each boundary is checked from both sides. 379892 is one below the lowest value for
            // Framework452To460, while 393295 and 528039 sit above a band's lowest value but below
            // the next band's, so they must stay in the lower version.
            Assert.Equal(FrameworkVersion.OlderThan452, Framework4VersionResolver.FromRelease(379892));
            Assert.Equal(FrameworkVersion.Framework452To460, Framework4VersionResolver.FromRelease(379893));
            Assert.Equal(FrameworkVersion.Framework452To460, Framework4VersionResolver.FromRelease(393295));
            Assert.Equal(FrameworkVersion.Framework461, Framework4VersionResolver.FromRelease(394254));
            Assert.Equal(FrameworkVersion.Framework462, Framework4VersionResolver.FromRelease(394802));
            Assert.Equal(FrameworkVersion.Framework47, Framework4VersionResolver.FromRelease(460798));
            Assert.Equal(FrameworkVersion.Framework471, Framework4VersionResolver.FromRelease(461308));
            Assert.Equal(FrameworkVersion.Framework472, Framework4VersionResolver.FromRelease(461808));
            Assert.Equal(FrameworkVersion.Framework472, Framework4VersionResolver.FromRelease(528039));
            Assert.Equal(FrameworkVersion.Framework48, Framework4VersionResolver.FromRelease(533320));
        }
    }
}
