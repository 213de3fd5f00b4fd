// The icon's art is a blank placeholder. `dotnet build` on net48 cannot embed non-string resx
// resources without extra packages, so the icon is a blank bitmap of the tab icons' size (16x16)
// made in code.
using System.Drawing;

namespace FiddlerOrchestra.Addon.Properties
{
    internal static class Resources
    {
        internal static Bitmap FiddlerOrchestraIcon
        {
            get
            {
                return new Bitmap(16, 16);
            }
        }
    }
}
