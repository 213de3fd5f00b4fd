/*
 * Form model for the HTTP reverse proxy settings, validated through data annotations; Disabled
 * carries no validation.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewModels.HttpReverseProxy
{
    using System.ComponentModel.DataAnnotations;

    public class HttpReverseProxyViewModel
    {
        [Display(Name = "Listen on port")]
        [Range(0, 65535, ErrorMessage = "The port must be between 0 and 65535.")]
        public ushort ListenPort { get; set; }

        /// <summary>
        /// Unlike ListenPort, zero is rejected here; ushort already rules out values above 65535.
        /// </summary>
        [Display(Name = "Host listens on port")]
        [Range(1, 65535, ErrorMessage = "The port must be between 1 and 65535.")]
        public ushort HostPort { get; set; }

        [Display(Name = "Allow remote clients to connect")]
        public bool AllowRemoteClients { get; set; }

        public bool Disabled { get; set; }
    }
}
