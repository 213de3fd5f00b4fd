/*
 * Form model for the main proxy settings; DecryptSSL fails validation when set without an HTTPS
 * root certificate.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewModels.Proxy
{
    using System.ComponentModel.DataAnnotations;
    using Validation;

    public class ProxyViewModel
    {
        /// <summary>
        /// A public field rather than a property, so model binding and validation skip it.
        /// </summary>
        public string ProxyHasStoppedWarning;

        [Display(Name = "Listen on port")]
        [Range(0, 65535, ErrorMessage = "The port must be between 0 and 65535.")]
        public ushort ListenPort { get; set; }

        [Display(Name = "Decrypt HTTPS")]
        [HttpsRootCertificateExists]
        public bool DecryptSSL { get; set; }

        [Display(Name = "Allow remote clients to connect")]
        public bool AllowRemoteClients { get; set; }

        [Display(Name = "Use upstream gateway")]
        public string UpstreamGateway { get; set; }

        public bool Disabled { get; set; }
    }
}
