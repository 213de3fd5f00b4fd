/*
 * Razor page model that sets a fixed description of the client on every GET.
 */
namespace FiddlerOrchestra.Client.NetCore.PageModels
{
    using Microsoft.AspNetCore.Mvc.RazorPages;

    public class About : PageModel
    {
        public string Message { get; private set; }

        public void OnGet()
        {
            Message = "Captures this machine's traffic and sends it to an Orchestra controller.";
        }
    }
}
