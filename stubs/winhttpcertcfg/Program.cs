// Stand-in for Windows' winhttpcertcfg.exe. It takes only the call that the extensions make,
// "-g -c LOCAL_MACHINE\<store> -s <subject> -a <account>", looks the certificate up by subject in
// that LocalMachine store, and reports the grant. It changes no access rights.
using System;
using System.Security.Cryptography.X509Certificates;

namespace WinHttpCertCfg
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string store = null, subject = null, account = null;
            bool grant = false;
            for (var i = 0; i < args.Length; i++)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i].ToLowerInvariant())
                {
                    case "-g": grant = true; continue;
                    case "-c": store = value; break;
                    case "-s": subject = value; break;
                    case "-a": account = value; break;
                    default: return Fail("Unknown argument: " + args[i]);
                }
                i++;
            }

            // Under Mono the backslash of LOCAL_MACHINE\<store> arrives dropped.
            const string location = "LOCAL_MACHINE";
            StoreName storeName;
            if (!grant || subject == null || account == null || store == null
                || !store.StartsWith(location, StringComparison.OrdinalIgnoreCase)
                || !Enum.TryParse(store.Substring(location.Length).TrimStart('\\'), true, out storeName))
            {
                return Fail("Usage: winhttpcertcfg -g -c LOCAL_MACHINE\\<store> -s <subject> -a <account>");
            }

            var x509Store = new X509Store(storeName, StoreLocation.LocalMachine);
            x509Store.Open(OpenFlags.ReadOnly);
            try
            {
                if (x509Store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false).Count == 0)
                {
                    return Fail($"No certificate with subject \"{subject}\" in LOCAL_MACHINE\\{storeName}.");
                }
            }
            finally
            {
                x509Store.Close();
            }

            Console.WriteLine($"Granted {account} access to \"{subject}\" in LOCAL_MACHINE\\{storeName}.");
            return 0;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
