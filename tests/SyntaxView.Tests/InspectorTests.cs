/*
 * Tests the response syntax inspector on a fresh view per test: Show builds one with an optional
 * Content-Type and a body, and ViewerOf pulls out its private editor. The tests check that a
 * Latin-1 body is decoded yet kept byte for byte, which lexer each content type selects, that the
 * word-wrap choice is stored for later viewers, and that undo and redo of a format restore both
 * texts.
 */
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Fiddler;
using QWhale.Syntax.Lexer;
using QWhale.Syntax.Schemes;
using Xunit;

namespace SyntaxView.Tests
{
    public class InspectorTests
    {
        private static ResponseSyntaxView Show(string sContentType, byte[] arrBody)
        {
            ResponseSyntaxView oView = new ResponseSyntaxView();
            oView.AddToTab(new TabPage());
            HTTPResponseHeaders oHeaders = new HTTPResponseHeaders();
            // A null content type adds no Content-Type header at all; the theory below expects
            // that case to fall back to HTML.
            if (sContentType != null) oHeaders.Add("Content-Type", sContentType);
            oView.headers = oHeaders;
            oView.body = arrBody;
            return oView;
        }

        private static SyntaxViewer ViewerOf(ResponseSyntaxView oView)
        {
            return (SyntaxViewer)typeof(ResponseSyntaxView).GetField("myView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oView);
        }

        [Fact]
        public void ResponseBody_InLatin1_ComesBackByteForByte()
        {
            byte[] arrBody = Encoding.GetEncoding("iso-8859-1").GetBytes("Caf\u00e9 cr\u00e8me \u00a3 5");
            ResponseSyntaxView oView = Show("text/plain; charset=ISO-8859-1", arrBody);
            // The bytes must be decoded with the header's charset, since a UTF-8 reading would
            // turn é, è and £ into replacement characters. The body must also come back unchanged.
            Assert.Equal("Caf\u00e9 cr\u00e8me \u00a3 5", ViewerOf(oView).synDoc.Text);
            Assert.Equal(arrBody, oView.body);
        }

        [Fact]
        public void SetBestSyntaxType_BinaryMediaGetNoLexer()
        {
            SyntaxViewer oViewer = ViewerOf(Show("image/png", new byte[] { 0x89, 0x50 }));
            Assert.Null(((ITextParsing)oViewer.synDoc.Source).Lexer);
        }

        [Fact]
        public void SetBestSyntaxType_CssGetsTheCssParser()
        {
            SyntaxViewer oViewer = ViewerOf(Show("text/css", new byte[] { 0x61 }));
            Assert.Same(oViewer.oCSSParser, ((ITextParsing)oViewer.synDoc.Source).Lexer);
        }

        [Fact]
        public void WordWrap_UncheckedIsKeptInThePrefForNewViewers()
        {
            SyntaxViewer oViewer = new SyntaxViewer();
            ToolStripMenuItem miWordWrap = (ToolStripMenuItem)typeof(SyntaxViewer).GetField("miWordWrap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oViewer);
            // Checking and then unchecking guarantees a real change to false whatever the starting
            // state, because setting Checked to its current value changes nothing.
            miWordWrap.Checked = true;
            miWordWrap.Checked = false;
            try
            {
                Assert.False(oViewer.synDoc.WordWrap);
                Assert.False(new SyntaxViewer().synDoc.WordWrap);
            }
            finally
            {
                // The preference is set back to true so that viewers built by later tests wrap
                // again.
                FiddlerApplication.Prefs.SetBoolPref("fiddler.inspectors.response.syntaxview.wordwrap", true);
            }
        }

        [Fact]
        public void UndoAndRedoOfAFormat_InTheFocusedEditor_RestoreEachText()
        {
            SyntaxViewer oViewer = ViewerOf(Show("application/javascript", Encoding.UTF8.GetBytes("function a(b){if(b){return 1}else{return 0}}")));
            using (Form oForm = new Form())
            {
                // The viewer is hosted in a shown form so that its editor can take the focus.
                oForm.Controls.Add(oViewer);
                oForm.Show();
                // Mono's text box only moves its caret, where it threw on Redo, while it has the focus.
                oViewer.synDoc.Focus();
                string sMinified = oViewer.synDoc.Text;
                Click(oViewer, "miFormatScript");
                string sFormatted = oViewer.synDoc.Text;
                Assert.NotEqual(sMinified, sFormatted);
                Click(oViewer, "miUndo");
                Assert.Equal(sMinified, oViewer.synDoc.Text);
                Click(oViewer, "miRedo");
                Assert.Equal(sFormatted, oViewer.synDoc.Text);
            }
        }

        // Calls a menu item's click handler, as its menu only enables Undo and Redo when it opens.
        private static void Click(SyntaxViewer oViewer, string sMenuItem)
        {
            // The handler is called with a null sender, and queued messages are then processed
            // before the caller reads the text.
            typeof(SyntaxViewer).GetMethod(sMenuItem + "_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oViewer, new object[] { null, System.EventArgs.Empty });
            Application.DoEvents();
        }

        /// <summary>
        /// Every text type shares oParsers and only its Language changes; the single byte a gives
        /// each case a non-empty body.
        /// </summary>
        [Theory]
        [InlineData(null, Languages.Html)]
        [InlineData("application/xhtml+xml", Languages.Html)]
        [InlineData("application/json", Languages.Javascript)]
        [InlineData("image/svg+xml", Languages.XML)]
        [InlineData("text/vbscript", Languages.VBScript)]
        [InlineData("multipart/form-data", Languages.Html)]
        public void SetBestSyntaxType_PicksTheLanguageByContentType(string sContentType, Languages oLanguage)
        {
            SyntaxViewer oViewer = ViewerOf(Show(sContentType, new byte[] { 0x61 }));
            Assert.Same(oViewer.oParsers, ((ITextParsing)oViewer.synDoc.Source).Lexer);
            Assert.Equal(oLanguage, oViewer.oParsers.Language);
        }
    }
}
