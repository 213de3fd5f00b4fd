/*
 * Adds a required hostname to the HTTP reverse proxy form; Required also rejects empty or
 * whitespace-only text.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewModels.HttpsReverseProxy
{
    using System.ComponentModel.DataAnnotations;
    using HttpReverseProxy;

    public class HttpsReverseProxyViewModel : HttpReverseProxyViewModel
    {
        [Required]
        [Display(Name = "Hostname")]
        public string HostName { get; set; }
    }
}
