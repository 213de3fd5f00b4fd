// Stand-in for outside code: the host program's engine interfaces for HTTPS certificates, the
// static slot that holds the provider in use, and (on .NET only) a provider that makes a root
// certificate, signs a certificate for each host with it, and reads and writes PKCS#12 files.
using System;
using System.Security.Cryptography.X509Certificates;
#if NET
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
#endif

namespace Fiddler
{
    public interface ICertificateProvider
    {
        /// <summary>Certificate and key for the host, signed by the root; null without a root.</summary>
        X509Certificate2 GetCertificateForHost(string sHostname);

        /// <summary>The root certificate with its private key, or null while there is none.</summary>
        X509Certificate2 GetRootCertificate();

        bool CreateRootCertificate();
    }

    public interface ICertificateProvider5 : ICertificateProvider
    {
        /// <summary>sAlias is the friendly name of the entry to load or write.</summary>
        void ReadRootCertificateAndPrivateKeyFromPkcs12File(string sFilename, string sPassword, string sAlias);

        void WriteRootCertificateAndPrivateKeyToPkcs12File(string sFilename, string sPassword, string sAlias);
    }

    public static class CertMaker
    {
        /// <summary>The provider the engine takes HTTPS certificates from; the program sets it.</summary>
        public static ICertificateProvider oCertProvider;

        internal static X509Certificate2 FindCert(string sHostname)
        {
            ICertificateProvider oProvider = oCertProvider;
            return oProvider == null ? null : oProvider.GetCertificateForHost(sHostname);
        }
    }

#if NET
    public class CertificateProvider : ICertificateProvider5
    {
        private const string FriendlyNameOid = "1.2.840.113549.1.9.20";
        private readonly object oLock = new object();
        private readonly Dictionary<string, X509Certificate2> dictHostCerts = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
        private X509Certificate2 oRoot;

        public X509Certificate2 GetRootCertificate()
        {
            lock (oLock) return oRoot;
        }

        public bool CreateRootCertificate()
        {
            using (RSA oKey = RSA.Create(2048))
            {
                CertificateRequest oRequest = new CertificateRequest("CN=Proxy Engine Stand-in Root, O=DO_NOT_TRUST", oKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                oRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                oRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                oRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(oRequest.PublicKey, false));
                SetRoot(oRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)));
            }
            return true;
        }

        public X509Certificate2 GetCertificateForHost(string sHostname)
        {
            lock (oLock)
            {
                X509Certificate2 oCert;
                if (oRoot == null) return null;
                if (dictHostCerts.TryGetValue(sHostname, out oCert)) return oCert;
                using (RSA oKey = RSA.Create(2048))
                {
                    CertificateRequest oRequest = new CertificateRequest("CN=" + sHostname + ", O=DO_NOT_TRUST", oKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    SubjectAlternativeNameBuilder oNames = new SubjectAlternativeNameBuilder();
                    System.Net.IPAddress oAddress;
                    if (System.Net.IPAddress.TryParse(sHostname, out oAddress)) oNames.AddIpAddress(oAddress); else oNames.AddDnsName(sHostname);
                    oRequest.CertificateExtensions.Add(oNames.Build());
                    oRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                    oRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    oRequest.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(oRoot, true, false));
                    byte[] arrSerial = RandomNumberGenerator.GetBytes(16);
                    arrSerial[0] &= 0x7F;
                    DateTimeOffset dtStart = DateTimeOffset.UtcNow.AddDays(-1);
                    if (dtStart < oRoot.NotBefore) dtStart = oRoot.NotBefore;
                    DateTimeOffset dtEnd = DateTimeOffset.UtcNow.AddYears(1);
                    if (dtEnd > oRoot.NotAfter) dtEnd = oRoot.NotAfter;
                    using (X509Certificate2 oPublic = oRequest.Create(oRoot, dtStart, dtEnd, arrSerial))
                    {
                        oCert = oPublic.CopyWithPrivateKey(oKey);
                    }
                }
                dictHostCerts[sHostname] = oCert;
                return oCert;
            }
        }

        public void ReadRootCertificateAndPrivateKeyFromPkcs12File(string sFilename, string sPassword, string sAlias)
        {
            byte[] arrData = File.ReadAllBytes(sFilename);
            X509Certificate2Collection oCerts = X509CertificateLoader.LoadPkcs12Collection(arrData, sPassword, X509KeyStorageFlags.Exportable);
            string sThumbprint = null;
            if (!string.IsNullOrEmpty(sAlias))
            {
                int iRead;
                foreach (Pkcs12SafeContents oContents in Pkcs12Info.Decode(arrData, out iRead).AuthenticatedSafe)
                {
                    if (oContents.ConfidentialityMode == Pkcs12ConfidentialityMode.Password) oContents.Decrypt(sPassword);
                    foreach (Pkcs12SafeBag oBag in oContents.GetBags())
                    {
                        foreach (CryptographicAttributeObject oAttribute in oBag.Attributes)
                        {
                            int iRead2;
                            if (oBag is Pkcs12CertBag && oAttribute.Oid.Value == FriendlyNameOid
                                && sAlias == AsnDecoder.ReadCharacterString(oAttribute.Values[0].RawData, AsnEncodingRules.BER, UniversalTagNumber.BMPString, out iRead2))
                            {
                                sThumbprint = ((Pkcs12CertBag)oBag).GetCertificate().Thumbprint;
                            }
                        }
                    }
                }
                if (sThumbprint == null) throw new CryptographicException("The file has no entry named " + sAlias + ".");
            }
            foreach (X509Certificate2 oCert in oCerts)
            {
                if (oCert.HasPrivateKey && (sThumbprint == null || oCert.Thumbprint == sThumbprint))
                {
                    SetRoot(oCert);
                    return;
                }
            }
            throw new CryptographicException("The file has no certificate with a private key.");
        }

        public void WriteRootCertificateAndPrivateKeyToPkcs12File(string sFilename, string sPassword, string sAlias)
        {
            X509Certificate2 oCert = GetRootCertificate();
            if (oCert == null) throw new InvalidOperationException("There is no root certificate.");
            PbeParameters oPbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048);
            Pkcs12SafeContents oCertContents = new Pkcs12SafeContents();
            Pkcs12SafeContents oKeyContents = new Pkcs12SafeContents();
            using (RSA oKey = oCert.GetRSAPrivateKey())
            {
                Pkcs12SafeBag[] arrBags = { oCertContents.AddCertificate(oCert), oKeyContents.AddShroudedKey(oKey, sPassword, oPbe) };
                foreach (Pkcs12SafeBag oBag in arrBags)
                {
                    oBag.Attributes.Add(new Pkcs9LocalKeyId(new byte[] { 1 }));
                    if (string.IsNullOrEmpty(sAlias)) continue;
                    AsnWriter oWriter = new AsnWriter(AsnEncodingRules.DER);
                    oWriter.WriteCharacterString(UniversalTagNumber.BMPString, sAlias);
                    oBag.Attributes.Add(new AsnEncodedData(FriendlyNameOid, oWriter.Encode()));
                }
            }
            Pkcs12Builder oBuilder = new Pkcs12Builder();
            oBuilder.AddSafeContentsEncrypted(oCertContents, sPassword, oPbe);
            oBuilder.AddSafeContentsUnencrypted(oKeyContents);
            oBuilder.SealWithMac(sPassword, HashAlgorithmName.SHA256, 2048);
            File.WriteAllBytes(sFilename, oBuilder.Encode());
        }

        private void SetRoot(X509Certificate2 oCert)
        {
            lock (oLock)
            {
                oRoot = oCert;
                dictHostCerts.Clear();
            }
        }
    }
#endif
}
