/*
 * Treats a provider as having a root certificate exactly when GetRootCertificate returns a
 * non-null value.
 */
namespace FiddlerOrchestra.Client.NetCore.Services.HttpsCertificateProviders
{
    using Fiddler;

    internal static class CertificateProviderExtensions
    {
        internal static bool HasRootCertificate(this ICertificateProvider certificateProvider) => certificateProvider.GetRootCertificate() != null;
    }
}
