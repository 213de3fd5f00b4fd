/*
 * Page model pairing the root-certificate flag with the PKCS#12 download and upload request forms
 * and a PKCS#12 identifier.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewModels.HttpsCertificate
{
    using System.ComponentModel.DataAnnotations;

    public class HttpsCertificateViewModel
    {
        public bool HasRootCertificate { get; set; }

        public Pkcs12DownloadRequestModel Pkcs12DownloadRequestModel { get; set; }

        public Pkcs12UploadRequestModel Pkcs12UploadRequestModel { get; set; }

        public string Pkcs12Id { get; set; }
    }
}
