/*
 * Installs two certificate files shipped beside the assembly into the local machine's trusted root
 * store and then grants the Network Service account access to them. Run keeps the logger and calls
 * InstallCertificates. InstallCertificates carries one result value through three stages: opening
 * the store, adding certificates and granting permissions. A failure at any stage sets its own
 * result and keeps the later stages from running. Run returns true only when the result is still
 * Success.
 */
namespace FestCertificatesExtension
{
    using FM.Update.Extensions;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;

    /// <summary>
    /// MEF export, so a host composing IUpdateExtension parts discovers this class.
    /// </summary>
    [Export(typeof(IUpdateExtension))]
    public class FestCertificatesExtension : IFestCertificatesExtension
    {
        private IExtensionsLogger log;
        public string Name { get { return "BP CA Sertifikat i FEST"; } }
        public bool RunOnce { get { return true; } }

        public bool Run(IExtensionsLogger log, string connectionString)
        {
            this.log = log;
            return InstallCertificates();
        }

        private enum CertificateResultType
        {
            Success, InvalidPassword, NoAccess, PermissionFailed
        }

        private bool InstallCertificates()
        {
            var result = CertificateResultType.Success;
            log.LogStart();

            // Opening the machine-wide root store for writing usually requires administrator
            // rights; a failure sets NoAccess and skips installation entirely.
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
            }
            catch (Exception ex)
            {
                log.LogProgress($"The user does not have access to the Certificates Store. Exception:\n{ex}");
                result = CertificateResultType.NoAccess;
            }

            // Holds the subject of the most recently added certificate; it stays null when every
            // certificate was already present, which skips the permission step.
            string subject = null;

            if (result != CertificateResultType.NoAccess)
            {
                var certificates = new List<string>
                {
                    "BPClass2RootCA.cer",
                    "BPClass2CA2.cer"
                };

                try
                {
                    certificates.ForEach(certName =>
                    {
                        var filePath = Path.Combine(GetDirectoryInfo().FullName, certName);
                        // The files are loaded with an empty password; any CryptographicException
                        // from loading or adding is reported as InvalidPassword.
                        X509Certificate2 certificateToAdd = new X509Certificate2(filePath, string.Empty,
                            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                        // validOnly is false, so an expired or untrusted copy with the same
                        // thumbprint still counts as installed and is not added again.
                        var existingCertificates = store.Certificates.Find(X509FindType.FindByThumbprint, certificateToAdd.Thumbprint, false);
                        if (existingCertificates.Count == 0)
                        {
                            store.Add(certificateToAdd);
                            log.LogProgress($"{certificateToAdd.SubjectName.Name} installed.");

                            // Remember for proper access control
                            subject = certificateToAdd.Subject;
                        }
                    });
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // The exception ends the ForEach, so certificates after the failing one are
                    // not attempted, while any already added stay in the store.
                    result = CertificateResultType.InvalidPassword;
                    log.LogProgress($"Certificate could not be installed due to:\n{ex.Message}");
                }
                finally
                {
                    store.Close();
                }
            }    

            // Only the last added subject is passed on; for example, if both files are new,
            // subject holds the second certificate's subject.
            if (result == CertificateResultType.Success && !string.IsNullOrWhiteSpace(subject))
            {
                // Provide access to the Network Service user
                try
                {
                    GiveNetworkServiceUserAccess(subject);
                    log.LogProgress("Access to the new Certificates added to the Network Service user.");
                }
                catch (Exception)
                {
                    result = CertificateResultType.PermissionFailed;
                    log.LogProgress("Failed to add access to the certificates for the Network Service user.");
                }
            }    

            bool updateSucceeded = result == CertificateResultType.Success;
            log.LogEnd(updateSucceeded ? "Buypass Root and CA Certificate installed." : "Buypass Root and CA Certificate failed to install correctly.");

            return updateSucceeded;
        }

        private void GiveNetworkServiceUserAccess(string subject)
        {
            var sid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
            // Translating the well-known SID gives a domain-qualified name such as NT
            // AUTHORITY\NETWORK SERVICE; the part after the backslash is the account name.
            var networkServiceUsername = sid.Translate(typeof (NTAccount)).Value.Split('\\')[1];

            // Double quotes in the subject are backslash-escaped so the value stays a single
            // quoted argument on the command line.
            var escapedSubject = subject.Replace("\"", "\\\"");

            var startInfo = new ProcessStartInfo
            {
                Arguments = $@"-g -c LOCAL_MACHINE\Root -s ""{escapedSubject}"" -a ""{networkServiceUsername}""",
                CreateNoWindow = true,
                FileName = Path.Combine(GetDirectoryInfo().FullName, "winhttpcertcfg.exe"),
                UseShellExecute = true
            };

            var proc = new Process {StartInfo = startInfo};
            proc.Start();
            // The tool's exit code is not read, so only exceptions from starting or waiting on the
            // process turn into PermissionFailed.
            proc.WaitForExit();
            proc.Close();
        }

        private static DirectoryInfo GetDirectoryInfo()
        {
            // Both certificate files and winhttpcertcfg.exe are looked up in the folder containing
            // this assembly.
            return Directory.GetParent(Assembly.GetExecutingAssembly().Location);
        }
    }
}
