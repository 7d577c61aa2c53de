using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data.SqlClient;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using FM.Update.Extensions;

namespace RfCertificate_2_0
{
    /// <summary>
    /// Exported through MEF so the updater can discover the extension. RunOnce keeps it from being
    /// run more than once.
    /// </summary>
    [Export(typeof (IUpdateExtension))]
    public class RfCertificateExtension : IRfCertificateExtension
    {
        private IExtensionsLogger log;

        /// <summary>
        /// Set by Run. The public setters read it, so Run must be called before they are used.
        /// </summary>
        private static string connectionString;

        private enum CertificateResultType
        {
            Success,
            InvalidPassword,
            NoAccess,
            PermissionFailed,
            FailedToUpdateFm
        }

        public string Name
        {
            get { return "Sertifikat i Reseptformidleren 2015-2018"; }
        }

        public bool RunOnce
        {
            get { return true; }
        }

        public bool Run(IExtensionsLogger log, string connectionString)
        {
            this.log = log;
            RfCertificateExtension.connectionString = connectionString;
            // Add the root certificate needed for the RF certificate to the root of the computer
            var rootCertSuccess = InstallRootCertificates();
            // Install the rf certificate
            var certSuccess = InstallCertificate();
            // The run succeeds only when both steps succeed, so a failed step is retried on the
            // next update. The roots are installed first because the RF certificate depends on them.
            return rootCertSuccess && certSuccess;
        }

        private bool InstallCertificate()
        {
            var success = CertificateResultType.Success;

            log.LogStart(null);

            // Open the certificates store
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);

            // Open it in ReadWrite mode
            try
            {
                store.Open(OpenFlags.ReadWrite);
            }
            catch (Exception)
            {
                // Without store access nothing is installed, and the method returns false.
                log.LogProgress("The user does not access to the Certificates Store.");
                success = CertificateResultType.NoAccess;
            }

            string subject = null;

            if (success != CertificateResultType.NoAccess)
            {
                // Only CryptographicException is caught here. Errors from the database updates
                // propagate out of this method, after the finally has closed the store.
                try
                {
                    // Get the rf certificate file
                    var certFile = Path.Combine(GetDirectoryInfo().FullName,
                                                "RF_sert_2015_2018_krypt_Prod.cer");

                    // Create a cert obejct from the file
                    var cert = new X509Certificate2(certFile,
                                                    string.Empty,
                                                    X509KeyStorageFlags.MachineKeySet |
                                                    X509KeyStorageFlags.Exportable |
                                                    X509KeyStorageFlags.PersistKeySet);
                    // Add the certificate
                    store.Add(cert);

                    log.LogProgress("RF Certificate installed.");
                    subject = cert.Subject;
                    var thumbprint = cert.Thumbprint;
                    // Parse returns null when a field is absent, and the setters then store an
                    // empty string.
                    var identity = Parse(cert.Subject, "CN");
                    var rfId = Parse(cert.Subject, "SERIALNUMBER");
                    // Each update runs even if an earlier one failed, and any failure marks the
                    // result FailedToUpdateFm.
                    if (!ReplaceRfCertificateThumbprint(thumbprint))
                    {
                        success = CertificateResultType.FailedToUpdateFm;
                        log.LogProgress("The certificate was installed but it was not possible to set it on the FM database.");
                    }
                    if (!SetRfDnsIdentity(identity))
                    {
                        success = CertificateResultType.FailedToUpdateFm;
                        log.LogProgress("The certificate was installed but it was not possible to set its DNS identity on the FM database.");
                    }
                    if (!SetRfId(rfId))
                    {
                        success = CertificateResultType.FailedToUpdateFm;
                        log.LogProgress("The certificate was installed but it was not possible to set its ID on the FM database.");
                    }
                }
                catch (CryptographicException ex)
                {
                    // Any CryptographicException while loading or adding the certificate is
                    // reported as InvalidPassword.
                    success = CertificateResultType.InvalidPassword;
                    log.LogProgress(string.Format("Certificate could not be installed due to:\n{0}", ex.Message));
                }
                finally
                {
                    // Close the store
                    store.Close();
                }
            }

            // Access is granted only when the store add and all three database updates succeeded
            // and the certificate has a non-blank subject.
            if (success == CertificateResultType.Success && !string.IsNullOrWhiteSpace(subject))
            {
                // If we successfully added the certificate we need to give
                // the network service read access to be able to do web service calls
                try
                {
                    // Give the network service user access to the private key
                    GiveNetworkServiceUserAccess(subject, "MY");

                    log.LogProgress(
                        "Access to the new Certificate added to the Network Service user.");
                }
                catch (Exception)
                {
                    success = CertificateResultType.PermissionFailed;
                    log.LogProgress(
                        "Failed to add access to the certificate for the Network Service user.");
                }
            }

            var retVal = (success == CertificateResultType.Success);
            log.LogEnd(retVal
                           ? "RF Certificate installed."
                           : "RF Certificate failed to install correctly.");
            return retVal;
        }

        /// <summary>
        /// Installs the roots needed for the FM Certificate to work
        /// http://www.buypass.no/Bedrift/Produkter/Sertifikater/Buypass-Class-3# (Section 1.1.7 - Last checked 16/1 2014)
        /// </summary>
        /// <returns>True if roots where installed, false if not</returns>
        private bool InstallRootCertificates()
        {
            var success = CertificateResultType.Success;


            log.LogStart(null);

            // Open the certificates store
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            // Open it in ReadWrite mode
            try
            {
                store.Open(OpenFlags.ReadWrite);
            }
            catch (Exception ex)
            {
                log.LogProgress("The user does not have access to the Certificates Store. Exception:\n" + ex);
                success = CertificateResultType.NoAccess;
            }
            string subject = null;
            if (success != CertificateResultType.NoAccess)
            {
                var fileNames = new List<string>
                    {
                        "BPClass3RootCA.cer",
                        "BPClass3CA3.cer",
                    };
                try
                {
                    // An exception on one file leaves ForEach, so the files after it are not
                    // processed.
                    fileNames.ForEach(certName =>
                    {
                        // Get the certificate file
                        var certFile = Path.Combine(GetDirectoryInfo().FullName, certName);

                        // Create a cert obejct from the file
                        var cert = new X509Certificate2(certFile,
                                                        string.Empty,
                                                        X509KeyStorageFlags.MachineKeySet |
                                                        X509KeyStorageFlags.Exportable |
                                                        X509KeyStorageFlags.PersistKeySet);

                        // only add the certificate if it doesn't exist
                        var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint,
                                                                     cert.Thumbprint,
                                                                     false);
                        // Matching on thumbprint keeps reruns from adding duplicates. subject
                        // is set only when a certificate is actually added, so the access grant
                        // below runs only if at least one certificate was new.
                        if (certCollection.Count == 0)
                        {
                            // Add the certificate
                            store.Add(cert);

                            log.LogProgress(string.Format("{0} installed.", cert.SubjectName.Name));
                            // When both files are new, the subject of the last one added is the
                            // one passed on.
                            subject = cert.Subject;
                        }
                    });
                }
                catch (CryptographicException ex)
                {
                    success = CertificateResultType.InvalidPassword;
                    log.LogProgress(string.Format("Certificate could not be installed due to:\n{0}", ex.Message));
                }
                finally
                {
                    // Close the store
                    store.Close();
                }
            }
            if (success == CertificateResultType.Success && !string.IsNullOrWhiteSpace(subject))
            {
                // If we successfully added the certificate we need to give
                // the network service read access to be able to do web service calls
                try
                {
                    // Give the network service user access to the private key
                    GiveNetworkServiceUserAccess(subject, "Root");

                    log.LogProgress("Access to the new Certificates added to the Network Service user.");
                }
                catch (Exception)
                {
                    success = CertificateResultType.PermissionFailed;
                    log.LogProgress("Failed to add access to the certificates for the Network Service user.");
                }
            }

            var retVal = (success == CertificateResultType.Success);
            log.LogEnd(retVal  ? "Buypass Root and CA Certificate installed." :
                                 "Buypass Root and CA Certificate failed to install correctly.");

            return retVal;
        }

        public bool ReplaceRfCertificateThumbprint(string thumbprint)
        {
            // Open a connection to the fm database
            using (var sql = new SqlConnection(ConnectionString))
            {
                sql.Open();
                var sqlString = "update SystemConfiguration set Value = @value where Id = 'RF.Certificate'";
                var command = new SqlCommand(sqlString, sql);
                // A null value would leave the parameter unsupplied, so null is written as an
                // empty string.
                command.Parameters.AddWithValue("@value", thumbprint ?? string.Empty);
                // True only when exactly one row matched. A missing 'RF.Certificate' row is not
                // inserted and yields false.
                return command.ExecuteNonQuery() == 1;
            }
        }

        public bool SetRfDnsIdentity(string identity)
        {
            using (var sql = new SqlConnection(ConnectionString))
            {
                sql.Open();
                var sqlString = "update SystemConfiguration set Value = @value where Id = 'RF.DnsIdentity'";
                var command = new SqlCommand(sqlString, sql);
                command.Parameters.AddWithValue("@value", identity ?? string.Empty);
                return command.ExecuteNonQuery() == 1;
            }
        }

        public bool SetRfId(string id)
        {
            using (var sql = new SqlConnection(ConnectionString))
            {
                sql.Open();
                var sqlString = "update SystemConfiguration set Value = @value where Id = 'RF.Id'";
                var command = new SqlCommand(sqlString, sql);
                command.Parameters.AddWithValue("@value", id ?? string.Empty);
                return command.ExecuteNonQuery() == 1;
            }
        }

        private static string ConnectionString
        {
            get { return connectionString; }
        }

        /// <summary>
        /// Gives the network service user access to the certificate for the certificate
        /// </summary>
        /// <param name="subject">The subject used to identify the certificate</param>
        /// <param name="store">The LocalMachine store that holds the certificate</param>
        private void GiveNetworkServiceUserAccess(string subject, string store)
        {
            var acc = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
            // Get the name (Network service is not included in BUILTIN\USERS)
            var accName = acc.Translate(typeof (NTAccount)).Value.Split(new[] {'\\'})[1];

            var startInfo = new ProcessStartInfo
                {
                    Arguments = string.Format("-g -c LOCAL_MACHINE\\{2} -s \"{0}\" -a \"{1}\"", subject, accName, store), 
                    CreateNoWindow = true, 
                    FileName = Path.Combine(GetDirectoryInfo().FullName, "winhttpcertcfg.exe"),
                    UseShellExecute = true
            };

            var process = new Process {StartInfo = startInfo};
            process.Start();
            // Blocks until the tool exits, so the caller logs success only after the grant has
            // run.
            process.WaitForExit();
            process.Close();
        }

        public static string Parse(string subject, string delimiter)
        {
            if (subject == null)
            {
                return null;
            }

            // Callers may pass the key with or without the trailing '=', and both forms match.
            if (!delimiter.EndsWith("="))
            {
                delimiter += "=";
            }
            if (!subject.Contains(delimiter))
            {
                return null;
            }

            var index = subject.IndexOf(delimiter) + delimiter.Length;
            // IndexOf returns -1 when no comma follows, which makes the length negative, and the
            // rest of the string is taken. For example, "CN=abc, SERIALNUMBER=123" with
            // "SERIALNUMBER" gives index 20 and length -21, so the result is "123". With "CN" the
            // comma sits at 6 and index is 3, so the result is "abc".
            var delimitedLength = subject.IndexOf(',', index) - index;
            // A field with an empty value, as in "CN=,", yields null rather than an empty string.
            if (delimitedLength == 0)
            {
                return null;
            }

            return delimitedLength > 0 ? subject.Substring(index, delimitedLength) : subject.Substring(index);
        }

        private static DirectoryInfo GetDirectoryInfo()
        {
            // The certificate files and winhttpcertcfg.exe are resolved relative to this folder.
            return Directory.GetParent(Assembly.GetExecutingAssembly().Location);
        }
    }
}
