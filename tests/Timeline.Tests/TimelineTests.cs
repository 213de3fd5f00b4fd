/*
 * Tests the Timeline add-in against a real viewer window, with a new window for each test.
 * LoadAddin loads the built add-in from the repository's output folder and opens its tab, and
 * MakeSession and Select add sessions and select them. The Find helpers and HoverRow read back the
 * chart picture, the help label and the status bar. The tests check the chart size, the file
 * written by the CHARTALL action, the help text for an empty or too large selection, and the row
 * order and hover text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Fiddler;
using Xunit;

namespace Timeline.Tests
{
    public class TimelineTests : IDisposable
    {
        private readonly frmViewer oViewer;
        private object oTimeline;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own shown viewer, set
        /// as the application's UI.
        /// </summary>
        public TimelineTests()
        {
            oViewer = new frmViewer();
            FiddlerApplication.UI = oViewer;
            oViewer.Show();
        }

        public void Dispose()
        {
            oViewer.Dispose();
            // Clearing the session limit keeps the value set by one test from reaching the next.
            FiddlerApplication.Prefs.SetStringPref("fiddler.timeline.SessionLimit", null);
        }

        /// <summary>Loads the add-in from out/Fiddler/Scripts the way the host does, and shows its tab.</summary>
        private void LoadAddin()
        {
            // Walks up from the test's base directory to the folder holding the solution file,
            // which is where the out folder lives.
            DirectoryInfo di = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(di.FullName, "FiddlerOrchestra.slnx"))) di = di.Parent;
            Assembly a = Assembly.LoadFrom(Path.Combine(di.FullName, "out", "Fiddler", "Scripts", "Timeline.dll"));
            // Exactly one exported type must implement IFiddlerExtension, or Single throws.
            Type t = a.GetExportedTypes().Single(x => typeof(IFiddlerExtension).IsAssignableFrom(x));
            oTimeline = Activator.CreateInstance(t);
            ((IFiddlerExtension)oTimeline).OnLoad();
            oViewer.tabsViews.SelectedIndex = oViewer.tabsViews.TabPages.Count - 1;
            Application.DoEvents();
        }

        private static Session MakeSession(string sPath, string sContentType)
        {
            string sResponse = "HTTP/1.1 200 OK\r\nContent-Type: " + sContentType + "\r\nContent-Length: 2\r\n\r\nok";
            return new Session(Encoding.ASCII.GetBytes("GET " + sPath + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"), Encoding.ASCII.GetBytes(sResponse));
        }

        private void Select(params Session[] arrSessions)
        {
            // All sessions are added before any is selected, so each ViewItem is touched only
            // after its session has been added.
            foreach (Session oS in arrSessions) oViewer.addSession(oS);
            foreach (Session oS in arrSessions) oS.ViewItem.Selected = true;
            Application.DoEvents();
        }

        private T Find<T>() where T : Control
        {
            return Find<T>(oViewer.tabsViews.SelectedTab);
        }

        /// <summary>
        /// Searches depth-first in control order: a child of type T is returned before its own
        /// children are searched, and null means no match anywhere.
        /// </summary>
        private static T Find<T>(Control c) where T : Control
        {
            foreach (Control oChild in c.Controls)
            {
                T oFound = oChild as T ?? Find<T>(oChild);
                if (oFound != null) return oFound;
            }
            return null;
        }

        private string HoverRow(int iRow)
        {
            PictureBox pb = Find<PictureBox>();
            MethodInfo mi = typeof(Control).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic);
            // Calls the protected OnMouseMove directly. y = 45 + 20 × row lands inside the row,
            // for example 65 for row 1, matching the 20-pixel rows that the size test counts.
            mi.Invoke(pb, new object[] { new MouseEventArgs(MouseButtons.None, 0, 200, 45 + 20 * iRow, 0) });
            StatusBar sb = Find<StatusBar>();
            return sb.Panels[0].Text + "|" + sb.Panels[1].Text;
        }

        [Fact]
        public void Selection_GivesAWaterfallOfOneRowPerSessionAcrossTheView()
        {
            LoadAddin();
            Select(MakeSession("/a.css", "text/css"), MakeSession("/b.js", "text/javascript"));
            PictureBox pb = Find<PictureBox>();
            UserControl oView = Find<UserControl>();
            // Expected size: the view width less 20 but at least 400 wide, and 20 pixels per row
            // plus 60 high, which gives 100 for two sessions.
            Size sz = new Size(Math.Max(oView.Width - 20, 400), 2 * 20 + 60);
            Assert.Equal(sz, pb.Size);
            Assert.Equal(sz, pb.Image.Size);
            Assert.False(Find<Label>().Visible);
        }

        [Fact]
        public void ChartAll_WritesAPngOfTheRequestedWidth()
        {
            LoadAddin();
            oViewer.addSession(MakeSession("/a.html", "text/html"));
            string sFile = Path.Combine(Path.GetTempPath(), "timeline-test-" + Guid.NewGuid() + ".png");
            try
            {
                // The file path is quoted inside the action string; one session gives a 640 × 80
                // image, that is 20 + 60 high.
                Assert.True(((IHandleExecAction)oTimeline).OnExecAction("CHARTALL 640 \"" + sFile + "\""));
                using (Image img = Image.FromFile(sFile)) Assert.Equal(new Size(640, 80), img.Size);
                Assert.Equal("Saved chart to " + sFile, oViewer.sbpInfo.Text);
            }
            finally
            {
                File.Delete(sFile);
            }
        }

        [Fact]
        public void ClearedSelection_ShowsTheHelpTextInsteadOfAChart()
        {
            LoadAddin();
            Session oS = MakeSession("/a", "text/plain");
            Select(oS);
            oS.ViewItem.Selected = false;
            Application.DoEvents();
            Assert.True(Find<Label>().Visible);
            Assert.Equal("Select one or more sessions...", Find<Label>().Text);
            Assert.Null(Find<PictureBox>().Image);
        }

        [Fact]
        public void MoreSessionsThanTheLimit_ShowsTheHelpTextInsteadOfAChart()
        {
            // The limit is set before the add-in loads; three sessions then exceed a limit of two.
            FiddlerApplication.Prefs.SetStringPref("fiddler.timeline.SessionLimit", "2");
            LoadAddin();
            Select(MakeSession("/1", "text/plain"), MakeSession("/2", "text/plain"), MakeSession("/3", "text/plain"));
            Assert.True(Find<Label>().Visible);
            Assert.Equal("Please select fewer than 2 Sessions...", Find<Label>().Text);
            Assert.Null(Find<PictureBox>().Image);
        }

        [Fact]
        public void Rows_AreInSessionIdOrder_AndHoverShowsTheMimeTypeWithoutParameters()
        {
            LoadAddin();
            Session oFirst = MakeSession("/first", "Text/HTML; charset=UTF-8");
            Session oSecond = MakeSession("/second", "image/png");
            // The sessions are selected in reverse creation order, yet the rows follow session
            // ids. The hover text drops the charset and lowercases Text/HTML.
            Select(oSecond, oFirst);
            Assert.Equal("[" + oFirst.id + "] http://127.0.0.1/first|text/html", HoverRow(0));
            Assert.Equal("[" + oSecond.id + "] http://127.0.0.1/second|image/png", HoverRow(1));
        }
    }
}
