/*
 * Five ready-made status texts built by the Status view component, each ending in a semicolon.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewModels
{
    public class StatusViewModel
    {
        public string OrchestraConnectionStatus { get; set; }

        public string ProxyStatus { get; set; }

        public string HttpReverseProxyStatus { get; set; }

        public string HttpsReverseProxyStatus { get; set; }

        public string HttpsRootCertificateStatus { get; set; }
    }
}
