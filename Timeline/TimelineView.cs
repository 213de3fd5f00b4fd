/*
 * Lays out the Timeline page: an auto-scrolling chart panel holding a picture box, a help label
 * above it, a status bar below it and a checked AutoScale menu item.
 */
using System.Windows.Forms;

namespace Timeline
{
    /// <summary>
    /// The Timeline tab's page: the scrolling chart, the help text shown instead of a chart, the
    /// status texts of the hovered session and the chart's context menu.
    /// </summary>
    class TimelineView : UserControl
    {
        internal Panel pnlChart;
        internal PictureBox pbChart;
        internal Label lblHelpText;
        internal StatusBar sbStatus;
        internal StatusBarPanel sbpURI;
        internal StatusBarPanel sbpMIME;
        internal StatusBarPanel sbpSentSize;
        internal StatusBarPanel sbpRecSize;
        internal ContextMenuStrip mnuContext;
        internal ToolStripMenuItem miAutoScale;

        public TimelineView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adding the fill panel before the top label and the bottom status bar makes WinForms dock
        /// those two first, so the panel gets only the space left between them.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlChart = new Panel();
            this.pbChart = new PictureBox();
            this.lblHelpText = new Label();
            this.sbStatus = new StatusBar();
            this.sbpURI = new StatusBarPanel();
            this.sbpMIME = new StatusBarPanel();
            this.sbpSentSize = new StatusBarPanel();
            this.sbpRecSize = new StatusBarPanel();
            this.mnuContext = new ContextMenuStrip();
            this.miAutoScale = new ToolStripMenuItem();
            this.pnlChart.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlChart
            // 
            this.pnlChart.AutoScroll = true;
            this.pnlChart.BackColor = System.Drawing.Color.White;
            this.pnlChart.Controls.Add(this.pbChart);
            this.pnlChart.Dock = DockStyle.Fill;
            this.pnlChart.Name = "pnlChart";
            this.pnlChart.TabIndex = 0;
            // 
            // pbChart
            // 
            this.pbChart.Location = new System.Drawing.Point(0, 0);
            this.pbChart.Name = "pbChart";
            this.pbChart.Size = new System.Drawing.Size(1, 1);
            this.pbChart.TabStop = false;
            // 
            // lblHelpText
            // 
            this.lblHelpText.BackColor = System.Drawing.Color.White;
            this.lblHelpText.Dock = DockStyle.Top;
            this.lblHelpText.Name = "lblHelpText";
            this.lblHelpText.Padding = new Padding(8);
            this.lblHelpText.Size = new System.Drawing.Size(400, 40);
            this.lblHelpText.Text = "Select one or more sessions...";
            // 
            // sbStatus
            // 
            this.sbStatus.Dock = DockStyle.Bottom;
            this.sbStatus.Name = "sbStatus";
            this.sbStatus.Panels.AddRange(new StatusBarPanel[] { this.sbpURI, this.sbpMIME, this.sbpSentSize, this.sbpRecSize });
            this.sbStatus.ShowPanels = true;
            this.sbStatus.SizingGrip = false;
            // 
            // status panels
            // 
            this.sbpURI.AutoSize = StatusBarPanelAutoSize.Spring;
            this.sbpMIME.Width = 140;
            this.sbpSentSize.Width = 150;
            this.sbpRecSize.Width = 170;
            // 
            // mnuContext
            // 
            this.mnuContext.Items.AddRange(new ToolStripItem[] { this.miAutoScale });
            this.mnuContext.Name = "mnuContext";
            // 
            // miAutoScale
            // 
            this.miAutoScale.Checked = true;
            this.miAutoScale.CheckOnClick = true;
            this.miAutoScale.CheckState = CheckState.Checked;
            this.miAutoScale.Name = "miAutoScale";
            this.miAutoScale.Text = "&AutoScale Chart";
            // 
            // TimelineView
            // 
            this.Controls.Add(this.pnlChart);
            this.Controls.Add(this.lblHelpText);
            this.Controls.Add(this.sbStatus);
            this.Name = "TimelineView";
            this.Size = new System.Drawing.Size(600, 400);
            this.pnlChart.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
