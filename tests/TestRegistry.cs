using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points Mono's machine registry (HKLM, HKCR) at a folder of this test run's own. Mono reads
    /// MONO_REGISTRY_PATH once, so every test that touches the registry calls Use() first.
    /// </summary>
    static class TestRegistry
    {
        static TestRegistry()
        {
            string folder = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
        }

        public static void Use()
        {
        }
    }
}
