/*
 * Decides whether a PE file carries an Authenticode signature that covers its bytes and whose
 * certificate chains to a trusted root. The method first extracts the signing certificate, then
 * checks that the PKCS #7 signature verifies and holds the recomputed file digest, and only then
 * builds the chain. A CryptographicException raised during extraction or checking gives false.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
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
                // An unsigned file makes CreateFromSignedFile throw CryptographicException, which
                // gives false.
                certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                if (!SignsFileContent(filePath, certificate))
                    return false;
            }
            catch (CryptographicException)
            {
                return false;
            }

            using (var chain = new X509Chain())
            {
                // Build succeeds only if the chain ends in a root the machine or user trusts; the
                // tests add their self-signed certificate to the CurrentUser Root store for this.
                return chain.Build(certificate);
            }
        }

        // Authenticode: the PKCS #7 in the PE certificate table is signed by the certificate and holds
        // the digest of the file without its checksum, its certificate table entry and the table itself.
        private static bool SignsFileContent(string filePath, X509Certificate2 certificate)
        {
            var bytes = File.ReadAllBytes(filePath);
            // The value at 0x3C is the PE header offset. The checksum lies 88 bytes further: 4 for
            // the signature, 20 for the COFF header and 64 into the optional header.
            var checksumOffset = BitConverter.ToInt32(bytes, 0x3C) + 88;
            // The optional header starts 64 bytes before the checksum. Its magic 0x20B marks
            // PE32+, whose certificate table entry (the fifth data directory) lies 80 bytes after
            // the checksum; in PE32 it lies 64 bytes after.
            var entryOffset = checksumOffset + (BitConverter.ToUInt16(bytes, checksumOffset - 64) == 0x20B ? 80 : 64);
            // The entry holds a file offset and a size, 8 bytes in all; the offset points at the
            // first WIN_CERTIFICATE.
            var tableOffset = BitConverter.ToInt32(bytes, entryOffset);

            // dwLength includes the 8-byte header (length, revision, type), so the PKCS #7 blob is
            // 8 bytes shorter and starts 8 bytes in.
            var table = new byte[BitConverter.ToInt32(bytes, tableOffset) - 8];
            Array.Copy(bytes, tableOffset + 8, table, 0, table.Length);

            var signedCms = new SignedCms();
            signedCms.Decode(table);
            // Only the signature is verified here (verifySignatureOnly); a mismatch throws
            // CryptographicException, and trust is left to the chain build.
            signedCms.CheckSignature(true);

            var signer = signedCms.SignerInfos[0];
            using (var hash = HashAlgorithm.Create(signer.DigestAlgorithm.FriendlyName))
            {
                // The digest covers everything up to the checksum, then skips the 4 checksum
                // bytes, skips the 8-byte table entry, and stops where the table begins.
                hash.TransformBlock(bytes, 0, checksumOffset, null, 0);
                hash.TransformBlock(bytes, checksumOffset + 4, entryOffset - checksumOffset - 4, null, 0);
                hash.TransformFinalBlock(bytes, entryOffset + 8, tableOffset - entryOffset - 8);

                var content = signedCms.ContentInfo.Content;
                // The signed content ends with the digest's octet string, so its last hash-length
                // bytes are compared; the signer must also be the certificate extracted above.
                return signer.Certificate.Equals(certificate) && content.Skip(content.Length - hash.Hash.Length).SequenceEqual(hash.Hash);
            }
        }
    }
}
