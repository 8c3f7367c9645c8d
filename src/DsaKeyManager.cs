/*
 * Issues and checks DSA-signed license keys and registration codes, with key pairs stored as XML
 * files. GenerateKeyFiles writes the pair; GenerateUserKeys signs a short payload with the private
 * key, interleaves payload and Base64 signature, adds a dash every six characters and logs each
 * key to a data file. VerifyUserKey, GetUserCount and GetKeyEndDate undo that layout. One SHA-1
 * hasher, released by Dispose, is shared by all signing and verifying methods.
 */
using System;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using TELTATRO.XmlKit;
using TELTATRO.CoreKit;

namespace TELTATRO.LicensingKeyKit
{
    public class DsaKeyManager : Controller, IDisposable
    {
        /// <summary>
        /// Releases all resources used by the SHA1CryptoServiceProvider.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the SHA1CryptoServiceProvider and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources</param>
        private void Dispose(bool disposing)
        {
            // The flag makes repeat calls return early, so the hasher is cleared once.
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
        /// Every signing and verifying method hashes its UTF-16 input with this before calling the
        /// DSA provider, which hashes again, so signer and verifier must repeat the same pre-hash.
        /// </summary>
        private SHA1CryptoServiceProvider mHasher = new SHA1CryptoServiceProvider();

        private bool mDisposed;

        public string GenerateRegistrationCode(IUrl privateKeyFile, string srcKey)
        {
            var keyXml = new XmlDocument();
            XmlDocumentWrapper.Load(keyXml, privateKeyFile);
            var privateKey = keyXml.DocumentElement.OuterXml;
            using (var csp = new DSACryptoServiceProvider())
            {
                csp.FromXmlString(privateKey);
                var dataBytes = Encoding.Unicode.GetBytes(srcKey);
                dataBytes = mHasher.ComputeHash(dataBytes);
                // For a key from GenerateKeyFiles the signature is 40 bytes, or 56 Base64
                // characters, which InjectDividers turns into 65 characters with nine dashes.
                var signature = Convert.ToBase64String(csp.SignData(dataBytes));
                return InjectDividers(signature);
            }
        }

        /// <summary>
        /// hashString must match the string signed by GenerateRegistrationCode byte for byte. Codes
        /// under 30 characters are rejected before any file is read; bad Base64 or an unreadable
        /// signature is caught below and gives false.
        /// </summary>
        public bool VerifyRegistrationCode(IUrl publicKeyFile, string uiKey, string hashString)
        {
            if (uiKey.Length < 30)
                return false;

            var plainKey = ExtractDividers(uiKey);
            var dataBytes = Encoding.Unicode.GetBytes(hashString);
            dataBytes = mHasher.ComputeHash(dataBytes);

            var keyXml = new XmlDocument();
            XmlDocumentWrapper.Load(keyXml, publicKeyFile);
            var publicKey = keyXml.DocumentElement.OuterXml;
            using (var csp = new DSACryptoServiceProvider())
            {
                csp.FromXmlString(publicKey);
                var result = false;
                try
                {
                    var signedData = Convert.FromBase64String(plainKey);
                    result = csp.VerifyData(dataBytes, signedData);
                }
                catch (Exception)
                {
                }                
                return result;
            }
        }

        /// <summary>
        /// Signer and verifier must join the values in this order: email "e", ip "1" and licKey "k"
        /// give "e1k".
        /// </summary>
        public string CreateRegistrationHash(string licKey, string ip, string email)
        {
            return email + ip + licKey;
        }

        /// <summary>
        /// Inverse of InjectDividers: after each sixth kept character the index skips one position,
        /// dropping whatever sits there. Example: "ABCDEF-GHI" gives "ABCDEFGHI".
        /// </summary>
        private string ExtractDividers(string data)
        {
            var sb = new StringBuilder();
            int count = 0;
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i]);
                count++;
                if (count % 6 == 0 && i > 0)
                    i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits a plain key built by InjectHash into two prefix characters, then sixteen that
        /// alternate payload (even offsets) and signature (odd offsets), then the signature tail.
        /// Returns the prefix plus the eight payload characters, e.g. "AB00042005". Input under
        /// eighteen characters throws.
        /// </summary>
        private string ExtractHash(string input, out string signature)
        {
            var hash = new StringBuilder();
            var sig = new StringBuilder();
            var prefix = input.Substring(0, 2);
            int length = 8;
            var text = input.Substring(2);
            int index = 0;
            for (int i = 0; i < length; i++)
            {
                hash.Append(text[index]);
                index += 2;
            }
            index = 1;
            for (int i = 0; i < length; i++)
            {
                sig.Append(text[index]);
                index += 2;
            }
            for (int i = length * 2; i < text.Length; i++)
                sig.Append(text[i]);

            signature = sig.ToString();
            return prefix + hash.ToString();
        }

        

        private string ExtractProduct(string input)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 2; i++)
                sb.Append(input[i]);
            return sb.ToString();
        }

        /// <summary>
        /// In X-prefixed keys, characters 2 to 9 are the eight hex digits of the end date.
        /// </summary>
        private string ExtractData(string input)
        {
            var sb = new StringBuilder();
            for (int i = 2; i < 10; i++)
                sb.Append(input[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Returns the repeat count GenerateUserKeys used: 10 for X-prefixed keys, otherwise the
        /// five-digit id at positions 2 to 6, so "AB00042005" gives 42.
        /// </summary>
        private int ExtractUniqueId(string input)
        {
            if (input.StartsWith("X"))
                return 10;
            var sb = new StringBuilder();
            for (int i = 2; i < 7; i++)
                sb.Append(input[i]);
            return Value.GetIntValue(sb, 0);
        }

        private int ExtractUserCount(string input)
        {
            var sb = new StringBuilder();
            for (int i = 7; i < 10; i++)
                sb.Append(input[i]);
            return Value.GetIntValue(sb, 0);
        }

        /// <summary>
        /// The private file gets the full parameters (ToXmlString(true)) needed for signing, the
        /// public file only what verification needs. Keys verify only against the public file
        /// written in the same call.
        /// </summary>
        public void GenerateKeyFiles(IUrl privateFile, IUrl publicFile)
        {
            using (var csp = new DSACryptoServiceProvider())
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

        public StringList GenerateUserKeys(IUrl privateKeyFile, string prefix, int userCount, int count)
        {
            return GenerateUserKeys(privateKeyFile, prefix, userCount, count, 0, null);
        }

        /// <summary>
        /// For prefixes starting with X, userCount is a number of days from now and the key carries
        /// that end date; otherwise it carries a unique id and the user count. Keys are added to
        /// the data file, which is written once after the loop.
        /// </summary>
        public StringList GenerateUserKeys(IUrl privateKeyFile, string prefix, int userCount, int count, int nextBase, IUrl dataFolder)
        {
            if (prefix.Length != 2)
                throw new Exception(StringResources.Get(1,"Prefix should be 2 chars long"));
            var keys = new StringList();
            var keyXml = new XmlDocument();
            XmlDocumentWrapper.Load(keyXml, privateKeyFile);
            var privateKey = keyXml.DocumentElement.OuterXml;
            using (var csp = new DSACryptoServiceProvider())
            {
                csp.FromXmlString(privateKey);
                int uniqueId = 0;
                var dataFile = privateKeyFile.ToUrl();
                dataFile.Extension = "data";
                if (dataFolder != null)
                    dataFile = dataFolder.AddFile(dataFile.Name).ToUrl();

                var data = new FileLines();
                if (dataFile.DoesFileExist())
                    data.Parse(dataFile);
                
                for (int i = 0; i < count; i++)
                {
                    // Relies on each AddLine below growing LineCount, so keys get successive ids.
                    // Example: nextBase 100 and 3 earlier lines give 103, 104 and 105.
                    uniqueId = nextBase + data.LineCount;

                    string hashSource;
                    int repeatCount = uniqueId;
                    if (prefix.StartsWith("X"))
                    {
                        repeatCount = 10;
                        var endDate = DateTime.Now.AddDays(userCount);
                        // Whole-day OLE Automation date as eight hex digits, which keeps the
                        // payload eight characters long. Example: 45000 becomes "0000AFC8".
                        var oaDate = (int) endDate.ToOADate();
                        var oaDateHex = oaDate.ToString("X").PadLeft(8, '0');
                        
                        hashSource = String.Format("{0}{1}", prefix, oaDateHex);
                    }
                    else
                    {
                        var uniqueIdStr = uniqueId.ToString().PadLeft(5, '0');
                        var userCountStr = userCount.ToString().PadLeft(3, '0');
                        // Example: "AB", id 42 and userCount 5 give "AB00042005". PadLeft never
                        // truncates, so ids over 99999 or counts over 999 shift the fixed
                        // positions that the Extract methods read.
                        hashSource = String.Format("{0}{1}{2}", prefix, uniqueIdStr, userCountStr);
                    }

                    // make source longer
                    string longHashSource = GetLongHashSource(hashSource, repeatCount);

                    var dataBytes = Encoding.Unicode.GetBytes(longHashSource);
                    dataBytes = mHasher.ComputeHash(dataBytes);
                    var signature = Convert.ToBase64String(csp.SignData(dataBytes));
                    var plainKey = InjectHash(hashSource, signature);

                    string sig;
                    ExtractHash(plainKey, out sig);

                    // A 66-character plain key (10 payload plus 56 signature characters) gains ten
                    // dashes, giving the 76 characters VerifyUserKey demands.
                    string uiKey = InjectDividers(plainKey);
                    keys.Add(uiKey);
                    data.AddLine(uiKey);
                }
                FileSystem.Shared.WriteToDisk(data.ToStream(), dataFile);
            }
            return keys;
        }

        public int GetUserCount(string input)
        {
            if (string.IsNullOrEmpty(input))
                return 0;
            string signature = "";
            input = ExtractDividers(input);
            input = ExtractHash(input, out signature);
            return ExtractUserCount(input);
        }

        /// <summary>
        /// Example: "ABCDEFGHI" gives "ABCDEF-GHI"; no dash goes before the first character.
        /// </summary>
        private string InjectDividers(string data)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if ((i % 6) == 0 && i > 0)
                    sb.Append("-");
                sb.Append(data[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Example: "AB1234" with "wxyz5" gives "AB1w2x3y4z5". The signature must be at least as
        /// long as hash minus its two prefix characters.
        /// </summary>
        private string InjectHash(string hash, string signature)
        {
            var sb = new StringBuilder();
            
            string start = hash.Substring(0,2);
            var rest = hash.Substring(2);
            
            sb.Append(start);
            for (int i = 0; i < rest.Length; i++)
            {
                sb.Append(rest[i]);
                sb.Append(signature[i]);
            }
            for (int i = rest.Length; i < signature.Length; i++)
                sb.Append(signature[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds the signed text from the key's own payload and repeat count, hashes it as
        /// GenerateUserKeys does and checks the DSA signature. Any length other than 76 is
        /// rejected.
        /// </summary>
        public bool VerifyUserKey(IUrl publicKeyFile, string uiKey)
        {
            if (uiKey.Length != 76)
                return false;

            var plainKey = ExtractDividers(uiKey);
            string signature;
            string hash = ExtractHash(plainKey, out signature);
            var uniqueId = ExtractUniqueId(hash);
            var hashSource = GetLongHashSource(hash, uniqueId);
            var dataBytes = Encoding.Unicode.GetBytes(hashSource);
            dataBytes = mHasher.ComputeHash(dataBytes);
            var keyXml = new XmlDocument();
            XmlDocumentWrapper.Load(keyXml, publicKeyFile);
            var publicKey = keyXml.DocumentElement.OuterXml;
            using (var csp = new DSACryptoServiceProvider())
            {
                csp.FromXmlString(publicKey);
                var result = false;
                try
                {
                    var signedData = Convert.FromBase64String(signature);
                    result = csp.VerifyData(dataBytes, signedData);
                }
                catch (Exception)
                {
                    return false;
                }
                return result;
            }
        }

        /// <summary>
        /// Reads the end date without checking the signature. Keys under 30 characters, or whose
        /// eight digits after the prefix are not hex, give the current time.
        /// </summary>
        public DateTime GetKeyEndDate(string uiKey)
        {
            if (uiKey.Length < 30)
                return DateTime.Now;

            string signature;
            var plainKey = ExtractDividers(uiKey);
            var hash = ExtractHash(plainKey, out signature);
            string data = ExtractData(hash);
            int datevalue = 0;
            try
            {
                datevalue = Int32.Parse(data, System.Globalization.NumberStyles.HexNumber);
            }
            catch (Exception)
            {
                return DateTime.Now;
            }
            // Example: "0000AFC8" parses to 45000, which converts back to the day stored at
            // generation.
            return DateTime.FromOADate(datevalue);
        }

        /// <summary>
        /// Example: "AB" with count 2 gives "ABABABAB"; the builder's initial capacity is exactly
        /// the final length.
        /// </summary>
        private string GetLongHashSource(string src, int count)
        {
            var sb = new StringBuilder(count * (src.Length * 2));
            for (int i = 0; i < count; i++)
            {
                sb.Append(src);
                sb.Append(src);
            }
            return sb.ToString();
        }
    }
}
