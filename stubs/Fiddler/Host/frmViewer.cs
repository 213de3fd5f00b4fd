// Stand-in for the host program's main window: session list on the left, view tabs on the right
// (the Inspectors page first, then the add-ins' pages), QuickExec box and status bar at the bottom.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Fiddler
{
    public class frmViewer : Form
    {
        [CodeDescription("The session list.")]
        public SessionListView lvSessions;

        [CodeDescription("The tabs on the right; add-ins add their pages here.")]
        public TabControl tabsViews;

        [CodeDescription("Toolbar images.")]
        public ImageList imglToolbar;

        [CodeDescription("Session list icons.")]
        public ImageList imglSessionIcons;

        [CodeDescription("The status bar's text panel.")]
        public StatusBarPanel sbpInfo;

        internal readonly List<IFiddlerExtension> listExtensions = new List<IFiddlerExtension>();
        internal readonly List<Inspector2> listInspectors = new List<Inspector2>();
        private readonly Dictionary<Inspector2, TabPage> dictInspectorPages = new Dictionary<Inspector2, TabPage>();
        private readonly TabPage pageInspectors;
        private readonly TabControl tabsRequest, tabsResponse;
        private readonly TextBox txtRequestRaw, txtResponseRaw, txtExec;
        private bool bSelectionPending;

        public frmViewer()
        {
            Text = "Fiddler (stand-in host)";
            Size = new Size(1200, 800);
            // Blank bitmaps fill these lists where Fiddler supplies real icons, so add-ins that
            // take images by index get empty pictures.
            imglToolbar = MakeBlankImages(21);
            imglSessionIcons = MakeBlankImages(16);

            lvSessions = new SessionListView();
            lvSessions.Dock = DockStyle.Fill;
            lvSessions.SelectedIndexChanged += delegate { OnSelectionChanged(); };
            lvSessions.DoubleClick += delegate { actInspectSession(); };

            tabsViews = new TabControl();
            tabsViews.Dock = DockStyle.Fill;
            tabsViews.ImageList = MakeBlankImages(7);
            tabsViews.SelectedIndexChanged += delegate { OnSelectionChanged(); };

            tabsRequest = new TabControl();
            tabsRequest.Dock = DockStyle.Fill;
            txtRequestRaw = AddTextPage(tabsRequest, "Raw");
            tabsResponse = new TabControl();
            tabsResponse.Dock = DockStyle.Fill;
            txtResponseRaw = AddTextPage(tabsResponse, "Raw");
            SplitContainer splitInspectors = new SplitContainer();
            splitInspectors.Dock = DockStyle.Fill;
            splitInspectors.Orientation = Orientation.Horizontal;
            splitInspectors.Panel1.Controls.Add(tabsRequest);
            splitInspectors.Panel2.Controls.Add(tabsResponse);
            pageInspectors = new TabPage("Inspectors");
            pageInspectors.Controls.Add(splitInspectors);
            tabsViews.TabPages.Add(pageInspectors);

            SplitContainer splitMain = new SplitContainer();
            splitMain.Dock = DockStyle.Fill;
            splitMain.Panel1.Controls.Add(lvSessions);
            splitMain.Panel2.Controls.Add(tabsViews);

            txtExec = new TextBox();
            txtExec.Dock = DockStyle.Bottom;
            txtExec.KeyDown += txtExec_KeyDown;
            Utilities.SetCueText(txtExec, "QuickExec: type a command and press Enter");

            StatusBar sbStatus = new StatusBar();
            sbStatus.ShowPanels = true;
            sbpInfo = new StatusBarPanel();
            sbpInfo.AutoSize = StatusBarPanelAutoSize.Spring;
            sbStatus.Panels.Add(sbpInfo);

            // Docking runs from the last control added, so the status bar, then the QuickExec box, take the bottom.
            Controls.Add(splitMain);
            Controls.Add(txtExec);
            Controls.Add(sbStatus);
            Load += delegate { splitMain.SplitterDistance = 450; };
        }

        private static ImageList MakeBlankImages(int iCount)
        {
            ImageList oList = new ImageList();
            oList.ColorDepth = ColorDepth.Depth32Bit;
            for (int i = 0; i < iCount; i++)
            {
                oList.Images.Add(new Bitmap(16, 16));
            }
            return oList;
        }

        /// <summary>A multiline monospace text box that fills its parent.</summary>
        private static TextBox MakeTextView()
        {
            TextBox txtView = new TextBox();
            txtView.Multiline = true;
            txtView.WordWrap = false;
            txtView.ScrollBars = ScrollBars.Both;
            txtView.Font = new Font(FontFamily.GenericMonospace, 9f);
            txtView.Dock = DockStyle.Fill;
            return txtView;
        }

        private static TextBox AddTextPage(TabControl oTabs, string sTitle)
        {
            TextBox txtView = MakeTextView();
            TabPage oPage = new TabPage(sTitle);
            oPage.Controls.Add(txtView);
            oTabs.TabPages.Add(oPage);
            return txtView;
        }

        /// <summary>Gives a loaded inspector the next tab on the request side or the response side, after the host's own Raw
        /// page; Main adds the inspectors in GetOrder order.</summary>
        internal void AddInspector(Inspector2 oInspector)
        {
            TabControl oTabs = (oInspector is IRequestInspector2) ? tabsRequest : tabsResponse;
            TabPage oPage = new TabPage();
            oInspector.AddToTab(oPage);
            oTabs.TabPages.Add(oPage);
            listInspectors.Add(oInspector);
            dictInspectorPages[oInspector] = oPage;
        }

        /// <summary>Shows the tab of the inspector that scores the MIME type highest, if any scores above zero.</summary>
        private void SelectBestInspector(TabControl oTabs, bool bRequest, HTTPHeaders oHeaders)
        {
            if (oHeaders == null || !oHeaders.Exists("Content-Type")) return;
            string sMIMEType = Utilities.TrimAfter(oHeaders["Content-Type"], ';').Trim().ToLowerInvariant();
            int iBestScore = 0;
            foreach (Inspector2 oInspector in listInspectors)
            {
                if ((oInspector is IRequestInspector2) != bRequest) continue;
                int iScore = oInspector.ScoreForContentType(sMIMEType);
                if (iScore > iBestScore)
                {
                    iBestScore = iScore;
                    oTabs.SelectedTab = dictInspectorPages[oInspector];
                }
            }
        }

        private void OnSelectionChanged()
        {
            // Selecting many rows raises one event per row; the report is made once they are done.
            if (bSelectionPending || !IsHandleCreated) return;
            bSelectionPending = true;
            BeginInvoke(new MethodInvoker(delegate
            {
                bSelectionPending = false;
                Session[] arrSelected = GetSelectedSessions();
                FillInspectors(arrSelected.Length == 1 ? arrSelected[0] : null);
                FiddlerApplication.DoCalculateReport(arrSelected);
            }));
        }

        private void FillInspectors(Session oS)
        {
            txtRequestRaw.Text = (oS == null) ? string.Empty : GetRawText(oS, true);
            txtResponseRaw.Text = (oS == null) ? string.Empty : GetRawText(oS, false);
            foreach (Inspector2 oInspector in listInspectors)
            {
                try
                {
                    IRequestInspector2 oRequestInspector = oInspector as IRequestInspector2;
                    IResponseInspector2 oResponseInspector = oInspector as IResponseInspector2;
                    if (oS == null)
                    {
                        ((IBaseInspector2)oInspector).Clear();
                    }
                    else if (oRequestInspector != null)
                    {
                        // Always read-only here; Fiddler clears this for a session paused at a
                        // breakpoint so its inspectors can edit it.
                        oRequestInspector.bReadOnly = true;
                        oRequestInspector.headers = oS.oRequest.headers;
                        oRequestInspector.body = oS.requestBodyBytes;
                    }
                    else if (oResponseInspector != null)
                    {
                        oResponseInspector.bReadOnly = true;
                        oResponseInspector.headers = oS.oResponse.headers;
                        oResponseInspector.body = oS.responseBodyBytes;
                    }
                }
                catch (Exception eX)
                {
                    FiddlerApplication.ReportException(eX, "Inspector failed");
                }
            }
        }

        /// <summary>The header block and the body (as text in its encoding) of the request or the response.</summary>
        internal static string GetRawText(Session oS, bool bRequest)
        {
            HTTPHeaders oHeaders = bRequest ? (HTTPHeaders)oS.oRequest.headers : oS.oResponse.headers;
            byte[] arrBody = bRequest ? oS.requestBodyBytes : oS.responseBodyBytes;
            StringBuilder sbText = new StringBuilder();
            if (oHeaders != null) sbText.Append(oHeaders.ToString(true, true));
            if (arrBody != null && arrBody.Length > 0) sbText.Append(Utilities.getEntityBodyEncoding(oHeaders, arrBody).GetString(arrBody));
            return sbText.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>Shows text in a window of its own.</summary>
        internal static void ShowText(string sTitle, string sText)
        {
            Form frmText = new Form();
            frmText.Text = sTitle;
            frmText.Size = new Size(700, 500);
            TextBox txtView = MakeTextView();
            txtView.Text = sText;
            frmText.Controls.Add(txtView);
            frmText.Show(FiddlerApplication.UI);
        }

        [CodeDescription("Shows the selected session on the Inspectors page.")]
        public void actInspectSession()
        {
            tabsViews.SelectedTab = pageInspectors;
            Session[] arrSelected = GetSelectedSessions();
            FillInspectors(arrSelected.Length == 1 ? arrSelected[0] : null);
            if (arrSelected.Length != 1) return;
            SelectBestInspector(tabsRequest, true, arrSelected[0].oRequest.headers);
            SelectBestInspector(tabsResponse, false, arrSelected[0].oResponse.headers);
        }

        [CodeDescription("Opens the TextWizard window with the given text.")]
        public void actShowTextWizard(string sText)
        {
            ShowText("TextWizard", sText);
        }

        [CodeDescription("Returns every session in the session list.")]
        public Session[] GetAllSessions()
        {
            return SessionsOf(lvSessions.Items);
        }

        [CodeDescription("Returns the selected sessions.")]
        public Session[] GetSelectedSessions()
        {
            return SessionsOf(lvSessions.SelectedItems);
        }

        private static Session[] SessionsOf(IEnumerable oItems)
        {
            List<Session> listSessions = new List<Session>();
            foreach (ListViewItem oItem in oItems)
            {
                listSessions.Add((Session)oItem.Tag);
            }
            return listSessions.ToArray();
        }

        [CodeDescription("Adds a session to the session list.")]
        public void addSession(Session oSession)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(delegate { addSession(oSession); }));
                return;
            }
            if (oSession.ViewItem != null) return;
            ListViewItem oItem = new ListViewItem();
            oItem.Tag = oSession;
            oSession.ViewItem = oItem;
            lvSessions.FillRow(oItem, oSession);
            lvSessions.Items.Add(oItem);
        }

        [CodeDescription("Updates a session's row once its response is complete.")]
        public void finishSession(Session oSession)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(delegate { finishSession(oSession); }));
                return;
            }
            if (oSession.ViewItem == null) addSession(oSession);
            lvSessions.FillRow(oSession.ViewItem, oSession);
            if (oSession.ViewItem.Selected) OnSelectionChanged();
        }

        private void txtExec_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            string sCommand = txtExec.Text.Trim();
            if (sCommand.Length == 0) return;
            if (ExecCommand(sCommand)) txtExec.Clear();
            else sbpInfo.Text = "Unknown command: " + sCommand;
        }

        /// <summary>"prefs set NAME VALUE" is the host's own; any other command goes to each extension that handles commands.</summary>
        private bool ExecCommand(string sCommand)
        {
            string[] arrArgs = Utilities.Parameterize(sCommand);
            // Only prefs set is built in here; Fiddler's QuickExec also has its own commands such
            // as cls and select, which in this stub go to the extensions or are reported as
            // unknown.
            if (arrArgs.Length == 4 && string.Equals(arrArgs[0], "prefs", StringComparison.OrdinalIgnoreCase) && string.Equals(arrArgs[1], "set", StringComparison.OrdinalIgnoreCase))
            {
                sbpInfo.Text = "Pref " + arrArgs[2] + " = " + arrArgs[3];
                FiddlerApplication.Prefs.SetStringPref(arrArgs[2], arrArgs[3]);
                return true;
            }
            foreach (IFiddlerExtension oExtension in listExtensions)
            {
                IHandleExecAction oHandler = oExtension as IHandleExecAction;
                try
                {
                    if (oHandler != null && oHandler.OnExecAction(sCommand)) return true;
                }
                catch (Exception eX)
                {
                    FiddlerApplication.ReportException(eX, "Command failed");
                    return true;
                }
            }
            return false;
        }
    }
}
