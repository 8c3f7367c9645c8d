using System;
using System.IO;
using TELTATRO.CoreKit;
using TELTATRO.LicensingKeyKit;

// Makes a DSA key pair in the folder given (else a new temporary folder), two user keys for 5 users,
// and prints each key with what VerifyUserKey and GetUserCount give for it.
var folder = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory().FullName;
Directory.CreateDirectory(folder);
var privateFile = new Url(Path.Combine(folder, "private.xml"));
var publicFile = new Url(Path.Combine(folder, "public.xml"));

using (var manager = new DsaKeyManager())
{
    manager.GenerateKeyFiles(privateFile, publicFile);
    foreach (var key in manager.GenerateUserKeys(privateFile, "AB", 5, 2))
        Console.WriteLine("{0} {1} {2}", key, manager.VerifyUserKey(publicFile, key), manager.GetUserCount(key));
}
