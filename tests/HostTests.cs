using System;
using System.IO;
using CyveTor.ExampleHost;

namespace Backend.Tests
{
    /// <summary>A test's own example host over a new data folder.</summary>
    public abstract class HostTests : IDisposable
    {
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "cyvetor-tests", Guid.NewGuid().ToString("N"));
        private PluginHost _host;

        protected PluginHost Host
        {
            get { return _host ?? (_host = new PluginHost(DataFolder)); }
        }

        public virtual void Dispose()
        {
            if (_host != null)
            {
                _host.Dispose();
            }
            if (Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
        }
    }
}
