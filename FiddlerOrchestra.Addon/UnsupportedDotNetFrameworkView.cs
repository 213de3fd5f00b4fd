using System.Drawing;
using System.Windows.Forms;

namespace FiddlerOrchestra.Addon
{
    /// <summary>
    /// Shown in the tab instead of the configuration view when the installed .NET Framework is
    /// older than 4.6.1, which lacks what the add-in needs for AES-GCM.
    /// </summary>
    public class UnsupportedDotNetFrameworkView : UserControl
    {
        public UnsupportedDotNetFrameworkView()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                Text = Constants.FiddlerOrchestraTitle + " needs .NET Framework 4.6.1 or later. The installed .NET Framework is too old; please install a newer version and restart."
            });
        }
    }
}
