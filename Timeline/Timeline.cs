/*
 * Adds a Timeline tab to Fiddler that turns the selected sessions into a chart bitmap shown in a
 * picture box, and answers two QuickExec commands that save a waterfall chart of all or selected
 * sessions as a PNG file. Fiddler's report event calls CalculateTimeline, which builds the view on
 * first use and has InternalCalcTimeline turn each session into a ChartEntry with millisecond
 * offsets from the earliest request; DrawReportFromData then draws it. DrawReportFromData picks
 * the single-session, waterfall, client pipe or server pipe renderer, and each renderer stores
 * every entry's hit rectangle, which the mouse handlers read to fill the status bar and open
 * sessions. The entry list, the time bounds and the hovered entry are fields shared by all of
 * these, so InternalCalcTimeline must run before any renderer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Fiddler;

[assembly: Fiddler.RequiredVersion("5.0.20182.19417")]

namespace Timeline
{
    /// <summary>
    /// TimelineInspector draws a Chart of the selected session(s).
    /// </summary>
    public class Timeline : Fiddler.IHandleExecAction, Fiddler.IFiddlerExtension
    {
        /// <summary>
        /// TRUE iff we're closing
        /// </summary>
        private bool _bIsClosing;

        /// <summary>
        /// The tab added to Fiddler's views; CalculateTimeline draws only while this tab is the
        /// selected one.
        /// </summary>
        System.Windows.Forms.TabPage oPage;
        /// <summary>
        /// Small font for axis labels, URI labels, pipe names and the fit-scale millisecond label;
        /// the larger underlined bold font below is used for chart titles.
        /// </summary>
        System.Drawing.Font fontURI;
        System.Drawing.Font fontTitle;
        /// <summary>
        /// Created lazily by EnsureView, so it stays null until the tab is first shown or a chart
        /// command runs.
        /// </summary>
        TimelineView oView;
        /// <summary>
        /// The entry under the mouse, set by pbChart_MouseMove and read by both click handlers; it
        /// is reset to null whenever a chart is redrawn or cleared, since the old hit rectangles no
        /// longer apply.
        /// </summary>
        ChartEntry oHoverEntry;
        /// <summary>
        /// Entries for the last calculated set of sessions, in sorted order; null after
        /// ClearReport, which makes the mouse handler ignore movement.
        /// </summary>
        List<ChartEntry> listEntries;
        /// <summary>
        /// Time bounds of the current entries, recomputed by InternalCalcTimeline; every entry's
        /// offsets are measured from earliestRequest, and the gap between the two sets the chart
        /// span and the ten-day refusal check.
        /// </summary>
        DateTime earliestRequest = DateTime.MaxValue;
        DateTime latestResponse = DateTime.MinValue;

        /// <summary>
        /// Defines the maximum number of sessions for which to show timeline. If you select more sessions, 
        /// the timeline will refuse to draw itself. This is a safeguard against selecting ALL sessions and
        /// waiting 30+ seconds for the timeline to render.
        /// This limit can be changed via the QuickExec box command:  set fiddler.timeline.SessionLimit 5000
        /// </summary>
        internal int iMAXSessionDisplayCount = 500;  

        /// <summary>
        /// Fonts are made here and the session limit is taken from the
        /// fiddler.timeline.SessionLimit preference, with 500 as the default passed to the lookup.
        /// </summary>
        public Timeline()
        {
            fontURI = new System.Drawing.Font("Tahoma", 7.0f);
            fontTitle = new System.Drawing.Font("Tahoma", 10.0f, FontStyle.Underline | FontStyle.Bold);
            this.iMAXSessionDisplayCount = FiddlerApplication.Prefs.GetInt32Pref("fiddler.timeline.SessionLimit", this.iMAXSessionDisplayCount);
        }

        /// <summary>
        /// Adds the tab and subscribes CalculateTimeline to CalculateReport, so Fiddler drives
        /// every recalculation; the view inside the tab is not created until it is needed.
        /// </summary>
        public void OnLoad()
        {
            oPage = new System.Windows.Forms.TabPage("Timeline");
            oPage.ImageIndex = 22;
            FiddlerApplication.UI.tabsViews.TabPages.Add(oPage);
            FiddlerApplication.CalculateReport += new Fiddler.CalculateReportHandler(CalculateTimeline);
        }

        /// <summary>
        /// Only raises the closing flag; CalculateTimeline and DrawReportFromData check it and
        /// return early instead of drawing.
        /// </summary>
        public void OnBeforeUnload()
        {
            _bIsClosing = true;
        }


        /// <summary>
        /// A left double-click on a hovered entry makes that session the only selected item in the
        /// session list and then opens the inspectors for it.
        /// </summary>
        void pbChart_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if ((e.Button == MouseButtons.Left) && isSessionHovered())
            {
                FiddlerApplication.UI.lvSessions.SelectedItems.Clear();
                oHoverEntry.oSession.ViewItem.Selected = true;
                FiddlerApplication.UI.actInspectSession();
            }
        }

        /// <summary>
        /// True only when the mouse is over an entry whose session still has a list item, so the
        /// click handlers never dereference a missing session or row.
        /// </summary>
        private bool isSessionHovered() { 
            return oHoverEntry != null && oHoverEntry.oSession != null && oHoverEntry.oSession.ViewItem != null;
        }

        /// <summary>
        /// Clicks are tested in order: the header menu band first, then Shift with the left button
        /// to open the hovered session in its own window, and otherwise the panel takes focus.
        /// </summary>
        void pbChart_MouseClick(object sender, MouseEventArgs e)
        {
            // Display context menu if click on header
            if (!oView.lblHelpText.Visible && e.Location.Y < MAGICS.TitleRowHeight)
            {
                // The header acts as a button only within 80 pixels either side of the centre,
                // which covers the titles drawn from width/2 - 80. For a 1000-pixel chart, X from
                // 421 to 579 opens the menu.
                if (Math.Abs(e.Location.X - oView.pbChart.Width / 2) < 80)
                {
                    oView.Cursor = Cursors.Default;
                    oView.mnuContext.Show(oView.pbChart, e.Location);
                    return;
                }
            }

            if ((Control.ModifierKeys == Keys.Shift) && (e.Button == MouseButtons.Left) && isSessionHovered()) {
                oHoverEntry.oSession.actInspectInNewWindow();
                return;
            }

            // Otherwise, focus the panel since the user is about to use their arrow keys
            oView.pnlChart.Focus();
        }
        
        /// <summary>
        /// Hit-tests the pointer against the rectangles the last renderer stored in each entry,
        /// takes the first match in list order and copies that entry's details into the four status
        /// bar panes; with no match everything is reset. Any exception is swallowed so mouse
        /// movement never reports errors.
        /// </summary>
        void pbChart_MouseMove(object sender, MouseEventArgs e)
        {
            if (listEntries==null) {
                return;

            }

            bool bHand = false;
            try
            {
                if (!oView.lblHelpText.Visible)
                {
                    // If hovering over the header, show a hand cursor (clickable)
                    if (e.Location.Y < MAGICS.TitleRowHeight)
                    {
                        // Same 80-pixel header band as in pbChart_MouseClick; keep the two in step
                        // so the hand cursor shows exactly where a click opens the menu.
                        if (Math.Abs(e.Location.X - oView.pbChart.Width / 2) < 80)
                        {
                            oView.Cursor = Cursors.Hand;
                            bHand = true;
                        }
                    }
                    else
                    {
                        // don't bother to check rects if we're not displaying!
                        foreach (ChartEntry eh in listEntries)
                        {
                            if (eh.oDisplayRect.Contains(e.Location))
                            {
                                // Stored for the click handlers; the first containing rectangle
                                // wins, which matters in the pipe maps where bars on one row can
                                // overlap.
                                oHoverEntry = eh;
                                oView.sbpURI.Text = "[" + eh.iSessionID.ToString() + "] " + eh.sURI;
                                // A response with no Content-Type shows ??? in the MIME pane.
                                oView.sbpMIME.Text = (eh.sMIMEType == null ? "???" : eh.sMIMEType);
                                // Byte counts use group separators, so 12345 shows as 12,345 in an
                                // English culture.
                                oView.sbpSentSize.Text = eh.iRequestByteCount.ToString("N0") + (eh.bWasConditional ? " sent (conditional)" : " sent");
                                oView.sbpRecSize.Text = eh.iResponseByteCount.ToString("N0") + (eh.bWasBuffered ? " received (buffered)" : " received (streamed)");
                                oView.Cursor = Cursors.Hand;
                                bHand = true;
                                break;
                            }
                        }
                    }
                }

                // Reached when help text is showing, the pointer is in the header outside the menu
                // band, or no rectangle matched; clearing oHoverEntry stops a later click from
                // acting on a stale entry.
                if (!bHand)
                {
                    oHoverEntry = null;
                    oView.Cursor = Cursors.Default;
                    oView.sbpURI.Text = oView.sbpMIME.Text = oView.sbpSentSize.Text = oView.sbpRecSize.Text = String.Empty;
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Builds the view and wires its events behind the null check, so repeated calls never
        /// attach duplicate handlers.
        /// </summary>
        private void EnsureView()
        {
            if (oView != null) return;
            oView = new TimelineView();
            oPage.Controls.Add(oView);
            oView.Dock = DockStyle.Fill;
            oView.pbChart.MouseMove += new MouseEventHandler(pbChart_MouseMove);
            oView.pbChart.MouseDoubleClick += new MouseEventHandler(pbChart_MouseDoubleClick);
            oView.pbChart.MouseClick += new MouseEventHandler(pbChart_MouseClick);
            oView.pnlChart.Resize += new EventHandler(pnlChart_Resize);
            oView.miAutoScale.CheckedChanged += new EventHandler(miAutoScale_CheckedChanged);
        }

        /// <summary>
        /// Nothing is done unless the Timeline tab is selected and Fiddler is not closing. With
        /// zero sessions or more than iMAXSessionDisplayCount, the chart is cleared and help text
        /// explains why; with the default limit, 501 sessions bring the fewer than 500 message.
        /// </summary>
        private void CalculateTimeline(Fiddler.Session[] arrSessions)
        {
            if ((FiddlerApplication.UI.tabsViews.SelectedTab != this.oPage) || FiddlerApplication.isClosing)
                return;

            EnsureView();

            if ((arrSessions.Length < 1) || (arrSessions.Length > iMAXSessionDisplayCount))
            {
                ClearReport();
                oView.lblHelpText.Visible = true;
                oView.lblHelpText.Text = (arrSessions.Length > iMAXSessionDisplayCount) ? String.Format("Please select fewer than {0} Sessions...", iMAXSessionDisplayCount) : "Select one or more sessions...";
                return;
            }

            // Checked after the help-text path, so a closing extension can still clear its report
            // but never recalculates.
            if (this._bIsClosing)
                return;


            // Calculation must finish first, since DrawReportFromData reads listEntries and the
            // bounds set here.
            InternalCalcTimeline(arrSessions);
            oView.lblHelpText.Visible = false;
            DrawReportFromData();
        }

        /// <summary>
        /// Replaces listEntries with sorted ChartEntry objects, then finds the earliest request
        /// start and latest response end, then stores each entry's start, first-byte and finish
        /// times as whole milliseconds after that earliest start.
        /// </summary>
        private void InternalCalcTimeline(Session[] arrSessions)
        {
            // Calculate raw timeline data
            listEntries = new List<ChartEntry>(arrSessions.Length);
            ChartEntry oEntry;
            // Sessions without a response and CONNECT tunnels never become entries, so listEntries
            // can end up empty even when sessions were passed; callers check the count before
            // drawing.
            foreach (Session oS in arrSessions)
            {
                // Skip sessions without a response and tunnels.
                if (!oS.bHasResponse || oS.HTTPMethodIs("CONNECT")) continue;

                oEntry = new ChartEntry();
                oEntry.iSessionID = oS.id;
                oEntry.oSession = oS;
                // The client pipe key joins the x-ProcessInfo flag with the client port, so
                // requests from one client connection share a row in the client pipe map; for port
                // 51000 the key ends in (p51000).
                oEntry.sClientPipeKey = String.Format("{0}(p{1})", oS["x-ProcessInfo"], oS.clientPort.ToString());
                // The server pipe key joins the x-EgressPort flag with the host, so egress port
                // 5000 to host h gives p5000-> h, grouping rows in the server pipe map.
                oEntry.sServerPipeKey = String.Format("p{0}-> {1}", oS["x-EgressPort"], oS.host);

                oEntry.bWasClientSocketReused = oS.oRequest.bClientSocketReused;
                oEntry.bWasServerSocketReused = oS.oResponse.bServerSocketReused;

                if (oS.oRequest.headers != null)
                {
                    // Sent size is header bytes plus request body bytes; each part is added only
                    // when present, so a request with neither counts 0.
                    oEntry.iRequestByteCount += oS.oRequest.headers.ByteCount();
                    // Requests carrying If-Modified-Since or If-None-Match count as conditional;
                    // the waterfall draws their URI in green and the status bar notes it.
                    oEntry.bWasConditional = oS.oRequest.headers.Exists("If-Modified-Since") || oS.oRequest.headers.Exists("If-None-Match");
                }
                if (oS.requestBodyBytes != null) oEntry.iRequestByteCount += oS.requestBodyBytes.Length;
                // Buffered unless the ResponseStreamed flag is set; ChooseTransferBrush gives
                // buffered transfers hatched bars.
                oEntry.bWasBuffered = !oS.isFlagSet(SessionFlags.ResponseStreamed);

                if (oS.oResponse.headers != null)
                {
                    oEntry.iResponseByteCount += oS.oResponse.headers.ByteCount();
                    // Closed means a Connection or Proxy-Connection header containing close, or an
                    // HTTP/1.0 response without Connection: Keep-Alive. Renderers draw a red cross
                    // after such bars.
                    oEntry.bWasClosed = oS.oResponse.headers.ExistsAndContains("Connection", "close") || oS.oResponse.headers.ExistsAndContains("Proxy-Connection", "close") || (oS.oResponse.headers.HTTPVersion=="HTTP/1.0" && !oS.oResponse.headers.ExistsAndContains("Connection", "Keep-Alive"));
                    oEntry.iResponseCode = oS.oResponse.headers.HTTPResponseCode;
                }
                if (oS.responseBodyBytes != null) oEntry.iResponseByteCount += oS.responseBodyBytes.Length;

                oEntry.sMIMEType = oS["RESPONSE", "Content-Type"];
                // Keeps only the media type, lower-cased, by cutting at the first semicolon, so
                // text/HTML; charset=utf-8 becomes text/html.
                if (oEntry.sMIMEType != null) oEntry.sMIMEType = Utilities.TrimAfter(oEntry.sMIMEType, ';').ToLower();

                oEntry.sURI = oS.fullUrl;
                oEntry.Timers = oS.Timers;

                listEntries.Add(oEntry);
            }

            // Uses ChartEntry's own ordering, which sets the waterfall's row order and the order
            // in which hit rectangles are tested.
            listEntries.Sort();

            // Calculate bounds
            this.earliestRequest = DateTime.MaxValue;
            // Bounds are reset before the scan, and a timer with zero Ticks is skipped, so a
            // session missing a start or finish time cannot pull the bounds to the year 1.
            this.latestResponse = DateTime.MinValue;
            foreach (ChartEntry chartEntry in listEntries)
            {
                if (chartEntry.Timers.ClientBeginRequest.Ticks > 0 && chartEntry.Timers.ClientBeginRequest < earliestRequest) 
                    earliestRequest = chartEntry.Timers.ClientBeginRequest;

                if (chartEntry.Timers.ClientDoneResponse.Ticks > 0 && chartEntry.Timers.ClientDoneResponse > latestResponse) 
                    latestResponse = chartEntry.Timers.ClientDoneResponse;
            }

            // Fill in the deltas
            foreach (ChartEntry chartEntry in listEntries)
            {
                // Offsets are integer milliseconds after earliestRequest: a start 25,000,000 ticks
                // later gives 25,000,000 / 10,000 = 2500 ms. A zero-tick timer leaves its field
                // untouched, and renderers treat a zero iTTFBMS as having no first-byte marker.
                if (chartEntry.Timers.ClientBeginRequest.Ticks > 0)
                    chartEntry.iStartMS = (chartEntry.Timers.ClientBeginRequest.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond;

                if (chartEntry.Timers.ServerBeginResponse.Ticks > 0)
                    chartEntry.iTTFBMS = (chartEntry.Timers.ServerBeginResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond;

                if (chartEntry.Timers.ClientDoneResponse.Ticks > 0)
                    chartEntry.iFinishMS = (chartEntry.Timers.ClientDoneResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond;

            }
        }

        /// <summary>
        /// Redraws at the panel's new size; with auto-scale on, the time scale stretches to the new
        /// width.
        /// </summary>
        private void pnlChart_Resize(object sender, EventArgs e)
        {
            DrawReportFromData();
        }

        /// <summary>
        /// Redraws on toggle; each renderer receives the inverse of this check mark as its
        /// fixed-scale flag.
        /// </summary>
        void miAutoScale_CheckedChanged(object sender, EventArgs e)
        {
            DrawReportFromData();
        }

        /// <summary>
        /// Picks a renderer and swaps its bitmap into the picture box. Spans over ten days clear
        /// the chart instead; for scale, ten days is 864,000,000 ms, which at the fixed 0.06 pixels
        /// per ms would be about 51.8 million pixels.
        /// </summary>
        private void DrawReportFromData()
        {
            if (this._bIsClosing) return;

            try
            {
                if ((listEntries == null) || (listEntries.Count < 1) || (latestResponse.Ticks - earliestRequest.Ticks > ((Int64)10 * TimeSpan.TicksPerDay)))
                {
                    ClearReport();
                    return;
                }

                // Status text and hover state are reset because the new bitmap replaces every hit
                // rectangle.
                oView.sbpURI.Text = oView.sbpMIME.Text = oView.sbpSentSize.Text = oView.sbpRecSize.Text = String.Empty;
                oHoverEntry = null;

                int iImageHeight;
                // The starting width is the view width less 20 pixels, never below
                // MAGICS.ChartMinWidth; renderers may change it through the ref parameter and
                // report the height through the out parameter.
                int iImageWidth = Math.Max(oView.Width - 20, MAGICS.ChartMinWidth);
                System.Drawing.Bitmap oBmp;

                // Single Session Logic
                if ((listEntries.Count == 1) && (listEntries[0].oSession.Timers.ServerReads != null) && (listEntries[0].oSession.Timers.ServerReads.Count > 1)) {
                    // The single-session view is used only for exactly one entry whose session
                    // logged more than one server read; otherwise the fiddler.timeline.mode
                    // preference chooses: 1 for the client pipe map, 2 for the server pipe map,
                    // anything else for the waterfall.
                    oBmp = DrawSingleSession(!oView.miAutoScale.Checked, ref iImageWidth, out iImageHeight);
                }

                else switch (FiddlerApplication.Prefs.GetInt32Pref("fiddler.timeline.mode", 0)) {
                    case 1: oBmp = DrawClientPipeMap(!oView.miAutoScale.Checked, (latestResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond, ref iImageWidth, out iImageHeight); break;
                    case 2: oBmp = DrawServerPipeMap(!oView.miAutoScale.Checked, (latestResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond, ref iImageWidth, out iImageHeight); break;
                    default: oBmp = DrawWaterfall(!oView.miAutoScale.Checked, (latestResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond, ref iImageWidth, out iImageHeight); break;
                }

                // The picture box is sized to the bitmap dimensions the renderer reported.
                oView.pbChart.Size = new Size(iImageWidth, iImageHeight);
                // The previous chart is released as the new one replaces it.
                oView.pbChart.Image?.Dispose();
                oView.pbChart.Image = oBmp;
            }
            catch (Exception eX)
            {
                // Any failure while drawing is reported through Fiddler instead of being thrown
                // back into the event that triggered the redraw.
                FiddlerApplication.ReportException(eX, "Charting Failed");
            }
        }

        /// <summary>
        /// Returns the timeline image of a single session.
        /// </summary>      
        private Bitmap DrawSingleSession(bool bFixedScale, ref int iImageWidth, out int iImageHeight) {
            if ((listEntries == null) || (listEntries.Count < 1)) {
                iImageHeight = iImageWidth = 1;
                return null;
            }

            // The fixed scale here is 0.10 pixels per ms, wider than the 0.06 of the other charts.
            // The duration runs from Fiddler's request start to the server's response end; for
            // 2500 ms the fixed-scale width is the margins plus 250 pixels, or the current width
            // if larger.
            float scale = 0.10F;
            ChartEntry oEntry = listEntries[0];
            iImageHeight = 250;
            int iDuration = (int) ((oEntry.Timers.ServerDoneResponse.Ticks - oEntry.Timers.FiddlerBeginRequest.Ticks) / TimeSpan.TicksPerMillisecond);

            if (bFixedScale)
            {
                int ibmp_width = Math.Max(iImageWidth, MAGICS.URIWidth + MAGICS.LeftMarginWidth + MAGICS.RightMarginWidth + (int)(iDuration * scale));
                // Past 16000 pixels the fixed scale is dropped and the chart is fitted to the
                // current width instead.
                if (ibmp_width > 16000)
                    bFixedScale = false;
                else
                    iImageWidth = ibmp_width;
            }
            if (!bFixedScale)
            {
                // Fit scale divides the space left after the URI column and margins by the
                // duration, capped at 200 pixels per ms; 800 pixels for 2 ms gives 400, which is
                // cut to 200.
                scale = (float)(iImageWidth - MAGICS.URIWidth - MAGICS.LeftMarginWidth - MAGICS.RightMarginWidth) / iDuration;
                if (scale > 200) scale = 200;
            }

            Bitmap bmpOut = new Bitmap(iImageWidth, iImageHeight);
            using (System.Drawing.Graphics gDst = Graphics.FromImage(bmpOut))         
            {
                // Entire chart
                gDst.FillRectangle(Brushes.White, -1, -1, iImageWidth + 1, iImageHeight + 1);
                // The title starts 80 pixels left of centre, inside the band the mouse handlers
                // treat as the menu button.
                gDst.DrawString("Single Session Timeline", fontTitle, Brushes.Blue, iImageWidth / 2 - 80, 2);
                gDst.DrawLine(MAGICS.PenGrid, 10, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight,
                    iImageWidth, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight);
                gDst.DrawLine(MAGICS.PenGrid, 10, iImageHeight - MAGICS.FooterRowHeight,
                    iImageWidth, iImageHeight - MAGICS.FooterRowHeight);
                gDst.DrawLine(MAGICS.PenGrid, 10, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, 
                    10, iImageHeight - MAGICS.FooterRowHeight);

                Pen myPen = new Pen(Color.PowderBlue, 2);
                myPen.DashStyle = DashStyle.Dash;
                Rectangle rc = new Rectangle(2, 100 + MAGICS.TitleRowHeight+MAGICS.TimerRowHeight, iImageWidth - 20, 200);
                // Stored as this entry's hit rectangle so hovering over the lower area fills the
                // status bar for the session.
                oEntry.oDisplayRect = rc;

                // X positions are a millisecond offset times scale plus a 10-pixel inset and the
                // left margin; with no first-byte time the sending end is 0, and its green marker
                // is skipped below.
                long iLeftSendingEnd = oEntry.iTTFBMS > 0 ? (long)(oEntry.iTTFBMS * scale) + 10 + MAGICS.LeftMarginWidth : 0;       
                long iLeftRecStart = (long)((int)((oEntry.Timers.FiddlerGotResponseHeaders.Ticks - oEntry.Timers.FiddlerBeginRequest.Ticks) / TimeSpan.TicksPerMillisecond) * scale) + 10 + MAGICS.LeftMarginWidth;
                long iLeftRecEndX = (long)(oEntry.iFinishMS * scale) + 10 + MAGICS.LeftMarginWidth;

                // Draw session area
                gDst.FillRectangle(Brushes.AliceBlue, 
                    new System.Drawing.Rectangle(11 + MAGICS.LeftMarginWidth, 80, (int)iLeftRecEndX - MAGICS.LeftMarginWidth - 10, 99));

                // Draw data receiving area
                gDst.FillRectangle(Brushes.Aquamarine, new System.Drawing.Rectangle((int)iLeftSendingEnd, 80, 
                    (int)(iLeftRecStart - iLeftSendingEnd), 99));

                long iLeft2 = 0;
                using (System.Drawing.StringFormat drawFormat = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.FitBlackBox | System.Drawing.StringFormatFlags.NoWrap)) {
                    // Draw timeline (X-axis)
                    drawFormat.Alignment = System.Drawing.StringAlignment.Center;
                    drawFormat.LineAlignment = System.Drawing.StringAlignment.Far;
                    // limit is the time in ms that spans the image width. Labels are drawn every
                    // second while it is under 30,000 ms, otherwise only at multiples of 5 s,
                    // while grid lines stay at every second; at scale 0.10 and 1200 pixels, limit
                    // is 12,000, so 1s to 12s are labelled.
                    float limit = (float) iImageWidth / scale;      // # of X values needed to stretch to image size

                    for (int n = 1000; n <= limit; n += 1000)          // times 1000 because time is represented in milliseconds
                    {
                          iLeft2 = (long)(n * scale) + 10 + MAGICS.LeftMarginWidth;
                        if ((limit<30000) || (n%5000 == 0)) 
                                gDst.DrawString((n * 0.001) + "s", fontURI, Brushes.Gray, new Rectangle((int)iLeft2 - 20, MAGICS.TitleRowHeight, 40, MAGICS.TimerRowHeight), drawFormat);
                        gDst.DrawLine(Pens.LightGray, iLeft2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iLeft2, iImageHeight - MAGICS.FooterRowHeight);
                    }
                }
                // The line at y 180 is also the floor of the cumulative-bytes plot drawn below.
                int top = 180;
                // Draw dotted line to recieving area
                gDst.DrawLine(myPen, new System.Drawing.Point((10 + MAGICS.LeftMarginWidth), top), new System.Drawing.Point((int)iLeftSendingEnd, top));
                // Draw vertical markers above timeline
                System.Drawing.Pen p3 = new System.Drawing.Pen(Color.Green);
                // A green dotted marker at the first byte is drawn only when that time is known;
                // the blue one marks the finish.
                p3.DashStyle = DashStyle.Dot;
                System.Drawing.Pen p4 = new System.Drawing.Pen(Color.Blue);
                p4.DashStyle = DashStyle.Dot;
                if (iLeftSendingEnd > 0)
                gDst.DrawLine(p3, iLeftSendingEnd, top + 20, iLeftSendingEnd, top);
                gDst.DrawLine(p4, iLeftRecEndX, top + 20, iLeftRecEndX, top);
                // Pens made here are released explicitly; the shared Pens objects used elsewhere
                // are not disposed.
                myPen.Dispose(); p3.Dispose(); p4.Dispose();

                // Draw data recieved
                SessionTimers.NetTimestamps.NetTimestamp[] ndlTimes;
                // ToFoldedArray(5) supplies the read records to plot; each has a read time tsRead
                // and a byte count cbRead.
                ndlTimes = oEntry.oSession.Timers.ServerReads.ToFoldedArray(5);
                int iRecBytes = 0;
                // total bytes recieved
                foreach (SessionTimers.NetTimestamps.NetTimestamp nt in ndlTimes) { iRecBytes += nt.cbRead; }
                // A total below 1 is raised to 1 so the per-dot share never divides by zero.
                if (iRecBytes < 1) iRecBytes = 1;

                // Shifts read times so the first read lands at the first-byte offset, its x
                // becoming iTTFBMS times scale plus the inset and margin.
                long iNormalizedTime = oEntry.iTTFBMS - ndlTimes[0].tsRead; // shift down by the first time
                int iBytesTotalSoFar = 0;

                foreach (SessionTimers.NetTimestamps.NetTimestamp nt in ndlTimes) {
                    // Size is between 0 and 1 inclusive
                    iBytesTotalSoFar += nt.cbRead;
                    //Draw dots
                    // 1 is an offset to position the dot vertically around the line
                    int iLeftDot = 10 + MAGICS.LeftMarginWidth + (int)((nt.tsRead + iNormalizedTime) * scale) - 1;
                    // 100 is the height of the recieved line dot dataarea
                    int iTopDot = top - (int)(100 * ((float)iBytesTotalSoFar / (float)iRecBytes)) - 1;
                    // Each dot rises with the running share of bytes: after half of them it sits
                    // 50 pixels above the line at y 129, and after all of them at y 79.
                    Rectangle rcDot = new Rectangle(iLeftDot, iTopDot, 2, 2);
                    gDst.DrawEllipse(Pens.Red, rcDot);
                }

                // With fit scale and a duration under one second no second labels appear, so the
                // duration in ms is written at the top right instead.
                if ((bFixedScale == false) && (iDuration < 1000))
                {
                    // If we're not using a fixed scale, indicate the time scale on the graph
                    string strTimeLabel = iDuration.ToString() + " ms";
                    gDst.DrawString(strTimeLabel, fontURI, Brushes.Gray, iImageWidth - MAGICS.RightMarginWidth - gDst.MeasureString(strTimeLabel, fontURI).Width, MAGICS.TitleRowHeight);
                }
                
            }
            // The caller owns the bitmap; DrawReportFromData disposes it when the next chart
            // replaces it.
            return bmpOut;
            
        }

        /// <summary>
        /// Drops the data and the bitmap together, so the mouse handler sees a null list and the
        /// picture box never keeps a disposed image.
        /// </summary>
        private void ClearReport()
        {
            listEntries = null;
            oHoverEntry = null;
            oView.pbChart.Image?.Dispose();
            oView.pbChart.Image = null;
            oView.sbpURI.Text = oView.sbpMIME.Text = oView.sbpSentSize.Text = oView.sbpRecSize.Text = String.Empty;
        }

        /// <summary>
        /// Draws one row per entry in listEntries order: a right-aligned URI label, a lead-in line
        /// from time zero to the start, the transfer bar, connection reuse dots, a first-byte tick,
        /// a red cross when the connection closed and a status icon. Height is rows times RowHeight
        /// plus the title, timer and footer rows.
        /// </summary>
        private Bitmap DrawWaterfall(bool bFixedScale, long iMaxMS, ref int iImageWidth, out int iImageHeight)
        {
            if ((listEntries == null) || (listEntries.Count < 1))
            {
                iImageHeight = iImageWidth = 1;
                return null;
            }

            iImageHeight = (listEntries.Count * MAGICS.RowHeight) + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight
                 + MAGICS.FooterRowHeight;

            // Fixed scale is 0.06 pixels per ms, so a 10,000 ms span needs the margins plus 600
            // pixels; a total past 16,000 pixels falls back to fit scale.
            float scale = 0.06F;
            if (bFixedScale)
            {
                int ibmp_width = Math.Max(iImageWidth, MAGICS.URIWidth + MAGICS.LeftMarginWidth + MAGICS.RightMarginWidth + (int)(iMaxMS * scale));
                if (ibmp_width > 16000)
                    bFixedScale = false;
                else
                    iImageWidth = ibmp_width;
            }
            if (!bFixedScale)
            {
                 // Fit scale is capped at 100 pixels per ms. When every entry shares one instant,
                 // iMaxMS is 0 and the float division yields positive infinity if the available
                 // width is positive, which the cap turns into 100.
                 scale = (float)(iImageWidth - MAGICS.URIWidth - MAGICS.LeftMarginWidth - MAGICS.RightMarginWidth) / iMaxMS;
                if (scale > 100) scale = 100;
            }

            Bitmap bmpOut;
            System.Drawing.Graphics gDst;
            try
            {
                // If the bitmap or its graphics cannot be created, the user is told the requested
                // size and the method returns null with 1x1 dimensions, which callers must check.
                bmpOut = new System.Drawing.Bitmap(iImageWidth, iImageHeight);
                gDst = Graphics.FromImage(bmpOut);
            }
            catch (Exception eX)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Failed to create {0}x{1} chart.\n{2}", iImageWidth, iImageHeight,eX.ToString()), "Failed to create chart");
                iImageHeight = iImageWidth = 1;
                return null;
            }

            // Entire chart
            gDst.FillRectangle(Brushes.White, -1, -1, iImageWidth + 1, iImageHeight + 1);
            // Grid frame: lines under the timer row and above the footer, plus a vertical axis
            // just right of the URI column.
            gDst.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iImageWidth, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight);
            gDst.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight, iImageWidth, iImageHeight - MAGICS.FooterRowHeight);
            gDst.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight);


            // Draw Overall Timeline (X-axis)
            long iLeft = 0;
            using (System.Drawing.StringFormat drawFormat = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.FitBlackBox | System.Drawing.StringFormatFlags.NoWrap)) {
                drawFormat.Alignment = System.Drawing.StringAlignment.Center;
                drawFormat.LineAlignment = System.Drawing.StringAlignment.Far;
                float limit = (float) iImageWidth / scale;     // # of X values needed to stretch to image size

                for (int n = 1000; n <= limit; n += 1000) // times 1000 because time is represented in milliseconds
                {
                    // Ticks share the bars' origin of URI column plus left margin, so a bar
                    // starting at 1000 ms lines up with the 1s tick.
                    iLeft = (long)(n * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
                    if ((limit < 30000) || (n % 5000 == 0))
                        gDst.DrawString((n * 0.001) + "s", fontURI, Brushes.Gray, new Rectangle((int)(iLeft - 20), MAGICS.TitleRowHeight, 40, MAGICS.TimerRowHeight), drawFormat);

                    gDst.DrawLine(Pens.LightGray, iLeft, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iLeft, iImageHeight - MAGICS.FooterRowHeight);
                }
            }

            StringFormat fmtRight = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap);
            fmtRight.Alignment = StringAlignment.Far; fmtRight.LineAlignment = StringAlignment.Center;
            // rcRow is the label box and top the bar position for the same row; both start 2
            // pixels below the timer row and advance together by RowHeight.
            Rectangle rcRow = new Rectangle(2, 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth, MAGICS.RowHeight);
            int top = 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight;
            Pen myPen = new Pen(Color.PowderBlue);
            myPen.DashStyle = DashStyle.Dash;

            Pen p2 = new Pen(Color.DarkKhaki);
            p2.DashStyle = DashStyle.Dot;
            // Rows alternate between the dashed PowderBlue and dotted DarkKhaki lead-in pens so
            // neighbouring rows can be told apart.
            bool bLightBackground = false;
            foreach (ChartEntry ceSession in listEntries)
            {
                ceSession.oDisplayRect = rcRow;
                // The hit rectangle is widened to the full image width, so hovering anywhere on a
                // row, label included, picks that session.
                ceSession.oDisplayRect.Width = iImageWidth;
                
                // Only the last path segment is shown, as produced by GetDisplayURI.
                string strDisplayURI = GetDisplayURI(ceSession.sURI);

                // NOTE: Available extra space is located between rcRow.Top and rcRow.Bottom
                gDst.DrawString(strDisplayURI, fontURI, ceSession.bWasConditional ? Brushes.Green : Brushes.Black, rcRow, fmtRight);

                long leftStart = (long)(ceSession.iStartMS * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
                long leftResponding = ceSession.iTTFBMS > 0 ? (long)(ceSession.iTTFBMS * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth : 0;
                long leftFinish = (long)(ceSession.iFinishMS * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
                // A finish offset earlier than the start is clamped so the bar is never negative;
                // it is then one pixel wide because the fill adds 1.
                if (leftFinish < leftStart) leftFinish = leftStart;

                Brush transferBrush = ChooseTransferBrush(ceSession);

                // Draw connection reuse markers
                if (!ceSession.oSession.isFlagSet(SessionFlags.RequestGeneratedByFiddler))
                {
                    // Reuse dots sit 6 pixels left of the bar, the upper one for the client socket
                    // and the lower for the server socket, light green when reused and red when
                    // new. A side that Fiddler generated itself gets no dot.
                    Rectangle rcMarker = new Rectangle((int)leftStart - 6, top + 3, 3, 3);
                    gDst.DrawEllipse(ceSession.bWasClientSocketReused ? Pens.LightGreen : Pens.Red, rcMarker);
                }
                if (!ceSession.oSession.isFlagSet(SessionFlags.ResponseGeneratedByFiddler))
                {
                    Rectangle rcMarker = new Rectangle((int)leftStart - 6, top + 10, 3, 3);
                    gDst.DrawEllipse(ceSession.bWasServerSocketReused ? Pens.LightGreen : Pens.Red, rcMarker);
                }

                gDst.DrawLine(bLightBackground ? p2: myPen, new Point(MAGICS.URIWidth + MAGICS.LeftMarginWidth, top + 8), new Point((int)leftStart, top + 8));
                // The bar is 9 pixels tall starting at top + 4 and spans start to finish
                // inclusive; start 100 and finish 160 give a bar 61 pixels wide.
                gDst.FillRectangle(transferBrush, (float)leftStart, top + 4, 1 + leftFinish - leftStart, 9);
                // A hatched brush is made per entry; the solid ones are shared and stay.
                if (transferBrush is HatchBrush) transferBrush.Dispose();

                // The black tick marks the first response byte; a position of 0 means there was no
                // first-byte time.
                if (leftResponding > 0)
                    gDst.DrawLine(Pens.Black, leftResponding, top + 1, leftResponding, top + 15);
                if (ceSession.bWasClosed)
                {
                    // The red cross just after the bar marks a connection closed after this
                    // response, as computed into bWasClosed.
                    gDst.DrawLine(Pens.Red, new Point((int)leftFinish + 3, top + 6), new Point((int)leftFinish + 7, top + 10));
                    gDst.DrawLine(Pens.Red, new Point((int)leftFinish + 3, top + 10), new Point((int)leftFinish + 7, top + 6));
                }

                // Draw Session Icon
                Rectangle rcIcon = new Rectangle((int)leftFinish + 9, top, 16, 16);
                // Icons are chosen by first match: a Fiddler-generated response, then redirect
                // codes 301, 302, 303 and 307, then 304, then 401 or 403, then any other code of
                // 400 or above. All other codes get no icon.
                if (ceSession.oSession.isFlagSet(SessionFlags.ResponseGeneratedByFiddler))
                {
                    gDst.DrawImageUnscaledAndClipped(FiddlerApplication.UI.imglToolbar.Images[20], rcIcon);
                }
                else if (ceSession.iResponseCode == 301 || ceSession.iResponseCode == 302 || ceSession.iResponseCode == 303 || ceSession.iResponseCode == 307)
                {
                    gDst.DrawImageUnscaledAndClipped(FiddlerApplication.UI.imglSessionIcons.Images[10], rcIcon);
                }
                else if (ceSession.iResponseCode == 304)
                {
                    gDst.DrawImageUnscaledAndClipped(FiddlerApplication.UI.imglSessionIcons.Images[11], rcIcon);
                }
                else if (ceSession.iResponseCode == 401 || ceSession.iResponseCode == 403)
                {
                    gDst.DrawImageUnscaledAndClipped(FiddlerApplication.UI.imglSessionIcons.Images[15], rcIcon);
                }
                else if (ceSession.iResponseCode > 399)
                {
                    gDst.DrawImageUnscaledAndClipped(FiddlerApplication.UI.imglSessionIcons.Images[12], rcIcon);
                }

                // Row box and bar position advance together; if they fell out of step, labels,
                // bars and hit rectangles would no longer line up.
                top += MAGICS.RowHeight;
                rcRow.Y += MAGICS.RowHeight;
                bLightBackground = !bLightBackground;
            }

            // Drawn after the rows at width/2 - 80, inside the 80-pixel band the mouse handlers
            // treat as the mode menu button.
            gDst.DrawString("TRANSFER TIMELINE", fontTitle, Brushes.Blue, iImageWidth / 2 - 80, 2);
            if ((bFixedScale == false) && (iMaxMS < 1000))
            {
                // If we're not using a fixed scale, indicate the time scale on the graph
                string strTimeLabel = iMaxMS.ToString() + " ms";
                gDst.DrawString(strTimeLabel, fontURI, Brushes.Gray, iImageWidth - MAGICS.RightMarginWidth - gDst.MeasureString(strTimeLabel, fontURI).Width, MAGICS.TitleRowHeight);
            }

            // Graphics, pens and the format made in this call are released; the bitmap goes to the
            // caller, who displays or saves it and later disposes it.
            gDst.Dispose();
            myPen.Dispose(); p2.Dispose(); fmtRight.Dispose();
            return bmpOut;
        }

        /// <summary>
        /// Groups entries by client pipe key and draws one row per key with every bar of that group
        /// on it, so gaps and overlaps show how each client connection was used. Rows follow the
        /// dictionary's key enumeration; scale, grid and axis work as in DrawWaterfall.
        /// </summary>
        private Bitmap DrawClientPipeMap(bool bFixedScale, long iMaxMS, ref int iImageWidth, out int iImageHeight)
        {
            if ((listEntries==null) || ( listEntries.Count<1)) {
                iImageHeight = iImageWidth =  1;
                return null;
            }

            Dictionary<string, List<ChartEntry>> dictPipes = new Dictionary<string,List<ChartEntry>>();
            foreach (ChartEntry oE in listEntries)
            {
                // Entries join an existing list or start a new one; since listEntries is sorted,
                // each group keeps that order. Three sessions on client port 51000 and one on
                // 51001 give two rows.
                if (dictPipes.ContainsKey(oE.sClientPipeKey)) dictPipes[oE.sClientPipeKey].Add(oE);
                else
                {
                    dictPipes[oE.sClientPipeKey] = new List<ChartEntry>();
                    dictPipes[oE.sClientPipeKey].Add(oE);
                }
            }
            
            // Height counts distinct keys, not sessions.
            iImageHeight = (dictPipes.Keys.Count * MAGICS.RowHeight) + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight
                + MAGICS.FooterRowHeight;

            float scale = 0.06F;
            if (bFixedScale)
            {
                int ibmp_width = Math.Max(iImageWidth, MAGICS.URIWidth + MAGICS.LeftMarginWidth + MAGICS.RightMarginWidth + (int)(iMaxMS * scale));
                if (ibmp_width > 16000)
                    bFixedScale = false;
                else
                    iImageWidth = ibmp_width;
            }

            if (!bFixedScale)
            {
                scale = (float)(iImageWidth - MAGICS.URIWidth - MAGICS.LeftMarginWidth - MAGICS.RightMarginWidth) / iMaxMS;
                if (scale > 100) scale = 100;
            }

            Bitmap bmpOut;
            System.Drawing.Graphics gDst;
            try
            {
                bmpOut = new System.Drawing.Bitmap(iImageWidth, iImageHeight);
                gDst = Graphics.FromImage(bmpOut);
            }
            catch (Exception eX)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Failed to create {0}x{1} chart.\n{2}", iImageWidth, iImageHeight, eX.ToString()), "Failed to create chart");
                iImageHeight = iImageWidth = 1;
                return null;
            }

            // Entire chart
            gDst.FillRectangle(Brushes.White, -1, -1, iImageWidth + 1, iImageHeight + 1);
            gDst.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iImageWidth, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight);
            gDst.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight, iImageWidth, iImageHeight - MAGICS.FooterRowHeight);
            gDst.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight);

            // Draw Overall Timeline (X-axis)
            long iLeft = 0;
            using (System.Drawing.StringFormat drawFormat = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.FitBlackBox | System.Drawing.StringFormatFlags.NoWrap)) {
                drawFormat.Alignment = System.Drawing.StringAlignment.Center;
                drawFormat.LineAlignment = System.Drawing.StringAlignment.Far;
                float limit = (float) iImageWidth / scale;

                for (int n = 1000; n <= limit; n += 1000) // times 1000 because time is represented in milliseconds
                {
                    iLeft = (long)(n * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
                    if ((limit < 30000) || (n % 5000 == 0))
                        gDst.DrawString((n * 0.001) + "s", fontURI, Brushes.Gray, new Rectangle((int)iLeft - 20, MAGICS.TitleRowHeight, 40, MAGICS.TimerRowHeight), drawFormat);

                    gDst.DrawLine(Pens.LightGray, iLeft, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iLeft, iImageHeight - MAGICS.FooterRowHeight);
                }
            }

            StringFormat fmtRight = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap);
            fmtRight.Alignment = StringAlignment.Far; fmtRight.LineAlignment = StringAlignment.Center;
            Rectangle rcRow = new Rectangle(2, 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth, MAGICS.RowHeight);
            int top = 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight;
            Pen myPen = new Pen(Color.PowderBlue);
            myPen.DashStyle = DashStyle.Dash;

            Pen p2 = new Pen(Color.DarkKhaki);
            p2.DashStyle = DashStyle.Dot;
            bool bLightBackground = false;
            foreach (string strPipeName in dictPipes.Keys)
            {
                // Draw the label on the left
                gDst.DrawString(strPipeName, fontURI, Brushes.Black, rcRow, fmtRight);

                // Every session of this key is drawn on the same row at the same top, so later
                // bars paint over earlier ones where they overlap.
                foreach (ChartEntry oSess in dictPipes[strPipeName])
                {
                    long leftStart = (long)(oSess.iStartMS * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
                    long leftResponding = oSess.iTTFBMS > 0 ? (long)(oSess.iTTFBMS * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth : 0;
                    long leftFinish = (long)(oSess.iFinishMS * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;

                    if (leftFinish < leftStart)
                        leftFinish = leftStart;

                    Brush transferBrush = ChooseTransferBrush(oSess);

                    gDst.DrawLine(bLightBackground ? p2 : myPen, new Point(MAGICS.URIWidth + MAGICS.LeftMarginWidth, top + 8), new Point((int)leftStart, top + 8));
                    // The hit rectangle is just the bar on its row, so the gaps between bars and
                    // the row label match nothing when hovered.
                    oSess.oDisplayRect = new Rectangle((int)leftStart, rcRow.Top, 1 + (int)(leftFinish - leftStart), rcRow.Height);
                    gDst.FillRectangle(transferBrush, (float)leftStart, top + 4, 1 + leftFinish - leftStart, 9);
                    if (transferBrush is HatchBrush) transferBrush.Dispose();
                    if (leftResponding > 0)
                        gDst.DrawLine(Pens.Black, leftResponding, top + 1, leftResponding, top + 15);
                    if (oSess.bWasClosed)
                    {
                        gDst.DrawLine(Pens.Red, new Point((int)leftFinish + 3, top + 6), new Point((int)leftFinish + 7, top + 10));
                        gDst.DrawLine(Pens.Red, new Point((int)leftFinish + 3, top + 10), new Point((int)leftFinish + 7, top + 6));
                    }

                }

                top += MAGICS.RowHeight;
                rcRow.Y += MAGICS.RowHeight;
                bLightBackground = !bLightBackground;
            }

            gDst.DrawString("Client PipeMap", fontTitle, Brushes.Blue, iImageWidth / 2 - 80, 2);
            if ((bFixedScale == false) && (iMaxMS < 1000))
            {
                // If we're not using a fixed scale, indicate the time scale on the graph
                string strTimeLabel = iMaxMS.ToString() + " ms";
                gDst.DrawString(strTimeLabel, fontURI, Brushes.Gray, iImageWidth - MAGICS.RightMarginWidth - gDst.MeasureString(strTimeLabel, fontURI).Width, MAGICS.TitleRowHeight);
            }

            gDst.Dispose();
            myPen.Dispose(); p2.Dispose(); fmtRight.Dispose();
            return bmpOut;
        }

        /// <summary>
        /// Works as DrawClientPipeMap but groups by server pipe key, so each row is one egress port
        /// and host pair and sessions that share it share a row.
        /// </summary>
        private Bitmap DrawServerPipeMap(bool bFixedScale, long iMaxMS, ref int iImageWidth, out int iImageHeight)
        {
            if ((listEntries == null) || (listEntries.Count < 1))
            {
                iImageHeight = iImageWidth = 1;
                return null;
            }

            Dictionary<string, List<ChartEntry>> dictPipes = new Dictionary<string, List<ChartEntry>>();
            foreach (ChartEntry oE in listEntries)
            {
                if (dictPipes.ContainsKey(oE.sServerPipeKey)) dictPipes[oE.sServerPipeKey].Add(oE);
                else
                {
                    dictPipes[oE.sServerPipeKey] = new List<ChartEntry>();
                    dictPipes[oE.sServerPipeKey].Add(oE);
                }
            }

            // One row per distinct egress port and host pair.
            iImageHeight = (dictPipes.Keys.Count * MAGICS.RowHeight) + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight
                + MAGICS.FooterRowHeight;

            float scale = 0.06F;
            if (bFixedScale)
            {
                int ibmp_width = Math.Max(iImageWidth, MAGICS.URIWidth + MAGICS.LeftMarginWidth + MAGICS.RightMarginWidth + (int)(iMaxMS * scale));
                if (ibmp_width > 16000)
                    bFixedScale = false;
                else
                    iImageWidth = ibmp_width;
            }
            if (!bFixedScale)
            {
                scale = (float)(iImageWidth - MAGICS.URIWidth - MAGICS.LeftMarginWidth - MAGICS.RightMarginWidth) / iMaxMS;
                if (scale > 100) scale = 100;
            }

            Bitmap bmpOut;
            System.Drawing.Graphics gDst;
            try
            {
                bmpOut = new System.Drawing.Bitmap(iImageWidth, iImageHeight);
                gDst = Graphics.FromImage(bmpOut);
            }
            catch (Exception eX)
            {
                System.Windows.Forms.MessageBox.Show(String.Format("Failed to create {0}x{1} chart.\n{2}", iImageWidth, iImageHeight, eX.ToString()), "Failed to create chart");
                iImageHeight = iImageWidth = 1;
                return null;
            }

            // Entire chart
            gDst.FillRectangle(Brushes.White, -1, -1, iImageWidth + 1, iImageHeight + 1);
            gDst.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iImageWidth, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight);
            gDst.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight, iImageWidth, iImageHeight - MAGICS.FooterRowHeight);
            gDst.DrawLine(MAGICS.PenGrid, MAGICS.URIWidth + 2, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth + 2, iImageHeight - MAGICS.FooterRowHeight);

            // Draw Overall Timeline (X-axis)
            long iLeft = 0;
            using (System.Drawing.StringFormat drawFormat = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.FitBlackBox | System.Drawing.StringFormatFlags.NoWrap)) {
                drawFormat.Alignment = System.Drawing.StringAlignment.Center;
                drawFormat.LineAlignment = System.Drawing.StringAlignment.Far;
                float limit = (float) iImageWidth / scale;

                for (int n = 1000; n <= limit; n += 1000) // times 1000 because time is represented in milliseconds
                {
                    iLeft = (long)(n * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
                    if ((limit < 30000) || (n % 5000 == 0))
                        gDst.DrawString((n * 0.001) + "s", fontURI, Brushes.Gray, new Rectangle((int)iLeft - 20, MAGICS.TitleRowHeight, 40, MAGICS.TimerRowHeight), drawFormat);

                    gDst.DrawLine(Pens.LightGray, iLeft, MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, iLeft, iImageHeight - MAGICS.FooterRowHeight);
                }
            }

            StringFormat fmtRight = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap);
            fmtRight.Alignment = StringAlignment.Far; fmtRight.LineAlignment = StringAlignment.Center;
            Rectangle rcRow = new Rectangle(2, 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight, MAGICS.URIWidth, MAGICS.RowHeight);
            int top = 2 + MAGICS.TitleRowHeight + MAGICS.TimerRowHeight;
            Pen myPen = new Pen(Color.PowderBlue);
            myPen.DashStyle = DashStyle.Dash;

            Pen p2 = new Pen(Color.DarkKhaki);
            p2.DashStyle = DashStyle.Dot;
            bool bLightBackground = false;

            foreach (string strPipeName in dictPipes.Keys)
            {
                // Draw the label on the left
                gDst.DrawString(strPipeName, fontURI, Brushes.Black, rcRow, fmtRight);

                foreach (ChartEntry oSess in dictPipes[strPipeName])
                {
                    long leftStart = (long)(oSess.iStartMS * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;
                    long leftResponding = oSess.iTTFBMS > 0 ? (long)(oSess.iTTFBMS * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth : 0;
                    long leftFinish = (long)(oSess.iFinishMS * scale) + MAGICS.URIWidth + MAGICS.LeftMarginWidth;

                    if (leftFinish < leftStart)
                        leftFinish = leftStart;

                    Brush transferBrush = ChooseTransferBrush(oSess);

                    gDst.DrawLine(bLightBackground ? p2 : myPen, new Point(MAGICS.URIWidth + MAGICS.LeftMarginWidth, top + 8), new Point((int)leftStart, top + 8));
                    // As in the client map, only the bar itself is hit-tested.
                    oSess.oDisplayRect = new Rectangle((int)leftStart, rcRow.Top, 1 + (int)(leftFinish - leftStart), rcRow.Height);
                    gDst.FillRectangle(transferBrush, (float)leftStart, top + 4, 1 + leftFinish - leftStart, 9);
                    if (transferBrush is HatchBrush) transferBrush.Dispose();
                    if (leftResponding > 0)
                        gDst.DrawLine(Pens.Black, leftResponding, top + 1, leftResponding, top + 15);
                    if (oSess.bWasClosed)
                    {
                        gDst.DrawLine(Pens.Red, new Point((int)leftFinish + 3, top + 6), new Point((int)leftFinish + 7, top + 10));
                        gDst.DrawLine(Pens.Red, new Point((int)leftFinish + 3, top + 10), new Point((int)leftFinish + 7, top + 6));
                    }

                }

                top += MAGICS.RowHeight;
                rcRow.Y += MAGICS.RowHeight;
                bLightBackground = !bLightBackground;

            }

            gDst.DrawString("Server PipeMap", fontTitle, Brushes.Blue, iImageWidth / 2 - 80, 2);
            if ((bFixedScale == false) && (iMaxMS < 1000))
            {
                // If we're not using a fixed scale, indicate the time scale on the graph
                string strTimeLabel = iMaxMS.ToString() + " ms";
                gDst.DrawString(strTimeLabel, fontURI, Brushes.Gray, iImageWidth - MAGICS.RightMarginWidth - gDst.MeasureString(strTimeLabel, fontURI).Width, MAGICS.TitleRowHeight);
            }

            gDst.Dispose();
            myPen.Dispose(); p2.Dispose(); fmtRight.Dispose();
            return bmpOut;
        }

        /// <summary>
        /// Colour comes from the MIME type prefix, ignoring case: images light green, the three
        /// JavaScript types dark green, text/css purple, anything else blue. Buffered responses get
        /// a new hatched brush in that colour over white, which the caller must dispose; streamed
        /// responses get the shared solid brush, which must not be disposed.
        /// </summary>
        private static Brush ChooseTransferBrush(ChartEntry oEntry)
        {
            
            bool bBuffered = oEntry.bWasBuffered;
            // A missing type becomes empty so StartsWith never runs on null and the default blue
            // applies.
            string sMIMEType = oEntry.sMIMEType ?? String.Empty;
            Brush myBrush;

            if (sMIMEType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                myBrush = bBuffered ? new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.NarrowHorizontal, Color.LightGreen, Color.White) : Brushes.LightGreen;
            }
            else if (sMIMEType.StartsWith("application/x-javascript", StringComparison.OrdinalIgnoreCase) || sMIMEType.StartsWith("application/javascript", StringComparison.OrdinalIgnoreCase) || sMIMEType.StartsWith("text/javascript", StringComparison.OrdinalIgnoreCase))
            {
                myBrush = bBuffered ? new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.NarrowHorizontal, Color.DarkGreen, Color.White) : Brushes.DarkGreen;
            }
            else if (sMIMEType.StartsWith("text/css", StringComparison.OrdinalIgnoreCase))
            {
                myBrush = bBuffered ? new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.NarrowHorizontal, Color.Purple, Color.White) : Brushes.Purple;
            }
            else
            {
                myBrush = bBuffered ? new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.NarrowHorizontal, Color.Blue, Color.White) : Brushes.Blue;
            }

            return myBrush;
        }

        private static string GetDisplayURI(string sResult)
        {
            sResult = Utilities.TrimAfter(sResult, '?');
            string strLast = Utilities.TrimBeforeLast(sResult, '/');
            // The length test keeps the fallback from running on very short strings such as a bare
            // slash.
            if ((strLast.Length < 1) && (sResult.Length > 2))
                strLast = Utilities.TrimBeforeLast(Utilities.TrimTo(sResult, sResult.Length - 1), '/') + '/';
            return strLast;
        }

        /// <summary>
        /// Handles CHARTALL and CHARTSELECTED, each taking a width in pixels and a PNG file name,
        /// and returns true for them even after a syntax message; any other command returns false.
        /// Both recalculate from scratch, replacing the tab's entries, and always use the waterfall
        /// renderer.
        /// </summary>
        bool Fiddler.IHandleExecAction.OnExecAction(string sCommand)
        {
            string[] argPieces = Utilities.Parameterize(sCommand);
            int iWidth;
            int iHeight;

            // Command names match ignoring case.
            if (String.Compare(argPieces[0], "CHARTALL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (argPieces.Length != 3)
                {
                    System.Windows.Forms.MessageBox.Show("Proper syntax:\n\n\tCHARTALL <width in PX> <filename.png>", "Incorrect Syntax");
                    return true;
                }

                // The view must exist because the shared status panes are reset below and
                // ClearReport touches the picture box.
                EnsureView();
                // All sessions are charted here without the session limit that CalculateTimeline
                // applies.
                InternalCalcTimeline(FiddlerApplication.UI.GetAllSessions());
                if ((listEntries == null) || (listEntries.Count < 1) || (latestResponse.Ticks - earliestRequest.Ticks > ((Int64) 10 * TimeSpan.TicksPerDay)))
                {
                    ClearReport();
                    FiddlerApplication.UI.sbpInfo.Text = "No chart to save.";
                    return true;
                }

                oView.sbpURI.Text = oView.sbpMIME.Text = oView.sbpSentSize.Text = oView.sbpRecSize.Text = String.Empty;
                oHoverEntry = null;

                // A width below 1 asks for fixed scale and DrawWaterfall widens it to fit, so 0
                // with a 10,000 ms span becomes the margins plus 600 pixels; a positive width uses
                // fit scale at that width.
                iWidth = int.Parse(argPieces[1]);
                Bitmap bmpTemp = DrawWaterfall((iWidth<1), (latestResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond, 
                    ref iWidth, out iHeight);
                
                // Null when the bitmap could not be made; DrawWaterfall has shown why.
                if (bmpTemp == null) return true;
                // The PNG goes to the given path and the bitmap is disposed straight after; the
                // tab's picture box is left as it was.
                bmpTemp.Save(argPieces[2], ImageFormat.Png);
                bmpTemp.Dispose();
                FiddlerApplication.UI.sbpInfo.Text = "Saved chart to " + argPieces[2];
                return true;
            }

            if (String.Compare(argPieces[0], "CHARTSELECTED", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (argPieces.Length != 3)
                {
                    System.Windows.Forms.MessageBox.Show("Proper syntax:\n\n\tCHARTSELECTED <width in PX> <filename.png>", "Incorrect Syntax");
                    return true;
                }

                EnsureView();
                // Same as CHARTALL, but over the sessions selected in the session list.
                InternalCalcTimeline(FiddlerApplication.UI.GetSelectedSessions());
                if ((listEntries == null) || (listEntries.Count < 1) || (latestResponse.Ticks - earliestRequest.Ticks) > ((Int64) 10 * TimeSpan.TicksPerDay))
                {
                    ClearReport();
                    FiddlerApplication.UI.sbpInfo.Text = "No chart to save.";
                    return true;
                }

                oView.sbpURI.Text = oView.sbpMIME.Text = oView.sbpSentSize.Text = oView.sbpRecSize.Text = String.Empty;
                oHoverEntry = null;

                iWidth = int.Parse(argPieces[1]);
                Bitmap bmpTemp = DrawWaterfall((iWidth<1), (latestResponse.Ticks - earliestRequest.Ticks) / TimeSpan.TicksPerMillisecond, 
                    ref iWidth, out iHeight);
                if (bmpTemp == null) return true;
                bmpTemp.Save(argPieces[2], ImageFormat.Png);
                bmpTemp.Dispose();

                FiddlerApplication.UI.sbpInfo.Text = "Saved chart to " + argPieces[2];
                return true;
            }
            // Any other command is not handled here.
            return false;
        }
    }
}
