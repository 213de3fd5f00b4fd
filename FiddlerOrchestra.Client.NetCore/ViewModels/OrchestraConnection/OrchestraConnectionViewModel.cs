/*
 * Form model for the orchestra server connection: a required IPv4 address, a port, a required
 * private key and an option to filter orchestra traffic.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewModels.OrchestraConnection
{
    using System.ComponentModel.DataAnnotations;

    public class OrchestraConnectionViewModel
    {
        private const string ipRegex = @"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$";

        [Display(Name = "IP Address")]
        [Required(ErrorMessage = "The IP Address is required.")]
        [RegularExpression(ipRegex, ErrorMessage = "The IP Address must be a valid IPv4 format.")]
        public string Ip { get; set; }

        [Range(0, 65535, ErrorMessage = "The port must be between 0 and 65535.")]
        public ushort Port { get; set; }

        [Display(Name = "Private key")]
        [Required(ErrorMessage = "The Private key is required.")]
        public string PrivateKey { get; set; }

        [Display(Name = "Filter Fiddler Orchestra configuration traffic")]
        public bool FilterOrchestraTraffic { get; set; }

        public bool Disabled { get; set; }
    }
}
