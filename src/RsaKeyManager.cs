/*
 * Encrypts a short license text with an RSA key loaded from an XML file and decrypts it again,
 * using PKCS#1 v1.5 padding (the false argument). GenerateKeyFiles writes the paired private and
 * public key files that these methods load.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using TELTATRO.XmlKit;
using TELTATRO.CoreKit;

namespace TELTATRO.LicensingKeyKit
{
    public class RsaKeyManager : Controller
    {
        /// <summary>
        /// Returns the decrypted UTF-16 text, or an empty string when loading, Base64 decoding or
        /// decryption fails. Decryption needs the private key file.
        /// </summary>
        public string DecryptUserKey(IUrl keyFile, string base64String)
        {
            try
            {
                var keyXml = new XmlDocument();
                XmlDocumentWrapper.Load(keyXml, keyFile);
                var keyString = keyXml.DocumentElement.OuterXml;
                using (var csp = new RSACryptoServiceProvider())
                {
                    csp.FromXmlString(keyString);
                    var encodedBytes = Convert.FromBase64String(base64String);
                    var plainBytes = csp.Decrypt(encodedBytes, false);
                    return Encoding.Unicode.GetString(plainBytes);
                }
            }
            catch (Exception)
            {
            }
            return "";
        }


        public void GenerateKeyFiles(IUrl privateFile, IUrl publicFile)
        {
            // A 2048-bit key limits PKCS#1 v1.5 plaintext to 245 bytes, about 122 UTF-16
            // characters, which bounds the text GenerateUserKey can encrypt.
            using (var csp = new RSACryptoServiceProvider(2048))
            {
                var privateKey = csp.ToXmlString(true);
                var privateKeyXml = new XmlDocument();
                privateKeyXml.LoadXml(privateKey);
                XmlDocumentWrapper.Save(privateKeyXml, privateFile);
                var publicKey = csp.ToXmlString(false);
                var publicKeyXml = new XmlDocument();
                publicKeyXml.LoadXml(publicKey);
                XmlDocumentWrapper.Save(publicKeyXml, publicFile);
            }
        }

        /// <summary>
        /// Encrypts a formatted text holding userCount and endDate. Either key file works here,
        /// since both hold the public parameters.
        /// </summary>
        public string GenerateUserKey(IUrl keyFile, int userCount, DateTime endDate)
        {
            string dataString = string.Format("sample-{0}-{1}-jdoe-1010021001", userCount, endDate, new Guid().ToString());
            var keyXml = new XmlDocument();
            XmlDocumentWrapper.Load(keyXml, keyFile);
            string keyString = keyXml.DocumentElement.OuterXml;
            var dataBytes = Encoding.Unicode.GetBytes(dataString);
            using (var csp = new RSACryptoServiceProvider())
            {
                csp.FromXmlString(keyString);
                return Convert.ToBase64String(csp.Encrypt(dataBytes, false));
            }
        }
    }
}
