/*
 * Installs a root certificate file shipped beside this assembly into the local machine's trusted
 * root store. It then removes one older certificate found by a fixed thumbprint and grants the
 * Network Service account access to the newly added certificate. The host finds the class through
 * its MEF export and calls Run, which stores the logger that every later step uses.
 * InstallCertificate works through stages and records the first failure in a result value, and a
 * failure skips the stages after it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

using FM.Update.Extensions;
using System.Reflection;
namespace ReplaceBuypassRootCertificateExtension
{
    [Export(typeof(IUpdateExtension))]
    public class ReplaceBuypassRootCertificateExtension : IReplaceBuypassRootCertificateExtension
    {
        /// <summary>
        /// Assigned only in Run; the other methods log through it and assume Run has set it.
        /// </summary>
        private IExtensionsLogger log;
        /// <summary>
        /// Holds the first failing stage; any value other than Success makes InstallCertificate
        /// return false.
        /// </summary>
        private enum CertificateResultType
        {
            Success = 0,
            InvalidPassword,
            NoAccess,
            PermissionFailed
		}
        public string Name
        {
            get
            {
                return "Replace expired Buypass Root Certificate";
            }
        }
        public bool RunOnce
        {
            get
            {
                return true;
            }
        }
        public bool Run(IExtensionsLogger log, string connectionString)
        {
            this.log = log;
            return InstallCertificate();
        }
        private bool InstallCertificate()
        {
            CertificateResultType result = CertificateResultType.Success;

            log.LogStart();
            // Opening the local machine root store for writing usually needs administrative
            // rights, so a missing right shows up as an exception from Open.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
            }
            catch (Exception exception)
            {
                log.LogProgress("The user does not have access to the Certificates Store. Exception:\n" + exception);
                result = CertificateResultType.NoAccess;
            }

            // Stays null unless the certificate was added during this run, so access is granted
            // only on first install; if it is already present, the result stays Success with no
            // permission step.
            string modifyCertSubject = null;
            if (result != CertificateResultType.NoAccess)
            {
                try
                {
                    string filename = Path.Combine(GetDirectoryInfo().FullName, "bpcl3-ext.cer");

                    // Loaded with an empty password; a CryptographicException from loading,
                    // searching or changing the store is recorded as InvalidPassword and also
                    // skips the removal below.
                    X509Certificate2 certificate = new X509Certificate2(filename, string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    // validOnly is false, so an already installed copy counts even if it is not
                    // currently valid, which prevents adding a duplicate.
                    X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);
                    if (certificates.Count == 0)
                    {
                        store.Add(certificate);
                        log.LogProgress("Buypass Root Certificate installed.");
                        modifyCertSubject = certificate.Subject;
                    }

                    // remove the expired certificate
                    X509Certificate2Collection expiredCertificate = store.Certificates.Find(X509FindType.FindByThumbprint, "61573a11df0ed87ed5926522ead056d744b32371", false);                    
                    // Removes only when exactly one match exists; with zero matches there is
                    // nothing to remove.
                    if (expiredCertificate.Count == 1)
                    {
                        store.Remove(expiredCertificate[0]);
                    }
                }
                catch (System.Security.Cryptography.CryptographicException err)
                {
                    result = CertificateResultType.InvalidPassword;
                    log.LogProgress(string.Format("Certificate could not be installed due to:\n{0}", err.Message));
                }
                finally
                {
                    // Reached only when Open succeeded, and closes the store whether or not the
                    // changes worked.
                    store.Close();
                }
            }

            if (result == CertificateResultType.Success && !String.IsNullOrWhiteSpace(modifyCertSubject))
            {
                try
                {
                    GiveNetworkServiceUserAccess(modifyCertSubject);
                    log.LogProgress("Access to the new Certificate added to the Network Service user.");
                }
                catch (Exception)
                {
                    // Any exception from resolving the account or starting the helper ends here,
                    // but the certificate itself stays installed.
                    result = CertificateResultType.PermissionFailed;
                    log.LogProgress("Failed to add access to the certificate for the Network Service user.");
                }
            }
            bool success = (result == CertificateResultType.Success);
            log.LogEnd(success ? "Buypass Root  Certificate installed." : "Buypass Root  Certificate failed to install correctly.");
            return success;
        }
        /// <summary>
        /// Translates the Network Service SID into its localized account name, keeps the part after
        /// the backslash (for example "NT AUTHORITY\NETWORK SERVICE" gives "NETWORK SERVICE"), and
        /// passes it with the certificate subject to a helper executable in the assembly folder.
        /// </summary>
        private void GiveNetworkServiceUserAccess(string subject)
        {
            // Get localized network service user name
            string networkServiceUser =
                new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null)
                    .Translate(typeof(NTAccount)).Value.Split('\\')[1];
            // Embedded double quotes are escaped with a backslash, so a subject or account name
            // containing quotes still arrives as one argument.
            ProcessStartInfo winHttpCertCfgSecurity = new ProcessStartInfo()
            {
                Arguments = string.Format("-g -c LOCAL_MACHINE\\Root -s \"{0}\" -a \"{1}\"", subject.Replace("\"", "\\\""), networkServiceUser.Replace("\"", "\\\"")),
                CreateNoWindow = true,
                FileName = Path.Combine(GetDirectoryInfo().FullName, "winhttpcertcfg.exe"),
                UseShellExecute = false,
                RedirectStandardError = true 
            };

            Process p = new Process() { StartInfo = winHttpCertCfgSecurity };
            p.Start();
            // Reading stderr to the end before WaitForExit keeps the child process from blocking
            // on a full pipe.
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            p.Close();

            // Output on stderr is only logged and not thrown, so the caller still treats this step
            // as successful.
            if (!String.IsNullOrEmpty(error))
            {
                log.LogProgress("Error when setting certificate access:" + error);
            }
        }
        private static DirectoryInfo GetDirectoryInfo()
        {
            // Both the certificate file and the helper executable are looked up in this directory.
            return Directory.GetParent(Assembly.GetExecutingAssembly().Location);
        }
    }
}
