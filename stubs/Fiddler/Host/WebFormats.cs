// Stand-in for the host program's namespace Fiddler.WebFormats, which RulesTab2's class explorer
// names in a using directive; the add-ins call nothing in it.
namespace Fiddler.WebFormats
{
    internal static class WebFormatsNamespace
    {
    }
}
