/*
 * xUnit tests that create DSA or RSA key files in a temporary folder, then check the round trips a
 * caller relies on: user keys that verify and carry their user count, a time-limited key's end
 * date, registration codes bound to one hash, RSA decryption, and key numbering that continues
 * through a data file. Every test calls GenerateKeyFiles first, because every later call reads the
 * private or public file that call writes. Keys and codes are verified against the public file,
 * while GenerateUserKeys and GenerateRegistrationCode read the private file.
 */
using System;
using System.IO;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.LicensingKeyKit;
using Xunit;

namespace TELTATRO.LicensingKeyKit.Tests
{
    public class KeyManagerTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own empty
        /// folder and its own private.data, and numbering in one test cannot shift numbering in
        /// another.
        /// </summary>
        private readonly string mFolder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// This helper hides System.IO.File inside the class, which is why file reads below spell
        /// out System.IO.File.
        /// </summary>
        private Url File(string name)
        {
            return new Url(Path.Combine(mFolder, name));
        }

        // The unique number that a DSA user key carries: the digits after its prefix, every other character.
        private static int NumberOf(string key)
        {
            var plain = key.Replace("-", "");
            // For example, a dash-free key "AB0x0x0x0x3..." gives the characters "0", "0", "0",
            // "0" and "3", which parse to 3.
            return int.Parse(new string(new[] { plain[2], plain[4], plain[6], plain[8], plain[10] }));
        }

        [Fact]
        public void DsaUserKeysVerifyAndCarryTheirUserCount()
        {
            var manager = new DsaKeyManager();
            manager.GenerateKeyFiles(File("private.xml"), File("public.xml"));

            var keys = manager.GenerateUserKeys(File("private.xml"), "AB", 5, 2);

            Assert.Equal(2, keys.Count);
            Assert.All(keys, key =>
            {
                // The pattern requires eleven groups of six non-dash characters joined by ten
                // dashes, so the key is 76 characters long.
                Assert.Matches("^([^-]{6}-){10}[^-]{6}$", key);
                Assert.True(manager.VerifyUserKey(File("public.xml"), key));
                // The 5 passed to GenerateUserKeys as the user count must come back from the key
                // text alone, without the key file.
                Assert.Equal(5, manager.GetUserCount(key));
            });
        }

        [Fact]
        public void DsaTimeLimitedKeyEndsThatManyDaysFromToday()
        {
            var manager = new DsaKeyManager();
            manager.GenerateKeyFiles(File("private.xml"), File("public.xml"));

            // With prefix "XA", the third argument is checked as a number of days rather than a
            // user count.
            var key = manager.GenerateUserKeys(File("private.xml"), "XA", 30, 1)[0];

            Assert.True(manager.VerifyUserKey(File("public.xml"), key));
            // The expected date is the whole day 30 days after DateTime.Today, with no time of
            // day.
            Assert.Equal(DateTime.Today.AddDays(30), manager.GetKeyEndDate(key));
        }

        [Fact]
        public void DsaRegistrationCodeVerifiesOnlyAgainstItsHash()
        {
            var manager = new DsaKeyManager();
            manager.GenerateKeyFiles(File("private.xml"), File("public.xml"));
            var userKey = manager.GenerateUserKeys(File("private.xml"), "AB", 5, 1)[0];
            // The hash joins the user key, an address and an email, so the code below is bound to
            // that one combination.
            var hash = manager.CreateRegistrationHash(userKey, "127.0.0.1", "jdoe@example.com");

            var code = manager.GenerateRegistrationCode(File("private.xml"), hash);

            Assert.True(manager.VerifyRegistrationCode(File("public.xml"), code, hash));
            // Appending one character to the hash must make the same code fail.
            Assert.False(manager.VerifyRegistrationCode(File("public.xml"), code, hash + "x"));
        }

        [Fact]
        public void RsaUserKeyDecryptsWithThePrivateKey()
        {
            var manager = new RsaKeyManager();
            manager.GenerateKeyFiles(File("private.xml"), File("public.xml"));
            var endDate = new DateTime(2027, 3, 31);

            var text = manager.GenerateUserKey(File("public.xml"), 5, endDate);

            // string.Format renders endDate with the current culture, so the expected text matches
            // only if the key text renders the date the same way.
            Assert.Equal(string.Format("sample-{0}-{1}-jdoe-1010021001", 5, endDate),
                manager.DecryptUserKey(File("private.xml"), text));
        }

        [Fact]
        public void RsaUserKeysVerifyAndCarryTheirUserCount()
        {
            var manager = new RsaKeyManager2();
            manager.GenerateKeyFiles(File("private.xml"), File("public.xml"));

            // Unlike DsaKeyManager, this overload takes no prefix, only the user count 5 and the
            // number of keys, 2.
            var keys = manager.GenerateUserKeys(File("private.xml"), 5, 2);

            Assert.Equal(2, keys.Count);
            Assert.All(keys, key =>
            {
                Assert.True(manager.VerifyUserKey(File("public.xml"), key));
                Assert.Equal(5, manager.GetUserCount(key));
            });
        }

        [Fact]
        public void RsaRegistrationCodeVerifiesOnlyAgainstItsHash()
        {
            var manager = new RsaKeyManager2();
            manager.GenerateKeyFiles(File("private.xml"), File("public.xml"));
            var userKey = manager.GenerateUserKeys(File("private.xml"), 5, 1)[0];
            var hash = manager.CreateRegistrationHash(userKey, "127.0.0.1", "jdoe@example.com");

            var code = manager.GenerateRegistrationCode(File("private.xml"), hash);

            Assert.True(manager.VerifyRegistrationCode(File("public.xml"), code, hash));
            Assert.False(manager.VerifyRegistrationCode(File("public.xml"), code, hash + "x"));
        }

        [Fact]
        public void NumberingGoesOnFromTheDataFile()
        {
            var manager = new DsaKeyManager();
            manager.GenerateKeyFiles(File("private.xml"), File("public.xml"));

            // Both calls use the same private file, so the first gives keys 0 and 1 and the second
            // continues with 2, 3 and 4.
            var keys = manager.GenerateUserKeys(File("private.xml"), "AB", 5, 2)
                .Concat(manager.GenerateUserKeys(File("private.xml"), "AB", 5, 3)).ToList();

            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, keys.Select(NumberOf));
            // private.data sits next to private.xml and holds all five keys, one per line, in the
            // order they were made.
            Assert.Equal(keys, System.IO.File.ReadAllLines(Path.Combine(mFolder, "private.data")));

            var dataFolder = Directory.CreateTempSubdirectory().FullName;
            // The two extra arguments give a start number of 100 and another folder for the data
            // file.
            var moreKeys = manager.GenerateUserKeys(File("private.xml"), "AB", 5, 2, 100, new Url(dataFolder));

            Assert.Equal(new[] { 100, 101 }, moreKeys.Select(NumberOf));
            Assert.Equal(moreKeys, System.IO.File.ReadAllLines(Path.Combine(dataFolder, "private.data")));
            // The original data file keeps its five lines, so the call that used a separate folder
            // did not write to it.
            Assert.Equal(5, System.IO.File.ReadAllLines(Path.Combine(mFolder, "private.data")).Length);
        }

        [Fact]
        public void PrefixOfAnotherLengthThrows()
        {
            var manager = new DsaKeyManager();
            manager.GenerateKeyFiles(File("private.xml"), File("public.xml"));

            // ThrowsAny accepts any exception type, so only the exact message below is checked.
            var error = Assert.ThrowsAny<Exception>(() => manager.GenerateUserKeys(File("private.xml"), "ABC", 5, 1));

            Assert.Equal("Prefix should be 2 chars long", error.Message);
        }

        [Fact]
        public void DsaVerifyUserKeyRejectsChangedShortAndForeignKeys()
        {
            var manager = new DsaKeyManager();
            manager.GenerateKeyFiles(File("private.xml"), File("public.xml"));
            manager.GenerateKeyFiles(File("other.xml"), File("otherpublic.xml"));
            var key = manager.GenerateUserKeys(File("private.xml"), "AB", 5, 2)[1];
            // The last digit of the user count stands at index 18.
            var changed = key.Substring(0, 18) + "9" + key.Substring(19);

            // GetUserCount reads the changed digit, 9, without checking the signature.
            Assert.Equal(9, manager.GetUserCount(changed));
            // Verification must still reject the key, because its digits no longer match its
            // signature.
            Assert.False(manager.VerifyUserKey(File("public.xml"), changed));
            // Dropping the first character makes the key too short, and it must be rejected rather
            // than throw.
            Assert.False(manager.VerifyUserKey(File("public.xml"), key.Substring(1)));
            // A key signed with one private file must fail against the public file of another
            // pair.
            Assert.False(manager.VerifyUserKey(File("otherpublic.xml"), key));
            // An empty key gives a count of 0 rather than an exception.
            Assert.Equal(0, manager.GetUserCount(""));
        }

        [Fact]
        public void DecryptUserKeyGivesEmptyForWhatItCannotDecrypt()
        {
            var manager = new RsaKeyManager();
            manager.GenerateKeyFiles(File("private.xml"), File("public.xml"));
            var text = manager.GenerateUserKey(File("public.xml"), 5, DateTime.Today);

            // Decrypting with the public file instead of the private one gives an empty string
            // rather than throwing.
            Assert.Equal("", manager.DecryptUserKey(File("public.xml"), text));
            // Text that is not a cipher at all also gives an empty string.
            Assert.Equal("", manager.DecryptUserKey(File("private.xml"), "no cipher"));
        }

        [Fact]
        public void RegistrationCodeUnder30CharactersDoesNotVerify()
        {
            var dsa = new DsaKeyManager();
            dsa.GenerateKeyFiles(File("private.xml"), File("public.xml"));
            var rsa = new RsaKeyManager2();
            rsa.GenerateKeyFiles(File("rsaprivate.xml"), File("rsapublic.xml"));
            var hash = dsa.CreateRegistrationHash("key", "127.0.0.1", "jdoe@example.com");
            var dsaCode = dsa.GenerateRegistrationCode(File("private.xml"), hash);
            var rsaCode = rsa.GenerateRegistrationCode(File("rsaprivate.xml"), hash);

            // Cutting each valid code to 29 characters must fail verification for both the DSA and
            // the RSA manager.
            Assert.False(dsa.VerifyRegistrationCode(File("public.xml"), dsaCode.Substring(0, 29), hash));
            Assert.False(rsa.VerifyRegistrationCode(File("rsapublic.xml"), rsaCode.Substring(0, 29), hash));
        }
    }
}
