using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

// The store's path is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace diskmgmt.Tests
{
    /// <summary>
    /// Each test works on its own copy of the sample machine, with the diskpart stand-in on PATH.
    /// </summary>
    public abstract class MachineTest : IDisposable
    {
        protected const ulong MiB = 1048576;
        protected const ulong GiB = 1024 * MiB;

        private static readonly string StubsDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));

        static MachineTest()
        {
            Environment.SetEnvironmentVariable("PATH", StubsDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        protected MachineTest()
        {
            this._store = Path.Combine(Path.GetTempPath(), string.Format("machine-{0}.json", Guid.NewGuid()));
            File.Copy(Path.Combine(StubsDirectory, "machine.json"), this._store);
            Environment.SetEnvironmentVariable("WMI_STORE", this._store);
        }

        /// <summary>
        /// Changes one property of the instance with that ObjectId in the store.
        /// </summary>
        protected void SetProperty(string objectId, string name, JsonNode value)
        {
            JsonNode root = JsonNode.Parse(File.ReadAllText(this._store));
            root["Instances"].AsArray().Single(instance => (string)instance["ObjectId"] == objectId)[name] = value;
            File.WriteAllText(this._store, root.ToJsonString());
        }

        public void Dispose()
        {
            File.Delete(this._store);
        }

        private string _store;
    }
}
