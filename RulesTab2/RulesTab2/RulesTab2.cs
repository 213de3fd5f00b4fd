/*
 * Adds a "FiddlerScript" tab to Fiddler's views, but builds the rules editor only the first time
 * that tab is selected. OnLoad must run first: it creates the tab page and the "Loading..." label,
 * and registers the tab-change handler that EnsureReady later removes. Once the editor exists, it
 * reloads the script before each rules compile. On a compile failure it jumps to the failing line.
 * Font-size preference changes are applied to the editor only after it has been built.
 */
using System;
using System.Windows.Forms;
using Fiddler;

namespace RulesTab2
{
    public class RulesTab2 : IFiddlerExtension
    {
        TabPage myTabPage;
        Label lblLoading;
        /// <summary>
        /// Stays null until the tab is first shown, and its null check is how the code tells
        /// whether setup has run.
        /// </summary>
        RulesEditor oEditor;
        /// <summary>
        /// Kept in a field so that EnsureReady can unsubscribe the same delegate instance that
        /// OnLoad added.
        /// </summary>
        EventHandler tabActivateHandler;

        public RulesTab2()
        {
        }

        private void EnsureReady()
        {
            if (null != oEditor) return;

            // After the first build there is nothing left to do on tab changes, so the handler
            // stops listening.
            FiddlerApplication.UI.tabsViews.SelectedIndexChanged -= tabActivateHandler;

            // Repaints the label at once so "Loading..." shows before the editor is constructed on
            // the UI thread.
            lblLoading.Refresh();
            oEditor = new RulesEditor();

             // Assign font from CONFIG if they vary
            if (Fiddler.CONFIG.flFontSize != oEditor.Font.Size)
            {
                oEditor.Font = new System.Drawing.Font(oEditor.Font.FontFamily, Fiddler.CONFIG.flFontSize);
                oEditor.txtScript.Font = new System.Drawing.Font(oEditor.txtScript.Font.FontFamily, Fiddler.CONFIG.flFontSize);
            }

            myTabPage.Controls.Add(oEditor);
            oEditor.Dock = DockStyle.Fill; 

            // With no scriptRules, neither compile handler is attached, so the editor is never
            // reloaded and compile errors never jump to a line.
            if (null != FiddlerApplication.scriptRules)
            {
                FiddlerApplication.scriptRules.BeforeRulesCompile += new Fiddler.RulesBeforeCompileHandler(scriptRules_BeforeRulesCompile);
                FiddlerApplication.scriptRules.RulesCompileFailed += new Fiddler.RulesCompileFailedHandler(scriptRules_RulesCompileFailed);
            }
            else
            {
                MessageBox.Show("FiddlerScript is disabled in this instance of Fiddler.", "Warning");
            }

            lblLoading.Visible = false;
        }

        #region Fiddler Ext

        public void OnLoad()
        {
            myTabPage = new TabPage("FiddlerScript");
            myTabPage.ImageIndex = 6;

            lblLoading = new Label();
            lblLoading.Size = new System.Drawing.Size(150, 25);
            lblLoading.ForeColor = System.Drawing.Color.Red;
            lblLoading.Font = new System.Drawing.Font("Tahoma", 10);
            lblLoading.Location = new System.Drawing.Point(5, 5);
            lblLoading.Text = "Loading...";
            myTabPage.Controls.Add(lblLoading);

            Fiddler.FiddlerApplication.UI.tabsViews.TabPages.Add(myTabPage);

            // Initialize the editor only once the tab has been viewed.
            tabActivateHandler = new System.EventHandler(tabsViews_SelectedIndexChanged);
            Fiddler.FiddlerApplication.UI.tabsViews.SelectedIndexChanged += tabActivateHandler;

            // This is registered before any editor exists, so OnPrefChange has to cope with
            // oEditor being null.
            Fiddler.FiddlerApplication.Prefs.AddWatcher("fiddler.ui.font.size",
                new EventHandler<Fiddler.PrefChangeEventArgs>(OnPrefChange));
        }

        #region Prefs.( Text Watching )
        void OnPrefChange(object sender, Fiddler.PrefChangeEventArgs oPCE)
        {
            if (oPCE.PrefName == "fiddler.ui.font.size")
            {
                // A change made before the editor is built is skipped here; EnsureReady reads
                // CONFIG.flFontSize when it creates the editor.
                if (null == oEditor) return;
                oEditor.Font = new System.Drawing.Font(oEditor.Font.FontFamily, Fiddler.CONFIG.flFontSize);
                oEditor.txtScript.Font = new System.Drawing.Font(oEditor.txtScript.Font.FontFamily, Fiddler.CONFIG.flFontSize);
            }
        }
        #endregion Prefs.( Text Watching )

        #region Fiddler.tabsViews.SelectedIndexChanged

        private void tabsViews_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (Fiddler.FiddlerApplication.isClosing) return;
            if (FiddlerApplication.UI.tabsViews.SelectedTab == myTabPage)
            {
                EnsureReady();
            }
        }

        #endregion Fiddler.tabsViews.SelectedIndexChanged

        public void OnBeforeUnload()
        {
        }

        #endregion

        /// <summary>
        /// This handler is attached only after oEditor has been assigned, so oEditor is non-null
        /// here.
        /// </summary>
        private void scriptRules_BeforeRulesCompile(string sFilename)
        {
            oEditor.ReloadScript(sFilename);
        }

        void scriptRules_RulesCompileFailed(string sDescription, int iLine, int iStartColumn, int iEndColumn)
        {
            // Selecting the tab raises SelectedIndexChanged, but EnsureReady returns at once
            // because the editor already exists.
            FiddlerApplication.UI.tabsViews.SelectedTab = myTabPage;
            // The expand and the move are batched inside one update. The finally block makes sure
            // EndUpdate runs even if one of them throws.
            oEditor.txtScript.Source.BeginUpdate();
            try
            {
                oEditor.txtScript.Outlining.FullExpand();
                oEditor.txtScript.MoveToLine(iLine - 1 /* Core takes a zero-based line number; we use 1-based*/);
                oEditor.txtScript.Source.State |= (QWhale.Editor.TextSource.NotifyState)262144;
            }
            finally
            {
                oEditor.txtScript.Source.EndUpdate();
            }
            // Runs after EndUpdate and selects the line the caret was just moved to.
            oEditor.txtScript.Selection.SelectLine(); // Highlight

            MessageBox.Show("Compiler error on line: " + iLine + "\n\n" + sDescription, "FiddlerScript Error");
        }
    }
}
