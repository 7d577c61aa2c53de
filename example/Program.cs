// Does the updater's part and no more: composes what each extension folder exports as
// IUpdateExtension through MEF, and runs each extension with a console logger.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using FM.Update.Extensions;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A connection string and at least one extension folder are required. Exit code 2
            // marks bad usage, 1 a failed extension and 0 success.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Example.exe <connection string> <extension folder>...");
                return 2;
            }

            var allSucceeded = true;
            // Every extension exported from any of the folders runs in turn, with the first
            // argument as its connection string, and one failure does not stop the rest.
            foreach (var extension in Compose(args.Skip(1)))
            {
                Console.WriteLine($"{extension.Name} (RunOnce: {extension.RunOnce})");
                bool result;
                // An exception counts as a false result, so a throwing extension neither ends the
                // loop nor hides later results.
                try
                {
                    result = extension.Run(new ConsoleLogger(), args[0]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"  Run failed: {ex.GetType().Name}: {ex.Message}");
                    result = false;
                }
                Console.WriteLine($"  Result: {result}");
                allSucceeded &= result;
            }
            return allSucceeded ? 0 : 1;
        }

        public static IEnumerable<IUpdateExtension> Compose(IEnumerable<string> folders)
        {
            // The folders become absolute paths in one aggregate catalog, so exports from all of
            // them come back from a single query.
            var catalog = new AggregateCatalog(folders.Select(folder => new DirectoryCatalog(Path.GetFullPath(folder))));
            return new CompositionContainer(catalog).GetExportedValues<IUpdateExtension>();
        }

        private class ConsoleLogger : IExtensionsLogger
        {
            public void LogStart(string message = null) => Console.WriteLine($"  [start] {message}");
            public void LogProgress(string message) => Console.WriteLine($"  [progress] {message}");
            public void LogEnd(string message) => Console.WriteLine($"  [end] {message}");
        }
    }
}
