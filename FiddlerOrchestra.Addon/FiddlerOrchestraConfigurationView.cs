/*
 * Runs the add-on's settings panel, which listens for remote clients, shows their connections and
 * feeds the traffic they send into Fiddler's session list. The constructor loads or creates the
 * persisted key and builds one encryption engine and one handshake performer. Each Start hands
 * both to a new acceptor. An accept loop on the thread pool adds a list row per connection and
 * starts a receive loop for each connected one. The receive loop turns Session, Request and
 * Response messages into Fiddler sessions on the UI thread. It also records which device each
 * session came from, under a lock, for the "Device name" column.
 */
using Fiddler;
using FiddlerOrchestra.Connection;
using FiddlerOrchestra.Connection.Encryption;
using FiddlerOrchestra.Connection.Handshake;
using FiddlerOrchestra.Connection.Handshake.Performers;
using FiddlerOrchestra.Connection.Handshake.PerformerBuilders;
using FiddlerOrchestra.Connection.Transport;
using FiddlerOrchestra.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Session = Fiddler.Session;

namespace FiddlerOrchestra.Addon
{
    public class FiddlerOrchestraConfigurationView : UserControl
    {
        /// <summary>
        /// One title serves three roles: the connections list's first column header, the key of the
        /// session-list column definition, and the name of the bound column added on first start.
        /// </summary>
        private const string DeviceNameColumnHeader = "Device name";

        private const string UserGuideBlogLink = "https://docs.example/blogs/orchestra-user-guide";

        private const string NetCoreClientLink = "https://downloads.example/r/?FiddlerOrchestra/Clients/FiddlerOrchestra.Client.NetCore.WindowsMacLinux.zip";

        private const string AndroidClientLink = "https://downloads.example/r/?FiddlerOrchestra/Clients/FiddlerOrchestra.Client.Android.apk";

        /// <summary>
        /// The assembly version, shown in the version box and sent in the client download query
        /// string.
        /// </summary>
        private static readonly string OrchestraVersion = typeof(FiddlerOrchestraConfigurationView).Assembly.GetName().Version.ToString();

        /// <summary>
        /// Appended unchanged to both client download links, so each download request carries the
        /// Fiddler and add-on versions.
        /// </summary>
        private static readonly string ClientsQueryString = $"?FiddlerVersion={Fiddler.Utilities.ThisAssemblyVersion}&OrchestraVersion={OrchestraVersion}";

        /// <summary>
        /// Green marks the Started state and Connected rows, red marks Stopped and ended
        /// connections, and yellow marks the transitional Starting and Stopping states.
        /// </summary>
        private readonly Color SoftGreenColor = Color.FromArgb(215, 255, 215);

        private readonly Color SoftRedColor = Color.FromArgb(255, 215, 215);

        private readonly Color WorkingColor = Color.FromArgb(255, 255, 215);

        /// <summary>
        /// Backing field for CurrentStatus; assign through the property so the controls are
        /// refreshed with every change.
        /// </summary>
        private Status status;

        /// <summary>
        /// A new acceptor replaces this on every Start; Stop and the accept loop both use the
        /// instance current at the time.
        /// </summary>
        private IConnectionAcceptor acceptor;

        /// <summary>
        /// One engine instance is shared by every acceptor created here, so Regenerate changes the
        /// key that later connections use.
        /// </summary>
        private IEncryptionEngine encryptionEngine;

        private IHandshakePerformer handshakePerformer;

        /// <summary>
        /// Maps each accepted connection to its row. It is read and written only inside Invoke or
        /// BeginInvoke callbacks, so it stays on the UI thread.
        /// </summary>
        private Dictionary<IConnection, ListViewItem> connectionToListViewItemMap;

        /// <summary>
        /// Maps a local Fiddler session id to the device that sent it. Receive loops write to it,
        /// the session list reads it, and the counter-reset handler clears it, all under the locker
        /// below.
        /// </summary>
        private Dictionary<int, string> localSessionIdToRemoteMachineName;

        private object localSessionIdToRemoteMachineNameLocker;

        private IKeyGenerator keyGenerator;

        /// <summary>
        /// Ensures the bound "Device name" column is added to the session list only on the first
        /// transition to Started.
        /// </summary>
        private bool isDeviceNameColumnAdded;

        private IContainer components;

        private Button BtnToogleListening;

        private StatusStrip StatusStrip;

        private ToolStripStatusLabel StatusLabel;

        private Label LblPort;

        private NumericUpDown numPort;

        private Label LblPrivateKey;

        private TextBox TbPrivateKey;

        private ListView ConnectionsListView;

        private ColumnHeader DeviceNameHeader;

        private ColumnHeader ConnectionStatusHeader;

        private Button BtnRegenerate;

        private Label Divider;

        private ColumnHeader ConnectedAtHeader;

        private ColumnHeader DisconnectedAtHeader;

        private LinkLabel OrchestraBlogLink;

        private LinkLabel DownloadNetCoreClientLink;

        private GroupBox ControllerGroupBox;

        private LinkLabel UserGuideLink;

        private TextBox VersionTextBox;

        private LinkLabel DownloadAndroidClientLink;

        private ColumnHeader PlatformHeader;

        private GroupBox DocumentationGroupBox;

        /// <summary>
        /// Order matters: the controls must exist before CurrentStatus refreshes them, and the
        /// engine must hold its key before UpdatePrivateKeyInUi reads it back.
        /// </summary>
        public FiddlerOrchestraConfigurationView()
        {
            InitializeComponent();
            Dock = DockStyle.Fill;
            // Replaces the red strip and "Not listening" text set during layout with the normal
            // Stopped appearance.
            CurrentStatus = Status.Stopped;
            connectionToListViewItemMap = new Dictionary<IConnection, ListViewItem>();
            
            localSessionIdToRemoteMachineName = new Dictionary<int, string>();
            localSessionIdToRemoteMachineNameLocker = new object();
            // Fiddler restarts session numbering after a reset, so the old id-to-device entries
            // are dropped. Otherwise new sessions could show a stale device name, and a reused id
            // would collide on Add.
            Session.BeforeSessionCounterReset += (sender, args) =>
            {
                lock (localSessionIdToRemoteMachineNameLocker)
                {
                    localSessionIdToRemoteMachineName.Clear();
                }
            };

            // Captured by the column getter below, so the analytics event fires only the first
            // time the getter runs.
            var isDeviceNameColumnAddedReported = false;

            FiddlerApplication.UI.lvSessions.customColumnDefinitions.Add(DeviceNameColumnHeader, session =>
            {
                if (!isDeviceNameColumnAddedReported)
                {
                    isDeviceNameColumnAddedReported = true;

                    AnalyticsHelper.TrackEvent("DeviceNameColumnAdded");
                }

                return GetDeviceNameForSession(session);
            });

            // The key survives restarts through the persister; a new one is generated and saved
            // only when none is stored yet.
            var privateKey = EncryptionSecretsPersister.Instance.PrivateKey;

            if (privateKey == null)
            {
                privateKey = KeyGenerator.GenerateKey();
                EncryptionSecretsPersister.Instance.PrivateKey = privateKey;
            }

            // The same device id generator feeds the engine and the AES-GCM handshake step, so
            // both work with the same identifier.
            var deviceIdGenerator = new PersistingAesGcmDeviceIdGenerator(EncryptionSecretsPersister.Instance);
            encryptionEngine = EncryptionEngineFactory.Instance.CreateServerAesGcmEngine(deviceIdGenerator.GenerateId());
            encryptionEngine.KeyBytes = privateKey;

            UpdatePrivateKeyInUi();

            // This side reports itself as Windows with the local machine name during the
            // handshake.
            var systemInformation = new FiddlerOrchestra.Connection.Handshake.SystemInformation(FiddlerOrchestra.Connection.Handshake.OperatingSystem.Windows, Environment.MachineName);
            handshakePerformer = HandshakePerformerBuilder.Instance
                .BuildServerHandshakePerformer(systemInformation)
                .WithAesGcmEncryptionHandshake(deviceIdGenerator)
                .WithProtocolVersionHandshake()
                .Build();

            // An empty context menu replaces the text box's default one, so right-clicking the
            // version label offers nothing.
            VersionTextBox.ContextMenu = new ContextMenu();
            VersionTextBox.Text = "v" + OrchestraVersion;
        }

        private Status CurrentStatus
        {
            get
            {
                return status;
            }
            set
            {
                status = value;

                RefreshUi();
            }
        }

        /// <summary>
        /// Created lazily on first use: at construction time only if no key is stored, otherwise on
        /// the first Regenerate.
        /// </summary>
        private IKeyGenerator KeyGenerator
        {
            get
            {
                if (keyGenerator == null)
                {
                    keyGenerator = KeyGeneratorFactory.Instance.GetAesGcmKeyGenerator();
                }

                return keyGenerator;
            }
        }

        /// <summary>
        /// Maps the current status to the strip, button and input states. Port and Regenerate are
        /// enabled only while Stopped. The toggle button is disabled during Starting and Stopping,
        /// so clicks cannot overlap a transition.
        /// </summary>
        private void RefreshUi()
        {
            switch (status)
            {
                case Status.Stopped:
                    StatusLabel.Text = "Stopped";
                    StatusStrip.BackColor = SoftRedColor;
                    BtnToogleListening.Text = "Start";
                    BtnToogleListening.Enabled = true;
                    numPort.Enabled = true;
                    BtnRegenerate.Enabled = true;
                    break;

                case Status.Started:
                    StatusLabel.Text = "Waiting for connections";
                    StatusStrip.BackColor = SoftGreenColor;
                    BtnToogleListening.Text = "Stop";
                    BtnToogleListening.Enabled = true;
                    numPort.Enabled = false;
                    BtnRegenerate.Enabled = false;

                    // AddBoundColumn places the column at index 1 with width 100, using the same
                    // lookup as the registered definition.
                    if (!isDeviceNameColumnAdded)
                    {
                        isDeviceNameColumnAdded = true;

                        FiddlerApplication.UI.lvSessions.AddBoundColumn(DeviceNameColumnHeader, 1, 100, GetDeviceNameForSession);
                    }

                    break;

                case Status.Starting:
                    StatusLabel.Text = "Starting...";
                    StatusStrip.BackColor = WorkingColor;
                    BtnToogleListening.Enabled = false;
                    numPort.Enabled = false;
                    BtnRegenerate.Enabled = false;
                    break;

                case Status.Stopping:
                    StatusLabel.Text = "Stopping...";
                    StatusStrip.BackColor = WorkingColor;
                    BtnToogleListening.Enabled = false;
                    numPort.Enabled = false;
                    BtnRegenerate.Enabled = false;
                    break;
            }
        }

        /// <summary>
        /// Fiddler's session list may call this from a thread other than the receive loops, hence
        /// the lock. Sessions not received from a client, such as local traffic, get an empty
        /// string.
        /// </summary>
        private string GetDeviceNameForSession(Session session)
        {
            lock (localSessionIdToRemoteMachineNameLocker)
            {
                if (localSessionIdToRemoteMachineName.ContainsKey(session.id))
                {
                    return localSessionIdToRemoteMachineName[session.id];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Only Stopped and Started trigger an action. In Starting or Stopping neither branch
        /// matches, and the button is disabled then anyway.
        /// </summary>
        async private void BtnToogleListening_Click(object sender, EventArgs e)
        {
            if (CurrentStatus == Status.Stopped)
            {
                AnalyticsHelper.TrackEvent("Start");

                CurrentStatus = Status.Starting;
                // NumericUpDown holds a decimal, so the port is cast to int; the designer limits
                // it to at most 65535.
                acceptor = ConnectionFactory.Instance.CreateAcceptor((int)numPort.Value, encryptionEngine, handshakePerformer);

                if (TryStartAccepting())
                {
                    CurrentStatus = Status.Started;
                }
                else
                {
                    AnalyticsHelper.TrackEvent("AcceptorStartFailed");

                    CurrentStatus = Status.Stopped;
                }
            }
            else if (status == Status.Started)
            {
                AnalyticsHelper.TrackEvent("Stop");

                CurrentStatus = Status.Stopping;

                // After the await, the WinForms synchronization context resumes on the UI thread,
                // so setting CurrentStatus here is allowed.
                if (await acceptor.TryStopAsync())
                {
                    CurrentStatus = Status.Stopped;
                }
                else
                {
                    AnalyticsHelper.TrackEvent("AcceptorStopFailed");

                    MessageBox.Show(FiddlerApplication.UI, "FiddlerOrchestra server was unable to stop.", Constants.FiddlerOrchestraTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // If stopping fails, the state returns to Started so the user can try Stop
                    // again.
                    CurrentStatus = Status.Started;
                }
            }
        }

        /// <summary>
        /// Returns false only when the acceptor itself fails to start, after showing its message.
        /// On success it starts the accept loop in the background and returns true at once.
        /// </summary>
        private bool TryStartAccepting()
        {
            var startResult = acceptor.Start();

            if (!startResult.IsSuccessful)
            {
                MessageBox.Show(FiddlerApplication.UI, startResult.Message, Constants.FiddlerOrchestraTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }

            ThreadPool.QueueUserWorkItem(async state =>
            {
                while (true)
                {
                    // A null connection ends this loop. No further rows are added for this
                    // acceptor after that.
                    var connection = await acceptor.AcceptAsync();

                    if (connection == null)
                    {
                        return;
                    }

                    TrackConnectionStatus(connection.Status);
                    TrackClientSystemInformation(connection.RemoteSystemInformation);

                    // Invoke blocks until the row exists, so the receive loop started below can
                    // always find this connection in the map.
                    Invoke(new Action(() =>
                    {
                        if (!connectionToListViewItemMap.ContainsKey(connection))
                        {
                            // Five cells match the five columns: device name, platform, status,
                            // connected at and disconnected at. "unknown" remains when the client
                            // sends no device name.
                            var item = new ListViewItem(new string[] { "unknown", string.Empty, string.Empty, string.Empty, string.Empty });
                            // Without this, per-cell colours would be ignored and the status cell
                            // could not turn green or red.
                            item.UseItemStyleForSubItems = false;
                            connectionToListViewItemMap.Add(connection, item);
                            ConnectionsListView.Items.Add(item);
                        }

                        var listViewItem = connectionToListViewItemMap[connection];

                        if (connection.RemoteSystemInformation != null)
                        {
                            if (!string.IsNullOrWhiteSpace(connection.RemoteSystemInformation.DeviceName))
                            {
                                listViewItem.SubItems[0].Text = connection.RemoteSystemInformation.DeviceName;
                            }

                            listViewItem.SubItems[1].Text = connection.RemoteSystemInformation.OperatingSystem.ToString();
                        }

                        listViewItem.SubItems[3].Text = DateTime.Now.ToString();
                        UpdateConnectionStatusUi(connection);
                    }));

                    // Rows are still created for failed handshakes or version mismatches, but only
                    // Connected connections get a receive loop.
                    if (connection.Status == ConnectionStatus.Connected)
                    {
                        StartReceiving(connection);
                    }
                }
            });

            return true;
        }

        /// <summary>
        /// Must run on the UI thread, and the connection must already have a row, or the map lookup
        /// throws. Any non-Connected status turns the cell red and stamps the disconnect time. A
        /// status not listed in the switch keeps its previous text.
        /// </summary>
        private void UpdateConnectionStatusUi(IConnection connection)
        {
            var item = connectionToListViewItemMap[connection];
            var statusSubItem = item.SubItems[2];

            if (connection.Status == ConnectionStatus.Connected)
            {
                statusSubItem.Text = "Connected";
                statusSubItem.BackColor = SoftGreenColor;
            }
            else
            {
                switch (connection.Status)
                {
                    case ConnectionStatus.Closed:
                        statusSubItem.Text = "Connection has been closed";
                        break;
                    case ConnectionStatus.Dropped:
                        statusSubItem.Text = "Connection has been dropped";
                        break;
                    case ConnectionStatus.HandshakeFailed:
                        statusSubItem.Text = "Handshake with remote device failed";
                        break;
                    case ConnectionStatus.IncompatibleProtocolVersions:
                        statusSubItem.Text = "Incompatible protocol versions";
                        break;
                    case ConnectionStatus.DecryptionFailed:
                        statusSubItem.Text = "Comunication though secure channel failed";
                        break;
                }

                statusSubItem.BackColor = SoftRedColor;

                item.SubItems[4].Text = DateTime.Now.ToString();

                if (connection.Status == ConnectionStatus.IncompatibleProtocolVersions)
                {
                    MessageBox.Show(
                        FiddlerApplication.UI, 
                        "Client failed to connect, due to incompatiblity in protocol versions. Please, update your controller and client to the latest versions and try again.", 
                        Constants.FiddlerOrchestraTitle, 
                        MessageBoxButtons.OK, 
                        MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Runs one background loop per connection. The loop pairs Request and Response messages
        /// through a dictionary keyed by the client's own session id. That dictionary is private to
        /// this connection, so ids from different clients cannot clash.
        /// </summary>
        private void StartReceiving(IConnection connection)
        {
            ThreadPool.QueueUserWorkItem(async state =>
            {
                var localSessionIds = new Dictionary<int, Session>();

                while (true)
                {
                    var message = await connection.ReceiveAsync();

                    // A null message ends the loop. The row is updated only when the connection
                    // has left the Connected state.
                    if (message == null)
                    {
                        if (connection.Status != ConnectionStatus.Connected)
                        {
                            TrackConnectionStatus(connection.Status);
                            BeginInvoke(new Action(() => { UpdateConnectionStatusUi(connection); }));
                        }

                        break;
                    }

                    if (FiddlerOrchestraProtocol.Instance.GetMessageType(message) == MessageType.Session)
                    {
                        // A Session message carries a complete exchange, so it is added and
                        // finished in one UI callback.
                        var sessionPacks = FiddlerOrchestraProtocol.Instance.UnpackSession(message);
                        var session = new Session(sessionPacks.Item1, sessionPacks.Item2);

                        BeginInvoke((Action)(() =>
                        {
                            FiddlerApplication.UI.addSession(session);
                            FiddlerApplication.UI.finishSession(session);
                        }));
                    }
                    else if (FiddlerOrchestraProtocol.Instance.GetMessageType(message) == MessageType.Request)
                    {
                        var requestPacks = FiddlerOrchestraProtocol.Instance.UnpackRequest(message);
                        var headers = new HTTPRequestHeaders();
                        // Header bytes are decoded with Fiddler's configured header encoding
                        // before being parsed into request headers.
                        headers.AssignFromString(CONFIG.oHeaderEncoding.GetString(requestPacks.Item2));
                        var session = new Session(headers, requestPacks.Item3);
                        // The session gets a local id here. That id, not the client's, keys the
                        // device-name map used by the session-list column.
                        session._AssignID();
                        session.isReceivedByFiddlerOrchestra = true;

                        if (session.HTTPMethodIs("CONNECT"))
                        {
                            session.isTunnel = true;
                        }

                        lock (localSessionIdToRemoteMachineNameLocker)
                        {
                            localSessionIdToRemoteMachineName.Add(session.id, connection.RemoteSystemInformation.DeviceName);
                        }

                        // The client's id (Item1) is kept so the later Response message can find
                        // this same Session object.
                        localSessionIds.Add(requestPacks.Item1, session);

                        BeginInvoke((Action)(() =>
                        {
                            // The session is shown as in progress; it is finished only when its
                            // Response arrives.
                            FiddlerApplication.UI.addSession(session);
                        }));
                    }
                    else if (FiddlerOrchestraProtocol.Instance.GetMessageType(message) == MessageType.Response)
                    {
                        var responsePacks = FiddlerOrchestraProtocol.Instance.UnpackResponse(message);
                        // The entry is removed once matched, so each request id pairs with exactly
                        // one response.
                        var session = localSessionIds[responsePacks.Item1];
                        localSessionIds.Remove(responsePacks.Item1);

                        session.oResponse.headers = new HTTPResponseHeaders();
                        session.ResponseBody = responsePacks.Item3;
                        session.oResponse.headers.AssignFromString(CONFIG.oHeaderEncoding.GetString(responsePacks.Item2));
                        session.state = SessionStates.Done;

                        BeginInvoke((Action)(() =>
                        {
                            FiddlerApplication.UI.finishSession(session);
                        }));
                    }
                }
            });
        }

        /// <summary>
        /// Clearing every selection as it happens keeps the connections list display-only.
        /// </summary>
        private void ConnectionsListView_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            e.Item.Selected = false;
        }

        /// <summary>
        /// Sends one analytics value per known status under a shared category name; statuses not
        /// listed send nothing.
        /// </summary>
        private void TrackConnectionStatus(ConnectionStatus status)
        {
            var fiddlerOrchestraAddonConnectionStatus = "FiddlerOrchestraAddonConnectionStatus";

            switch (status)
            {
                case ConnectionStatus.Connected:
                    AnalyticsHelper.Track(fiddlerOrchestraAddonConnectionStatus, "Connected");
                    break;

                case ConnectionStatus.Closed:
                    AnalyticsHelper.Track(fiddlerOrchestraAddonConnectionStatus, "Closed");
                    break;

                case ConnectionStatus.Dropped:
                    AnalyticsHelper.Track(fiddlerOrchestraAddonConnectionStatus, "Dropped");
                    break;

                case ConnectionStatus.HandshakeFailed:
                    AnalyticsHelper.Track(fiddlerOrchestraAddonConnectionStatus, "HandshakeFailed");
                    break;

                case ConnectionStatus.IncompatibleProtocolVersions:
                    AnalyticsHelper.Track(fiddlerOrchestraAddonConnectionStatus, "IncompatibleProtocolVersions");
                    break;

                case ConnectionStatus.DecryptionFailed:
                    AnalyticsHelper.Track(fiddlerOrchestraAddonConnectionStatus, "DecryptionFailed");
                    break;
            }
        }

        private void TrackClientSystemInformation(ISystemInformation systemInformation)
        {
            if (systemInformation != null)
            {
                AnalyticsHelper.Track("FiddlerOrchestraAddonConnectedClientOS", systemInformation.OperatingSystem.ToString());
            }
        }

        /// <summary>
        /// The confirmation defaults to No (Button2). Regenerate is enabled only while Stopped, so
        /// the running acceptor never has its key swapped mid-session.
        /// </summary>
        private void BtnRegenerate_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(FiddlerApplication.UI, "Are you sure you want to generate new private key?", Constants.FiddlerOrchestraTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
            {
                return;
            }

            Cursor = Cursors.WaitCursor;

            AnalyticsHelper.TrackEvent("RegeneratePrivateKey");

            var privateKey = KeyGenerator.GenerateKey();
            // The engine gets the new key first, then the text box shows it and the persister
            // saves it for the next launch.
            encryptionEngine.KeyBytes = privateKey;

            UpdatePrivateKeyInUi();

            EncryptionSecretsPersister.Instance.PrivateKey = privateKey;

            Cursor = DefaultCursor;
        }

        /// <summary>
        /// Shows the key as Base64; for example, 16 key bytes become a 24-character string.
        /// </summary>
        private void UpdatePrivateKeyInUi()
        {
            TbPrivateKey.Text = Convert.ToBase64String(encryptionEngine.KeyBytes);
        }

        /// <summary>
        /// Ctrl+A selects the whole read-only key so it can be copied at once.
        /// </summary>
        private void TbPrivateKey_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                (sender as TextBox)?.SelectAll();
            }
        }

        /// <summary>
        /// The group boxes sit directly in this auto-scrolling view, so they leave room for its
        /// vertical scroll bar. The divider and list sit inside the controller box, where that
        /// scroll bar does not intrude.
        /// </summary>
        private void FiddlerOrchestraConfigurationView_Resize(object sender, EventArgs e)
        {
            ChangeWidthToFillParent(DocumentationGroupBox, respectVerticalScroll: true);
            ChangeWidthToFillParent(ControllerGroupBox, respectVerticalScroll: true);

            ChangeWidthToFillParent(Divider, respectVerticalScroll: false);
            ChangeWidthToFillParent(ConnectionsListView, respectVerticalScroll: false);
        }

        /// <summary>
        /// Width is parent width minus left and right margins, minus the scroll bar width if
        /// requested and visible, then raised to MinimumSize.Width. Example: parent 821, margins
        /// 10+10, scroll bar 17 gives 784, which is raised to 800. The list view in an 800-wide box
        /// with margins 23+23 gets 754.
        /// </summary>
        private void ChangeWidthToFillParent(Control control, bool respectVerticalScroll)
        {
            var newWidth = control.Parent.Width - control.Margin.Left - control.Margin.Right;

            if (respectVerticalScroll)
            {
                if (VerticalScroll.Visible)
                {
                    newWidth -= System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;
                }
            }

            if (newWidth > control.MinimumSize.Width)
            {
                control.Width = newWidth;
            }
            else
            {
                control.Width = control.MinimumSize.Width;
            }
        }

        private void OrchestraBlogLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AnalyticsHelper.TrackEvent("MoreAboutFiddlerOrchestra");

            // Process.Start with a web address opens it in the default browser.
            Process.Start(Constants.FiddlerOrchestraBlogLink);
        }

        private void DownloadNetCoreClientLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AnalyticsHelper.TrackEvent("DownloadNetCoreClient");

            Process.Start(GetDownloadClientLink(OrchestraClient.NetCore));
        }

        private void UserGuideLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AnalyticsHelper.TrackEvent("UserGuide");

            Process.Start(UserGuideBlogLink);
        }

        private void DownloadAndroidClientLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AnalyticsHelper.TrackEvent("DownloadAndroidClient");

            Process.Start(GetDownloadClientLink(OrchestraClient.Android));
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any value other than NetCore or Android.
        /// </summary>
        private string GetDownloadClientLink(OrchestraClient orchestraClient)
        {
            string clientLink;
            
            switch (orchestraClient)
            {
                case OrchestraClient.NetCore:
                    clientLink = NetCoreClientLink;
                    break;
                case OrchestraClient.Android:
                    clientLink = AndroidClientLink;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(orchestraClient));
            }

            return clientLink + ClientsQueryString;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates every control, sets its position, size and margins, wires its event handlers,
        /// and nests the controls in the two group boxes. Layout is suspended during setup and
        /// resumed at the end. The strip colour, status text and version text set here are replaced
        /// when the constructor runs.
        /// </summary>
        private void InitializeComponent()
        {
            BtnToogleListening = new Button();
            StatusStrip = new StatusStrip();
            StatusLabel = new ToolStripStatusLabel();
            LblPort = new Label();
            numPort = new NumericUpDown();
            LblPrivateKey = new Label();
            TbPrivateKey = new TextBox();
            ConnectionsListView = new ListView();
            DeviceNameHeader = new ColumnHeader();
            PlatformHeader = new ColumnHeader();
            ConnectionStatusHeader = new ColumnHeader();
            ConnectedAtHeader = new ColumnHeader();
            DisconnectedAtHeader = new ColumnHeader();
            BtnRegenerate = new Button();
            Divider = new Label();
            OrchestraBlogLink = new LinkLabel();
            DownloadNetCoreClientLink = new LinkLabel();
            ControllerGroupBox = new GroupBox();
            UserGuideLink = new LinkLabel();
            VersionTextBox = new TextBox();
            DownloadAndroidClientLink = new LinkLabel();
            DocumentationGroupBox = new GroupBox();
            StatusStrip.SuspendLayout();
            ((ISupportInitialize)numPort).BeginInit();
            ControllerGroupBox.SuspendLayout();
            DocumentationGroupBox.SuspendLayout();
            SuspendLayout();

            // BtnToogleListening
            BtnToogleListening.Location = new Point(23, 105);
            BtnToogleListening.Margin = new Padding(20, 15, 20, 20);
            BtnToogleListening.Name = "BtnToogleListening";
            BtnToogleListening.Size = new Size(457, 25);
            BtnToogleListening.TabIndex = 0;
            BtnToogleListening.Text = "Start";
            BtnToogleListening.UseVisualStyleBackColor = true;
            BtnToogleListening.Click += BtnToogleListening_Click;

            // StatusStrip
            StatusStrip.BackColor = Color.Red;
            StatusStrip.Dock = DockStyle.Top;
            StatusStrip.Items.AddRange(new ToolStripItem[] { StatusLabel });
            StatusStrip.Location = new Point(0, 0);
            StatusStrip.Name = "StatusStrip";
            StatusStrip.Size = new Size(821, 22);
            StatusStrip.TabIndex = 1;
            StatusStrip.Text = "statusStrip1";

            // StatusLabel
            StatusLabel.Margin = new Padding(15, 3, 0, 2);
            StatusLabel.Name = "StatusLabel";
            StatusLabel.Size = new Size(75, 17);
            StatusLabel.Text = "Not listening";

            // LblPort
            LblPort.AutoSize = true;
            LblPort.Location = new Point(20, 33);
            LblPort.Margin = new Padding(20, 20, 3, 15);
            LblPort.Name = "LblPort";
            LblPort.Size = new Size(29, 13);
            LblPort.TabIndex = 2;
            LblPort.Text = "Port:";

            // numPort
            numPort.Location = new Point(92, 34);
            numPort.Margin = new Padding(3, 3, 3, 10);
            numPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            numPort.Name = "numPort";
            numPort.Size = new Size(65, 20);
            numPort.TabIndex = 3;
            numPort.Value = new decimal(new int[] { 3636, 0, 0, 0 });

            // LblPrivateKey
            LblPrivateKey.AutoSize = true;
            LblPrivateKey.Location = new Point(20, 67);
            LblPrivateKey.Margin = new Padding(20, 10, 3, 0);
            LblPrivateKey.Name = "LblPrivateKey";
            LblPrivateKey.Size = new Size(63, 13);
            LblPrivateKey.TabIndex = 4;
            LblPrivateKey.Text = "Private key:";

            // TbPrivateKey
            TbPrivateKey.BackColor = Color.White;
            TbPrivateKey.Location = new Point(92, 67);
            TbPrivateKey.Margin = new Padding(3, 3, 15, 3);
            TbPrivateKey.Name = "TbPrivateKey";
            TbPrivateKey.ReadOnly = true;
            TbPrivateKey.Size = new Size(300, 20);
            TbPrivateKey.TabIndex = 5;
            TbPrivateKey.KeyDown += TbPrivateKey_KeyDown;

            // ConnectionsListView
            ConnectionsListView.Columns.AddRange(new ColumnHeader[] { DeviceNameHeader, PlatformHeader, ConnectionStatusHeader, ConnectedAtHeader, DisconnectedAtHeader });
            ConnectionsListView.Location = new Point(23, 172);
            ConnectionsListView.Margin = new Padding(23, 20, 23, 20);
            ConnectionsListView.MultiSelect = false;
            ConnectionsListView.Name = "ConnectionsListView";
            ConnectionsListView.Size = new Size(763, 308);
            ConnectionsListView.TabIndex = 7;
            ConnectionsListView.UseCompatibleStateImageBehavior = false;
            ConnectionsListView.View = View.Details;
            ConnectionsListView.ItemSelectionChanged += ConnectionsListView_ItemSelectionChanged;

            // DeviceNameHeader
            DeviceNameHeader.Text = DeviceNameColumnHeader;
            DeviceNameHeader.Width = 125;

            // PlatformHeader
            PlatformHeader.Text = "Platform";
            PlatformHeader.Width = 125;

            // ConnectionStatusHeader
            ConnectionStatusHeader.Text = "Connection status";
            ConnectionStatusHeader.Width = 200;

            // ConnectedAtHeader
            ConnectedAtHeader.Text = "Connected at";
            ConnectedAtHeader.Width = 150;

            // DisconnectedAtHeader
            DisconnectedAtHeader.Text = "Disconnected at";
            DisconnectedAtHeader.Width = 150;

            // BtnRegenerate
            BtnRegenerate.Location = new Point(405, 66);
            BtnRegenerate.Margin = new Padding(10, 3, 3, 3);
            BtnRegenerate.Name = "BtnRegenerate";
            BtnRegenerate.Size = new Size(75, 23);
            BtnRegenerate.TabIndex = 8;
            BtnRegenerate.Text = "Regenerate";
            BtnRegenerate.UseVisualStyleBackColor = true;
            BtnRegenerate.Click += BtnRegenerate_Click;

            // Divider
            Divider.BorderStyle = BorderStyle.Fixed3D;
            Divider.Location = new Point(10, 150);
            Divider.Margin = new Padding(10, 0, 10, 0);
            Divider.Name = "Divider";
            Divider.Size = new Size(789, 2);
            Divider.TabIndex = 9;

            // OrchestraBlogLink
            OrchestraBlogLink.AutoSize = true;
            OrchestraBlogLink.Location = new Point(10, 36);
            OrchestraBlogLink.Margin = new Padding(10, 5, 0, 10);
            OrchestraBlogLink.Name = "OrchestraBlogLink";
            OrchestraBlogLink.Size = new Size(144, 13);
            OrchestraBlogLink.TabIndex = 10;
            OrchestraBlogLink.TabStop = true;
            OrchestraBlogLink.Text = "More about Fiddler Orchestra";
            OrchestraBlogLink.LinkClicked += OrchestraBlogLink_LinkClicked;

            // DownloadNetCoreClientLink
            DownloadNetCoreClientLink.AutoSize = true;
            DownloadNetCoreClientLink.Dock = DockStyle.Bottom;
            DownloadNetCoreClientLink.Location = new Point(0, 633);
            DownloadNetCoreClientLink.Name = "DownloadNetCoreClientLink";
            DownloadNetCoreClientLink.Padding = new Padding(5, 5, 5, 0);
            DownloadNetCoreClientLink.Size = new Size(314, 18);
            DownloadNetCoreClientLink.TabIndex = 11;
            DownloadNetCoreClientLink.TabStop = true;
            DownloadNetCoreClientLink.Text = "Download Fiddler Orchestra client for Windows, Mac and Linux";
            DownloadNetCoreClientLink.LinkClicked += DownloadNetCoreClientLink_LinkClicked;

            // ControllerGroupBox
            ControllerGroupBox.Controls.Add(LblPort);
            ControllerGroupBox.Controls.Add(LblPrivateKey);
            ControllerGroupBox.Controls.Add(Divider);
            ControllerGroupBox.Controls.Add(TbPrivateKey);
            ControllerGroupBox.Controls.Add(numPort);
            ControllerGroupBox.Controls.Add(ConnectionsListView);
            ControllerGroupBox.Controls.Add(BtnToogleListening);
            ControllerGroupBox.Controls.Add(BtnRegenerate);
            ControllerGroupBox.Location = new Point(10, 101);
            ControllerGroupBox.Margin = new Padding(10);
            ControllerGroupBox.MinimumSize = new Size(800, 0);
            ControllerGroupBox.Name = "ControllerGroupBox";
            ControllerGroupBox.Padding = new Padding(0);
            ControllerGroupBox.Size = new Size(800, 503);
            ControllerGroupBox.TabIndex = 12;
            ControllerGroupBox.TabStop = false;
            ControllerGroupBox.Text = "Orchestra Controller";

            // UserGuideLink
            UserGuideLink.AutoSize = true;
            UserGuideLink.Location = new Point(10, 18);
            UserGuideLink.Margin = new Padding(10, 5, 10, 0);
            UserGuideLink.Name = "UserGuideLink";
            UserGuideLink.Size = new Size(143, 13);
            UserGuideLink.TabIndex = 13;
            UserGuideLink.TabStop = true;
            UserGuideLink.Text = "Fiddler Orchestra User Guide";
            UserGuideLink.LinkClicked += UserGuideLink_LinkClicked;

            // VersionTextBox
            VersionTextBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            VersionTextBox.BackColor = Color.White;
            VersionTextBox.BorderStyle = BorderStyle.None;
            VersionTextBox.Location = new Point(716, 656);
            VersionTextBox.Margin = new Padding(5);
            VersionTextBox.Name = "VersionTextBox";
            VersionTextBox.ReadOnly = true;
            VersionTextBox.RightToLeft = RightToLeft.Yes;
            VersionTextBox.Size = new Size(100, 13);
            VersionTextBox.TabIndex = 14;
            VersionTextBox.TabStop = false;
            VersionTextBox.Text = "v1.0.20173.0";

            // DownloadAndroidClientLink
            DownloadAndroidClientLink.AutoSize = true;
            DownloadAndroidClientLink.Dock = DockStyle.Bottom;
            DownloadAndroidClientLink.Location = new Point(0, 651);
            DownloadAndroidClientLink.Name = "DownloadAndroidClientLink";
            DownloadAndroidClientLink.Padding = new Padding(5);
            DownloadAndroidClientLink.Size = new Size(230, 23);
            DownloadAndroidClientLink.TabIndex = 11;
            DownloadAndroidClientLink.TabStop = true;
            DownloadAndroidClientLink.Text = "Download Fiddler Orchestra client for Android";
            DownloadAndroidClientLink.LinkClicked += DownloadAndroidClientLink_LinkClicked;

            // DocumentationGroupBox
            DocumentationGroupBox.Controls.Add(UserGuideLink);
            DocumentationGroupBox.Controls.Add(OrchestraBlogLink);
            DocumentationGroupBox.Location = new Point(10, 32);
            DocumentationGroupBox.Margin = new Padding(10, 10, 10, 0);
            DocumentationGroupBox.MinimumSize = new Size(800, 0);
            DocumentationGroupBox.Name = "DocumentationGroupBox";
            DocumentationGroupBox.Padding = new Padding(0);
            DocumentationGroupBox.Size = new Size(800, 59);
            DocumentationGroupBox.TabIndex = 15;
            DocumentationGroupBox.TabStop = false;
            DocumentationGroupBox.Text = "Documentation";

            // FiddlerOrchestraConfigurationView
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            AutoScroll = true;
            BackColor = Color.White;
            Controls.Add(DocumentationGroupBox);
            Controls.Add(DownloadNetCoreClientLink);
            Controls.Add(VersionTextBox);
            Controls.Add(ControllerGroupBox);
            Controls.Add(DownloadAndroidClientLink);
            Controls.Add(StatusStrip);
            Name = "FiddlerOrchestraConfigurationView";
            Size = new Size(821, 674);
            Resize += FiddlerOrchestraConfigurationView_Resize;
            StatusStrip.ResumeLayout(false);
            StatusStrip.PerformLayout();
            ((ISupportInitialize)numPort).EndInit();
            ControllerGroupBox.ResumeLayout(false);
            ControllerGroupBox.PerformLayout();
            DocumentationGroupBox.ResumeLayout(false);
            DocumentationGroupBox.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Normal cycle is Stopped, Starting, then Started. From Started it goes to Stopping, then
        /// Stopped. A failed start returns to Stopped, and a failed stop returns to Started.
        /// </summary>
        enum Status
        {
            Stopped,
            Started,
            Starting,
            Stopping
        }
        
        /// <summary>
        /// Selects which download link GetDownloadClientLink builds.
        /// </summary>
        enum OrchestraClient
        {
            NetCore,
            Android
        }
    }
}
