/*
 * Web console page for the root certificate used for HTTPS. It reports whether one exists, creates
 * one, loads one from a PKCS#12 file path, and returns one as a downloaded PKCS#12 file. Create
 * and Upload go through the base Run. Download writes to a temporary file, returns its bytes and
 * deletes the file whatever the outcome. Fill makes sure both nested request models exist before
 * the view or the upload code reads them.
 */
namespace FiddlerOrchestra.Client.NetCore.Controllers
{
    using System.IO;
    using Fiddler;
    using Microsoft.AspNetCore.Mvc;
    using Services.HttpsCertificateProviders;
    using ViewModels.HttpsCertificate;

    public class HttpsCertificateController : NotifyingController
    {
        private readonly ICertificateProvider5 provider;

        public HttpsCertificateController(ICertificateProvider5 provider)
        {
            this.provider = provider;
        }

        public IActionResult Index()
        {
            return View(Fill(new HttpsCertificateViewModel()));
        }

        [HttpPost]
        public IActionResult Create()
        {
            return Run(null, () => provider.CreateRootCertificate(), "The HTTPS root certificate has been created.");
        }

        [HttpPost]
        public IActionResult Upload(HttpsCertificateViewModel vm)
        {
            // Fill runs first, so a post without upload fields yields an empty model instead of
            // null. The file is read by the provider from Filepath on this machine; no file body
            // is uploaded.
            Pkcs12UploadRequestModel m = Fill(vm).Pkcs12UploadRequestModel;
            return Run(vm, () => provider.ReadRootCertificateAndPrivateKeyFromPkcs12File(m.Filepath, m.Password, m.Alias), "The HTTPS root certificate has been loaded.");
        }

        [HttpPost]
        public IActionResult Download(HttpsCertificateViewModel vm)
        {
            // When the download section is missing, an empty model is used, so the password and
            // alias take that model's defaults.
            Pkcs12DownloadRequestModel m = vm.Pkcs12DownloadRequestModel ?? new Pkcs12DownloadRequestModel();
            // GetTempFileName creates an empty file, which the provider then writes into.
            string path = Path.GetTempFileName();
            try
            {
                provider.WriteRootCertificateAndPrivateKeyToPkcs12File(path, m.Password, m.Alias);
                // The bytes are read into memory before finally deletes the file, so the response
                // does not depend on the file.
                return File(System.IO.File.ReadAllBytes(path), "application/x-pkcs12", "RootCertificate.p12");
            }
            catch (System.Exception e)
            {
                // A file result cannot carry a page message, so the error travels in TempData to
                // Index.
                TempData["Errors"] = new[] { e.Message };
                return RedirectToAction("Index");
            }
            finally
            {
                // Runs after either return, so the exported key file is removed on success and on
                // failure.
                System.IO.File.Delete(path);
            }
        }

        private HttpsCertificateViewModel Fill(HttpsCertificateViewModel vm)
        {
            vm.HasRootCertificate = provider.HasRootCertificate();
            vm.Pkcs12DownloadRequestModel ??= new Pkcs12DownloadRequestModel();
            vm.Pkcs12UploadRequestModel ??= new Pkcs12UploadRequestModel();
            return vm;
        }
    }
}
