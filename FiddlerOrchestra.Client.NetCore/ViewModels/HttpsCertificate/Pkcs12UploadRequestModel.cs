/*
 * Upload request: inherits password and alias and adds a file path that validation requires.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewModels.HttpsCertificate
{
    using System.ComponentModel.DataAnnotations;

    public class Pkcs12UploadRequestModel : Pkcs12DownloadRequestModel
    {
        [Required(ErrorMessage = "The filepath is required.")]
        public string Filepath { get; set; }
    }
}
