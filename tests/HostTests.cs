using System;
using System.IO;
using CyveTor.ExampleHost;
using Oblatix.CyveTor.Client;
using Xunit;

// One host at a time, as in the client: plug-ins register into static state such as AutoMapper's maps.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>A test's own example host over a new data folder.</summary>
    public abstract class HostTests : IDisposable
    {
        /// <summary>
        /// Each test gets a folder of its own, so no test sees another's database.
        /// </summary>
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "cyvetor-tests", Guid.NewGuid().ToString("N"));
        private PluginHost _host;

        protected PluginHost Host
        {
            // The host is created on first use, so a test can write files into the folder before
            // the host opens it.
            get { return _host ?? (_host = new PluginHost(DataFolder)); }
        }

        /// <summary>Writes a data file that the stand-ins of outside services answer from.</summary>
        protected static void WriteServiceData(string name, string content)
        {
            // This folder is shared by all tests, as is the process-wide variable pointing at it;
            // that only works because tests never run in parallel.
            var folder = Path.Combine(Path.GetTempPath(), "cyvetor-tests", "services");
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable(ServiceData.FolderVariable, folder);
            File.WriteAllText(Path.Combine(folder, name), content);
        }

        /// <summary>A local time of the day as the outside services write it: in UTC.</summary>
        protected static string Utc(int hour, int day = 10)
        {
            // Example: at UTC+1, Utc(9) gives "2026-12-10T08:00:00.0000000Z", which reads back as
            // 09:00 local.
            return new DateTime(2026, 12, day, hour, 0, 0, DateTimeKind.Local).ToUniversalTime().ToString("o");
        }

        public virtual void Dispose()
        {
            if (_host != null)
            {
                _host.Dispose();
            }
            // The host is disposed first so it holds nothing open in the folder being deleted.
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
        }
    }
}
