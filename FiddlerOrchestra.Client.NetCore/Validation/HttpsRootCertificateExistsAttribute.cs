/*
 * Validation attribute for a boolean option that needs an HTTPS root certificate: it fails only
 * when the value is true and no root certificate exists.
 */
namespace FiddlerOrchestra.Client.NetCore.Validation
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using Fiddler;
    using Services.HttpsCertificateProviders;

    public class HttpsRootCertificateExistsAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            // Convert.ToBoolean turns null into false, and the && then skips resolving the
            // provider, so false or null always passes.
            if (Convert.ToBoolean(value) &&
                !((ICertificateProvider5) validationContext.GetService(typeof(ICertificateProvider5))).HasRootCertificate())
            {
                return new ValidationResult("You must generate or load an HTTPS root certificate before you can decrypt HTTPS traffic.");
            }

            return ValidationResult.Success;
        }
    }
}
