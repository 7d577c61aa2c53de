using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using static Security.Tests.Support;

namespace Security.Tests
{
    public class ExtensionTests
    {
        /// <summary>
        /// Loaded from the RfCertificate_2_0 build folder. rf is looked for in the My store and
        /// rfRoots in Root.
        /// </summary>
        private static readonly X509Certificate2[] rf = Certificates("RfCertificate_2_0", "RF_sert_2015_2018_krypt_Prod.cer");
        private static readonly X509Certificate2[] rfRoots = Certificates("RfCertificate_2_0", "BPClass3RootCA.cer", "BPClass3CA3.cer");

        /// <summary>
        /// Removes rf from My and rfRoots from Root before body runs, and removes both again
        /// afterwards, even when body throws.
        /// </summary>
        private static void WithoutRfCertificates(Action body) =>
            WithoutInStore(StoreName.My, rf, () => WithoutInStore(StoreName.Root, rfRoots, body));

        [Fact]
        public void TheFourExtensionsAreComposedFromTheirBuildFolders()
        {
            var extensions = Example.Program.Compose(new[]
            {
                "FestCertificatesExtension", "ReplaceBuypassRootCertificateExtension", "RfCertificate_2_0", "SetSqlServerFullRecoveryExtension"
            }.Select(BuildFolder));

            // Sorting ordinally makes the check independent of the order in which MEF returns
            // exports. Four entries mean the folders export exactly four extensions between them.
            Assert.Equal(new[]
            {
                "BP CA Sertifikat i FEST: True",
                "Replace expired Buypass Root Certificate: True",
                "Sertifikat i Reseptformidleren 2015-2018: True",
                "Set the FM database to FULL RECOVERY: False"
            }, extensions.Select(e => $"{e.Name}: {e.RunOnce}").OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void FestInstallsBothCertificatesIntoRootAndNothingOnASecondRun()
        {
            var certificates = Certificates("FestCertificatesExtension", "BPClass2RootCA.cer", "BPClass2CA2.cer");
            WithoutInStore(StoreName.Root, certificates, () =>
            {
                var extension = Extension("FestCertificatesExtension");
                var log = new ListLogger();
                Assert.True(extension.Run(log, null));
                Assert.All(certificates, certificate => Assert.True(InStore(StoreName.Root, certificate)));
                Assert.Contains("CN=Placeholder for BPClass2RootCA.cer, O=Security placeholder, C=NO installed.", log.Lines);
                Assert.Contains("CN=Placeholder for BPClass2CA2.cer, O=Security placeholder, C=NO installed.", log.Lines);

                var rerun = new ListLogger();
                Assert.True(extension.Run(rerun, null));
                // The second run must log no Placeholder line, so certificates already in Root are
                // not installed again. The null check covers a LogStart call made without a
                // message.
                Assert.DoesNotContain(rerun.Lines, line => line != null && line.Contains("Placeholder"));
            });
        }

        [Fact]
        public void ReplaceBuypassRootInstallsTheNewRootAndGrantsAccess()
        {
            var certificates = Certificates("ReplaceBuypassRootCertificateExtension", "bpcl3-ext.cer");
            WithoutInStore(StoreName.Root, certificates, () =>
            {
                var log = new ListLogger();
                Assert.True(Extension("ReplaceBuypassRootCertificateExtension").Run(log, null));
                Assert.True(InStore(StoreName.Root, certificates[0]));
                Assert.Contains("Access to the new Certificate added to the Network Service user.", log.Lines);
                Assert.DoesNotContain(log.Lines, line => line != null && line.StartsWith("Error when setting certificate access"));
            });
        }

        [Fact]
        public void FullRecoveryIsSetOnTheFmDatabaseAndItsDocumentsDatabases()
        {
            using (var server = new SqlServerStandIn("FM SIMPLE\nFM.Documents.A SIMPLE\nFM.Documents.B FULL\nOther SIMPLE\n"))
            {
                var log = new ListLogger();
                Assert.True(Extension("SetSqlServerFullRecoveryExtension").Run(log, server.ConnectionString("FM")));
                // FM and both FM.Documents databases end FULL while Other stays SIMPLE.
                // FM.Documents.B was FULL already, so the IF skips its ALTER.
                Assert.Equal(new[] { "FM FULL", "FM.Documents.A FULL", "FM.Documents.B FULL", "Other SIMPLE" }, server.State);
                Assert.Equal(new[]
                {
                    "SQL Server database [FM] successfully configured",
                    "SQL Server database [FM.Documents.B] successfully configured",
                    "SQL Server database [FM.Documents.A] successfully configured"
                }, log.Lines.Skip(1));
            }
        }

        [Fact]
        public void RfCertificateInstallsItsCertificatesAndWritesThemToTheFmDatabase()
        {
            WithoutRfCertificates(() =>
            {
                // Rows are indented by one space. Other's RF.Id row must stay as it was, since the
                // updates go only to the FM database that the connection names.
                using (var server = new SqlServerStandIn("FM SIMPLE\n RF.Certificate=old\n RF.DnsIdentity=old\n RF.Id=old\nOther SIMPLE\n RF.Id=other\n"))
                {
                    Assert.True(Extension("RfCertificate_2_0").Run(new ListLogger(), server.ConnectionString("FM")));
                    Assert.All(rfRoots, certificate => Assert.True(InStore(StoreName.Root, certificate)));
                    Assert.True(InStore(StoreName.My, rf[0]));
                    Assert.Equal(new[]
                    {
                        "FM SIMPLE", "RF.Certificate=" + rf[0].Thumbprint, "RF.DnsIdentity=Placeholder for RF_sert_2015_2018_krypt_Prod.cer",
                        "RF.Id=987654321", "Other SIMPLE", "RF.Id=other"
                    }, server.State);
                }
            });
        }

        [Fact]
        public void RfCertificateLogsAMissingSystemConfigurationRowAndStillSetsTheOthers()
        {
            WithoutRfCertificates(() =>
            {
                // There is no RF.Certificate row, so its update affects zero rows. Run then
                // returns false, yet RF.Id is still written.
                using (var server = new SqlServerStandIn("FM SIMPLE\n RF.DnsIdentity=\n RF.Id=\n"))
                {
                    var log = new ListLogger();
                    Assert.False(Extension("RfCertificate_2_0").Run(log, server.ConnectionString("FM")));
                    Assert.Contains("The certificate was installed but it was not possible to set it on the FM database.", log.Lines);
                    Assert.Contains("RF Certificate failed to install correctly.", log.Lines);
                    Assert.Contains("RF.Id=987654321", server.State);
                }
            });
        }

        [Fact]
        public void NetworkServiceIsGrantedAccessInTheStoreThatEachNewCertificateWentInto()
        {
            var fest = Certificates("FestCertificatesExtension", "BPClass2RootCA.cer", "BPClass2CA2.cer");
            WithoutRfCertificates(() => WithoutInStore(StoreName.Root, fest, () =>
            {
                using (var server = new SqlServerStandIn("FM SIMPLE\n RF.Certificate=\n RF.DnsIdentity=\n RF.Id=\n"))
                {
                    var output = RunExample(server.ConnectionString("FM"), "FestCertificatesExtension", "RfCertificate_2_0");
                    string Granted(X509Certificate2 certificate, string store) =>
                        $"Granted NETWORK SERVICE access to \"{certificate.Subject}\" in LOCAL_MACHINE\\{store}.";
                    Assert.Contains(Granted(fest[1], "Root"), output);
                    Assert.Contains(Granted(rfRoots[1], "Root"), output);
                    Assert.Contains(Granted(rf[0], "My"), output);
                }
            }));
        }

        [Fact]
        public void ParseReadsOneFieldOfASubject()
        {
            // CreateDelegate with no target works only if Parse is a public static method that
            // takes two strings and returns a string.
            var parse = (Func<string, string, string>)Delegate.CreateDelegate(typeof(Func<string, string, string>),
                Extension("RfCertificate_2_0").GetType().GetMethod("Parse"));
            const string subject = "CN=rf.example, SERIALNUMBER=123456789, O=Org, C=NO";

            // The key matches with or without its trailing '=', and "C" yields NO rather than the
            // CN value. A missing key, an empty value or a null subject each give null.
            Assert.Equal("rf.example", parse(subject, "CN"));
            Assert.Equal("123456789", parse(subject, "SERIALNUMBER="));
            Assert.Equal("NO", parse(subject, "C"));
            Assert.Null(parse(subject, "OU"));
            Assert.Null(parse("CN=, O=Org", "CN"));
            Assert.Null(parse(null, "CN"));
        }
    }
}
