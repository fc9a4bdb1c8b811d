/*
 * Tests the checks run before the client starts. The fixture builds a Client folder whose
 * runtimeconfig lists the runtime under includedFrameworks. It adds empty files for the runtime
 * and native libraries the checks look for, and msquic.dll is not among them.
 */
using System;
using System.IO;
using System.Threading;
using Ralverix.Update;
using Xunit;

namespace Ralverix.Update.Tests
{
    public class PrerequisitesTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "ralverix-" + Guid.NewGuid().ToString("N"));
        private readonly string client;

        public PrerequisitesTests()
        {
            client = Path.Combine(root, "Client");
            Directory.CreateDirectory(client);
            File.WriteAllText(Path.Combine(client, "Ralverix.Client.runtimeconfig.json"), "{\"runtimeOptions\":{\"includedFrameworks\":[{\"name\":\"Microsoft.NETCore.App\"}]}}");
            foreach (var name in new[] { "System.Private.CoreLib.dll", "System.Runtime.dll", "hostfxr.dll", "hostpolicy.dll", "coreclr.dll", "clrjit.dll", "SDL3.dll", "FNA3D.dll", "FAudio.dll", "opus.dll", "zlib.dll", "libtheorafile.dll" })
                File.WriteAllText(Path.Combine(client, name), "");
        }
        public void Dispose() { Directory.Delete(root, true); }

        [Fact]
        public void RequireSelfContainedRefusesASharedRuntimeAndAMissingRuntimeFile()
        {
            // Passes while every listed file is present and includedFrameworks is set.
            Prerequisites.RequireSelfContained(client);
            File.Delete(Path.Combine(client, "System.Runtime.dll"));
            Assert.Throws<FileNotFoundException>(() => Prerequisites.RequireSelfContained(client));
            File.WriteAllText(Path.Combine(client, "Ralverix.Client.runtimeconfig.json"), "{\"runtimeOptions\":{\"includedFrameworks\":[],\"framework\":{\"name\":\"Microsoft.NETCore.App\"}}}");
            // System.Runtime.dll is still missing, yet the shared-runtime config throws
            // InvalidDataException rather than FileNotFoundException. So the config is checked
            // before the files.
            Assert.Throws<InvalidDataException>(() => Prerequisites.RequireSelfContained(client));
        }

        [Fact]
        public void CheckReportsAMissingLibrary()
        {
            // Check takes the install root, not the Client folder. It throws an exception naming
            // msquic.dll and still writes .update/prerequisites.json recording the failure.
            var error = Assert.Throws<InvalidOperationException>(() => Prerequisites.Check(root, null, CancellationToken.None));
            Assert.Contains("msquic.dll", error.Message);
            string report = File.ReadAllText(Path.Combine(root, ".update", "prerequisites.json"));
            Assert.Contains("\"passed\":false", report);
            Assert.Contains("msquic.dll yüklenemedi", report);
        }
    }
}
