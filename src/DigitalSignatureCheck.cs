using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Zennorio.Updater2
{
    internal static class DigitalSignatureCheck
    {
        internal static bool HasValidSignature(string filePath)
        {
            X509Certificate2 certificate;

            try
            {
                certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            }
            catch (CryptographicException)
            {
                return false;
            }

            using (var chain = new X509Chain())
            {
                return chain.Build(certificate);
            }
        }
    }
}
