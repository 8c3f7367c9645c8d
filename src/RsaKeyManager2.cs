/*
 * Same licensing scheme as the DSA manager, but with RSA signatures over MD5. Registration codes
 * sign an arbitrary string, and user keys sign a ten-digit payload made of a seven-digit unique id
 * and a three-digit user count. A user key interleaves payload and Base64 signature, is dashed
 * every six characters and is logged to a data file next to the private key file, whose line count
 * supplies the next id. One MD5 hasher, released by Dispose, is shared by all calls.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using TELTATRO.XmlKit;
using TELTATRO.CoreKit;

namespace TELTATRO.LicensingKeyKit
{
    public class RsaKeyManager2 : Controller, IDisposable
    {
        /// <summary>
        /// Releases all resources used by the MD5CryptoServiceProvider.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the MD5CryptoServiceProvider and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources</param>
        private void Dispose(bool disposing)
        {
            // Repeat calls return early, so the hasher is cleared once.
            if (mDisposed) return;
            mDisposed = true;

            if (disposing)
                if (mHasher != null)
                {
                    mHasher.Clear();
                    mHasher = null;
                }
        }

        /// <summary>
        /// Passed to SignData and VerifyData, which hash the UTF-16 bytes with MD5 themselves, so
        /// no separate pre-hash step is needed.
        /// </summary>
        private MD5CryptoServiceProvider mHasher = new MD5CryptoServiceProvider();

        private bool mDisposed;

        public string GenerateRegistrationCode(IUrl privateKeyFile, string srcKey)
        {
            var keyXml = new XmlDocument();
            XmlDocumentWrapper.Load(keyXml, privateKeyFile);
            var privateKey = keyXml.DocumentElement.OuterXml;
            using (var csp = new RSACryptoServiceProvider())
            {
                csp.FromXmlString(privateKey);
                var dataBytes = Encoding.Unicode.GetBytes(srcKey);
                var signature = Convert.ToBase64String(csp.SignData(dataBytes, mHasher));
                return InjectDividers(signature);
            }
        }

        /// <summary>
        /// Only codes under 30 characters are rejected up front; malformed Base64 throws a
        /// FormatException rather than returning false.
        /// </summary>
        public bool VerifyRegistrationCode(IUrl publicKeyFile, string uiKey, string hashString)
        {
            if (uiKey.Length < 30)
                return false;

            var plainKey = ExtractDividers(uiKey);
            var dataBytes = Encoding.Unicode.GetBytes(hashString);
            var keyXml = new XmlDocument();
            XmlDocumentWrapper.Load(keyXml, publicKeyFile);
            var publicKey = keyXml.DocumentElement.OuterXml;
            using (var csp = new RSACryptoServiceProvider())
            {
                csp.FromXmlString(publicKey);
                var signedData = Convert.FromBase64String(plainKey);
                return csp.VerifyData(dataBytes, mHasher, signedData);
            }
        }

        public string CreateRegistrationHash(string licKey, string ip, string email)
        {
            return email + ip + licKey;
        }

        /// <summary>
        /// Drops the character after every sixth kept one, undoing InjectDividers: "ABCDEF-GHI"
        /// gives "ABCDEFGHI".
        /// </summary>
        private string ExtractDividers(string data)
        {
            var sb = new StringBuilder();
            int count = 0;
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i]);
                count++;
                if (count%6 == 0 && i > 0)
                    i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reverses InjectHash: even offsets 0 to 18 give the ten payload characters, odd offsets 1
        /// to 19 the first ten signature characters, and offset 20 onward the rest. Input shorter
        /// than 20 characters throws.
        /// </summary>
        private string ExtractHash(string input, out string signature)
        {
            var hash = new StringBuilder();
            var sig = new StringBuilder();
            int index = 0;
            for (int i = 0; i < 10; i++)
            {
                hash.Append(input[index]);
                index += 2;
            }
            index = 1;
            for (int i = 0; i < 10; i++)
            {
                sig.Append(input[index]);
                index += 2;
            }
            for (int i = 20; i < input.Length; i++)
                sig.Append(input[i]);

            signature = sig.ToString();
            return hash.ToString();
        }

        private int ExtractUniqueId(string input)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 7; i++)
                sb.Append(input[i]);
            return Int32.Parse(sb.ToString());
        }

        /// <summary>
        /// Parses positions 7 to 9, so "0000012005" gives 5; non-digits make Int32.Parse throw.
        /// </summary>
        private int ExtractUserCount(string input)
        {
            var sb = new StringBuilder();
            for (int i = 7; i < 10; i++)
                sb.Append(input[i]);
            return Int32.Parse(sb.ToString());
        }

        public void GenerateKeyFiles(IUrl privateFile, IUrl publicFile)
        {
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
        /// There is no prefix or nextBase: the id is the data file's current line count, so without
        /// that file ids start again at 0.
        /// </summary>
        public StringList GenerateUserKeys(IUrl privateKeyFile, int userCount, int count)
        {
            var keys = new StringList();
            var keyXml = new XmlDocument();
            XmlDocumentWrapper.Load(keyXml, privateKeyFile);
            var privateKey = keyXml.DocumentElement.OuterXml;
            using (var csp = new RSACryptoServiceProvider())
            {
                csp.FromXmlString(privateKey);
                int uniqueId = 0;
                var dataFile = privateKeyFile.ToUrl();
                dataFile.Extension = "data";
                var data = new FileLines();
                if (dataFile.DoesFileExist())
                    data.Parse(dataFile);
                for (int i = 0; i < count; i++)
                {
                    // Relies on each AddLine below growing LineCount. Example: 12 earlier lines
                    // and userCount 5 give "0000012005", then "0000013005".
                    uniqueId = data.LineCount;
                    var uniqueIdStr = uniqueId.ToString().PadLeft(7, '0');
                    var userCountStr = userCount.ToString().PadLeft(3, '0');
                    var hashSource = String.Format("{0}{1}", uniqueIdStr, userCountStr);
                    var dataBytes = Encoding.Unicode.GetBytes(hashSource);
                    // With a 2048-bit key from GenerateKeyFiles the signature is 256 bytes, or 344
                    // Base64 characters, so the plain key is 354 characters.
                    var signature = Convert.ToBase64String(csp.SignData(dataBytes, mHasher));
                    var plainKey = InjectHash(hashSource, signature);

                    string sig;
                    ExtractHash(plainKey, out sig);

                    string uiKey = InjectDividers(plainKey);
                    keys.Add(uiKey);
                    data.AddLine(uiKey);
                }
                // Old and new lines are written together once all keys are made.
                FileSystem.Shared.WriteToDisk(data.ToStream(), dataFile);
            }
            return keys;
        }

        /// <summary>
        /// Returns the key's three-digit user count; null or empty input throws rather than giving
        /// 0.
        /// </summary>
        public int GetUserCount(string input)
        {
            string signature = "";
            input = ExtractDividers(input);
            input = ExtractHash(input, out signature);
            return ExtractUserCount(input);
        }

        private string InjectDividers(string data)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if ((i%6) == 0 && i > 0)
                    sb.Append("-");
                sb.Append(data[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Example: "0000012005" with a signature starting "abcdefghij" begins
        /// "0a0b0c0d0e1f2g0h0i5j"; the signature tail follows.
        /// </summary>
        private string InjectHash(string hash, string signature)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 10; i++)
            {
                sb.Append(hash[i]);
                sb.Append(signature[i]);
            }
            for (int i = 10; i < signature.Length; i++)
                sb.Append(signature[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Checks the signature over the key's ten payload characters with the public key. Keys
        /// under 30 characters return false; malformed Base64 throws.
        /// </summary>
        public bool VerifyUserKey(IUrl publicKeyFile, string uiKey)
        {
            if (uiKey.Length < 30)
                return false;

            var plainKey = ExtractDividers(uiKey);

            string signature;
            string hash = ExtractHash(plainKey, out signature);
            var dataBytes = Encoding.Unicode.GetBytes(hash);
            var keyXml = new XmlDocument();
            XmlDocumentWrapper.Load(keyXml, publicKeyFile);
            var publicKey = keyXml.DocumentElement.OuterXml;
            using (var csp = new RSACryptoServiceProvider())
            {
                csp.FromXmlString(publicKey);
                var signedData = Convert.FromBase64String(signature);
                return csp.VerifyData(dataBytes, mHasher, signedData);
            }
        }
    }
}
