/*
 * Shows an HTTP response body as syntax-highlighted, editable text in an inspector tab, following
 * the same flow as the request inspector. AddToTab adds only a loading label, and the first body
 * assignment calls EnsureReady to build the viewer. That step then applies the stored font size
 * and read-only state. Headers must be set before the body, whose setter uses the saved content
 * type and headers to pick a lexer and an encoding. UI access is guarded by isUIReady, which
 * requires both the viewer and its document, and the body getter re-encodes the edited text with
 * the recorded encoding.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QWhale.Editor.TextSource;
using QWhale.Syntax;
using QWhale.Syntax.Lexer;
using System.IO;
using Fiddler;

namespace SyntaxView
{
    // Inspector2 provides methods ScoreForContentType and SetFontSize.
    public class ResponseSyntaxView: Inspector2, IResponseInspector2
    {
        /// <summary>
        /// Created in AddToTab and hidden by EnsureReady; calling the body setter or Clear before
        /// AddToTab would dereference it while it is null.
        /// </summary>
        private Label lblLoading;
        private TabPage myTabPage;
        /// <summary>
        /// Null until the first body assignment, which is what isUIReady and most members check
        /// before touching the editor.
        /// </summary>
        private global::SyntaxView.SyntaxViewer myView;

        // Used to temporarily hold values until the UI is initialized.
        private string _sContentType; // lower-cased value of the Content-Type header
        /// <summary>
        /// Compared by reference in the headers setter and handed to the encoding lookup when a
        /// body arrives.
        /// </summary>
        private HTTPHeaders oHeaders;
        /// <summary>
        /// Last encoding used to decode a body; the getter re-encodes with it, or with UTF-8 while
        /// it is null.
        /// </summary>
        private System.Text.Encoding oEncoding;

        // Used when re-assigning this body during updates
        private bool bKeepScrollPosition;

        // UI framework calls this to request a font zoom level change
        public override void SetFontSize(float flSizeInPoints) 
        {
            // Ignored until a viewer exists; EnsureReady later applies CONFIG.flFontSize.
            if (null != myView)
            {
                if ((null != myView.synDoc) && (null != myView.synDoc.Font))
                {
                    // The family is kept, but the style is always reset to regular and the size is
                    // taken in points.
                    myView.synDoc.Font = new Font(myView.synDoc.Font.FontFamily, flSizeInPoints, FontStyle.Regular, GraphicsUnit.Point);
                }
            }
        }
        
        /// <summary>
        /// True only when both the viewer and its document exist; the request inspector checks the
        /// viewer alone.
        /// </summary>
        private bool isUIReady
        {
            get { return ((null != myView) && (null != myView.synDoc)); }
        }

        /// <summary>
        /// Runs its setup only on the first call. The viewer is created before SetFontSize and
        /// UpdateUIReadonlyState, since both do nothing while it is missing.
        /// </summary>
        private void EnsureReady()
        {
            // If it's initialized, we're good to go.
            if (null != myView) return;

            // Forces an immediate repaint so the placeholder text shows while the viewer is
            // constructed.
            lblLoading.Refresh();

            // Create the UI...
            myView = new global::SyntaxView.SyntaxViewer();
            
            // Ensure that the desired font size is applied
            SetFontSize(Fiddler.CONFIG.flFontSize);

            // Add it to the TabPage
            myTabPage.Controls.Add(myView);
            myView.Dock = DockStyle.Fill;
            // Double-clicking the caret-position label shows the current content type and
            // encoding.
            myView.lblCaretPosition.DoubleClick += new EventHandler(lblCaretPosition_DoubleClick);

            // Sync the UI to any externally-set UI state...
            UpdateUIReadonlyState();

            // Hide the "Loading" label. We're good to go.
            lblLoading.Visible = false;
        }

        private void lblCaretPosition_DoubleClick(object sender, EventArgs e)
        {
            // Missing values concatenate as empty text, so the box can show just a blank line.
            MessageBox.Show(_sContentType + "\r\n" + ((null != oEncoding) ? oEncoding.ToString() : String.Empty));
        }

        #region IInspector Interface (Used by all Inspectors)
        /// <summary>
        /// Stores the tab and adds a placeholder label; the viewer itself waits for EnsureReady.
        /// </summary>
        public override void AddToTab(TabPage o)
        {
            myTabPage = o;
            myTabPage.Text = "SyntaxView";

            // Add a simple Loading... label
            lblLoading = new Label();
            lblLoading.Size = new Size(150, 25);
            lblLoading.ForeColor = Color.Red;
            lblLoading.Font = new Font("Tahoma", 10.0f);
            lblLoading.Location = new Point(0,0);
            lblLoading.Text = "Loading...";
            myTabPage.Controls.Add(lblLoading);
        }

        /// <summary>
        /// Uses exact, case-sensitive matches on the full string: "text/css" scores 80, but
        /// "text/css; charset=utf-8" or "application/json" score 0.
        /// </summary>
        public override int ScoreForContentType(string sMIMEType)
        {
            switch (sMIMEType)
            {
                case "text/css":
                case "text/vbs":
                case "text/html":
                case "application/x-javascript":
                case "text/ecmascript":
                case "text/javascript":
                case "application/ecmascript":
                case "application/javascript":
                case "text/x-javascript":
                case "text/jscript":
                case "text/vbscript":
                case "image/svg+xml":
                    return 80;
            }
            return 0;
        }

        public override int GetOrder()
        {
            return -375;
        }
        #endregion IInspector Interface

        #region IBaseInspector2 Interface
        /// <summary>
        /// Reports not-dirty when the UI is not ready; if reading Modified throws, the error is
        /// reported to the host and false is returned.
        /// </summary>
        public bool bDirty
        {
            get
            {
                try
                {
                    if (!isUIReady) return false;
                    return myView.synDoc.Modified;
                }
                catch (Exception eX)
                {
                    FiddlerApplication.ReportException(eX, "SyntaxView error");
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns false when there is nothing to reset, and true after the Modified flag is
        /// cleared.
        /// </summary>
        public override bool UnsetDirtyFlag()
        {
            if (!isUIReady) return false; 
            myView.synDoc.Modified = false;
            return true;
        }
        #endregion IBaseInspector2 Interface

        #region IResponseInspector2 Interface
        /// <summary>
        /// The getter always returns null, so editing headers here is not supported; the setter
        /// feeds the next body assignment.
        /// </summary>
        public HTTPResponseHeaders headers 
        {
            // We don't allow editing the headers
            get { return null; }
            set
            {
                // True only when the very same headers object is assigned again, which tells the
                // body setter to keep the scroll position.
                this.bKeepScrollPosition = oHeaders == value;
                this.oHeaders = value;
                if ((null != value) && (value.Exists("Content-Type")))
                {
                    // Lower-cased, and still including parameters such as charset, for the
                    // substring tests in SetBestSyntaxType.
                    _sContentType = value["Content-Type"].ToLower();
                }
                else
                {
                    _sContentType = null;
                }
            }
        }

        public byte[] body 
        {
            //return the Markup body
            get
            {
                // Returns null before any body has been shown.
                if (!isUIReady)
                {
                    return null;
                }
                else
                {
                    if (oEncoding == null)
                    {
                        // UTF-8 is used whenever no encoding was recorded, such as after Clear.
                        return System.Text.Encoding.UTF8.GetBytes(myView.synDoc.Text);
                    }
                    else
                    {
                        return oEncoding.GetBytes(myView.synDoc.Text);
                    }
                }
            }
            set 
            {
                // Ensures a viewer exists, so even a null assignment from Clear creates one.
                EnsureReady();
                if (null == value) 
                {
                    // A null body empties the text but keeps the previous lexer, encoding and
                    // scroll flag.
                    myView.synDoc.Source.Text = String.Empty;
                    myView.ResetSearch();
                    return;     
                }
                
                // The origin stays at (0,0) unless the headers object was reassigned unchanged.
                Point ptSavePos = new Point(0,0);
                if (true == this.bKeepScrollPosition) 
                {
                    // Remember the old scroll location to restore it after re-initializing the display
                    ptSavePos = new Point(this.myView.synDoc.Scrolling.WindowOriginX,
                        this.myView.synDoc.Scrolling.WindowOriginY);
                }
                // The new source must be in place before SetBestSyntaxType, which attaches the
                // lexer to the current source; in the other order, the lexer would go to the
                // discarded one.
                myView.synDoc.Source = new TextSource();
             
                SetBestSyntaxType(_sContentType);
                // Chosen from the saved headers together with the body bytes, then given to the
                // viewer, to the stream loader, and kept for the getter.
                oEncoding = Utilities.getEntityBodyEncoding(oHeaders, value);
                myView.oEncoding = oEncoding;

                ((IImport)myView.synDoc.Source).LoadStream(new MemoryStream(value), oEncoding);
                // Reapplied after loading, so the saved origin refers to the new text.
                if (true == this.bKeepScrollPosition) 
                {
                    // Restore the old scroll location
                    myView.synDoc.Scrolling.WindowOriginX = ptSavePos.X;
                    myView.synDoc.Scrolling.WindowOriginY = ptSavePos.Y;
                }
                // Runs after every assignment, as it does in the null branch.
                myView.ResetSearch();
            }
        }
        #endregion IResponseInspector2 Interface

        /// <summary>
        /// Clears the lexer first, then tests substrings with OICStartsWith and OICContains, and
        /// the first matching branch wins. For example, "application/json" gets JavaScript,
        /// "image/svg+xml" is not skipped and reaches XML, "application/xhtml+xml" hits "htm" first
        /// and gets HTML, and "audio/mpeg" gets no lexer.
        /// </summary>
        private void SetBestSyntaxType(string sContentType) 
        {
            ((ITextParsing)myView.synDoc.Source).Lexer = null;

            // See http://www.w3.org/Protocols/rfc1341/4_Content-Type.html for a description of MIME-Types
            if (null != sContentType) 
            {
                // We don't know how to syntax highlight several kinds of binary formats; return null
                if ( (sContentType.OICStartsWith("image/") && !sContentType.OICContains("svg")) ||
                    (sContentType.OICStartsWith("video/")) || 
                    (sContentType.OICStartsWith("audio/")) )
                {
                    ((ITextParsing)myView.synDoc.Source).Lexer = null;
                    // Binary media leave the lexer null, so the text appears unhighlighted.
                    return;
                }


                // See: http://en.wikipedia.org/wiki/Internet_media_type
                if (sContentType.OICContains("css")) 
                {
                    ((ITextParsing)myView.synDoc.Source).Lexer = myView.oCSSParser;
                } 
                else if (sContentType.OICContains("htm")) 
                {
                    // Only this branch and the no-content-type branch set comments to purple.
                    myView.oParsers.Language = QWhale.Syntax.Schemes.Languages.Html;
                    myView.oParsers.Scheme.Styles.FindLexStyle("comments").ForeColor = Color.Purple;
                    ((ITextParsing)myView.synDoc.Source).Lexer = myView.oParsers; 
                }
                else if (sContentType.OICContains("javascript") ||
                         sContentType.OICContains("json"))
                {
                    // JSON is highlighted with the JavaScript lexer.
                    myView.oParsers.Language = QWhale.Syntax.Schemes.Languages.Javascript;
                    ((ITextParsing)myView.synDoc.Source).Lexer = myView.oParsers;
                }
                else if (sContentType.OICContains("xml"))
                {
                    myView.oParsers.Language = QWhale.Syntax.Schemes.Languages.XML;
                    ((ITextParsing)myView.synDoc.Source).Lexer = myView.oParsers;
                }
                else if (sContentType.OICContains("vbscript"))
                {
                    myView.oParsers.Language = QWhale.Syntax.Schemes.Languages.VBScript;
                    ((ITextParsing)myView.synDoc.Source).Lexer = myView.oParsers;
                }
                else
                {
                    // application/x-www-urlencoded, multipart/form-data, all other types
                    myView.oParsers.Language = QWhale.Syntax.Schemes.Languages.Html;
                    ((ITextParsing)myView.synDoc.Source).Lexer = myView.oParsers;
                }
            }
            else 
            {
                // A missing Content-Type header falls back to HTML with purple comments.
                myView.oParsers.Language = QWhale.Syntax.Schemes.Languages.Html;
                myView.oParsers.Scheme.Styles.FindLexStyle("comments").ForeColor = Color.Purple;
                ((ITextParsing)myView.synDoc.Source).Lexer = myView.oParsers;
            }
       }

        /// <summary>
        /// Clears the stored header state before emptying the viewer through the body setter;
        /// because oEncoding is null, later reads use UTF-8.
        /// </summary>
        public void Clear()
        {
            _sContentType = null;
            oEncoding = null;
            oHeaders = null;
            body = null;
        }

        // With the UI readonly support being rolled out in Fiddler v2.2.5.2, we have some weird non-linearity in 
        // the the activation events, so we delay syncing the UI state as the UI gets initialized.
        private void UpdateUIReadonlyState()
        {
            // Returns early before EnsureReady; EnsureReady calls this again once the viewer
            // exists.
            if (!isUIReady) return;
            
            // The chained assignment gives the editor's read-only flag and the label's visibility
            // the same value.
            myView.synDoc.ReadOnly = myView.lblReadOnly.Visible = _bReadonly;
            if (true == _bReadonly)
            {
                // The gutter colour signals the mode: the host's disabled-edit colour when
                // read-only, the system window colour otherwise.
                myView.synDoc.Gutter.BrushColor = CONFIG.colorDisabledEdit;
            }
            else
            {
                myView.synDoc.Gutter.BrushColor = Color.FromKnownColor(KnownColor.Window);
            }
        }
        /// <summary>
        /// Defaults to read-only until the host changes it.
        /// </summary>
        private bool _bReadonly = true;
        public bool bReadOnly
        {
            get
            {
                return _bReadonly;
            }
            set
            {
                // Always stored; it reaches the editor now if the UI is ready, or through
                // EnsureReady later.
                _bReadonly = value;
                if (!isUIReady) return;
                UpdateUIReadonlyState();
            }
        }
    }
}
