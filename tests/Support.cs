using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using FM.Update.Extensions;
using Xunit;

// The certificate tests share the machine store.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Keeps every message in call order, including the null that LogStart gives when called
    /// without a message.
    /// </summary>
    public class ListLogger : IExtensionsLogger
    {
        public List<string> Lines { get; } = new List<string>();
        public void LogStart(string message = null) => Lines.Add(message);
        public void LogProgress(string message) => Lines.Add(message);
        public void LogEnd(string message) => Lines.Add(message);
    }

    public static class Support
    {
        /// <summary>
        /// BuildFolder takes the name of this folder's parent as the build configuration.
        /// </summary>
        internal static readonly DirectoryInfo TestFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

        // tests/bin/<configuration>/net48 beside <folder>/bin/<configuration>/net48
        public static string BuildFolder(string folder) => Path.Combine(TestFolder.FullName, "..", "..", "..", "..", folder,
            "bin", TestFolder.Parent.Name, "net48");

        /// <summary>
        /// Single throws unless the folder exports exactly one IUpdateExtension.
        /// </summary>
        public static IUpdateExtension Extension(string folder) => Example.Program.Compose(new[] { BuildFolder(folder) }).Single();

        /// <summary>Runs the example as the updater would, on these extension folders, and returns what it printed.</summary>
        public static string RunExample(string connectionString, params string[] folders)
        {
            // The connection string and each folder are quoted because they can contain spaces, as
            // "Data Source" does.
            var process = Process.Start(new ProcessStartInfo(Path.Combine(TestFolder.FullName, "Example.exe"),
                $"\"{connectionString}\" " + string.Join(" ", folders.Select(folder => $"\"{BuildFolder(folder)}\"")))
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before WaitForExit keeps a full output pipe from blocking the
            // child forever.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public static X509Certificate2[] Certificates(string folder, params string[] files) =>
            files.Select(file => new X509Certificate2(Path.Combine(BuildFolder(folder), file))).ToArray();

        public static bool InStore(StoreName name, X509Certificate2 certificate)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 1;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>Runs body with these certificates absent from the machine store, and removes them again after.</summary>
        public static void WithoutInStore(StoreName name, X509Certificate2[] certificates, Action body)
        {
            // Removing first means body starts without the certificates even if an earlier run
            // left them in the store.
            RemoveFromStore(name, certificates);
            try
            {
                body();
            }
            finally
            {
                RemoveFromStore(name, certificates);
            }
        }

        private static void RemoveFromStore(StoreName name, IEnumerable<X509Certificate2> certificates)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            // Opening a LocalMachine store for ReadWrite needs administrator rights, so these
            // tests need an elevated process.
            store.Open(OpenFlags.ReadWrite);
            foreach (var certificate in certificates)
            {
                store.Remove(certificate);
            }
            store.Close();
        }
    }

    /// <summary>The SQL Server stand-in on a free port, with a state file of its own.</summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        private readonly Process process;
        private readonly int port;

        public SqlServerStandIn(string state)
        {
            StatePath = Path.GetTempFileName();
            File.WriteAllText(StatePath, state);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo(Path.Combine(Support.TestFolder.FullName, "SqlServer.exe"),
                $"{port} \"{StatePath}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine(); // listening
        }

        public string StatePath { get; }

        public string ConnectionString(string database) => $"Data Source=127.0.0.1,{port};Initial Catalog={database};User ID=sa;Password=stand-in";

        /// <summary>
        /// Trimming drops the leading spaces of row lines, so tests compare rows such as
        /// "RF.Id=other" directly.
        /// </summary>
        public string[] State => File.ReadAllLines(StatePath).Select(line => line.Trim()).ToArray();

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            File.Delete(StatePath);
        }
    }
}
