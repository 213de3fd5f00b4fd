// Stand-in for the host program's session members that belong to the desktop window
// (its row in the session list, inspecting it in a window). The session model lives in ../Core.
using System.Windows.Forms;

namespace Fiddler
{
    public partial class Session
    {
        [CodeDescription("The session's row in the session list, or null when it is not shown.")]
        public ListViewItem ViewItem;

        [CodeDescription("Shows the session's request and response in a window of its own.")]
        public void actInspectInNewWindow()
        {
            frmViewer.ShowText("Session #" + id, frmViewer.GetRawText(this, true) + "\r\n\r\n" + frmViewer.GetRawText(this, false));
        }
    }
}
