/*
 * Password and alias for a PKCS#12 request; neither is validated, so both may be null.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewModels.HttpsCertificate
{
    using System.ComponentModel.DataAnnotations;

    public class Pkcs12DownloadRequestModel
    {
        public string Password { get; set; }

        public string Alias { get; set; }
    }
}
