/*
 * Runs DeploymentUtility.exe as a child mono process and checks, through the test's own registry,
 * which COM entries it leaves under HKCR. The windir environment variable chooses the folder where
 * the utility looks for RegAsm. The single test runs it four times in a row, and each run sees the
 * registry state left by the one before.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class DeploymentUtilityTests
    {
        /// <summary>
        /// Test output folder, which holds DeploymentUtility.exe and both component DLLs; the
        /// expected CodeBase values are file URIs under it.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Climbs four levels from the output folder, then into the windir folder under the RegAsm
        /// project's build output.
        /// </summary>
        private static readonly string Windir = Path.GetFullPath(Path.Combine(Folder, "../../../../stubs/RegAsm/bin/windir"));

        [Fact]
        public void RegistersBothComponentsAndReplacesAStaleRegistration()
        {
            // Must run before any Registry call, because Mono reads MONO_REGISTRY_PATH only once.
            TestRegistry.Use();
            // Without RegAsm nothing is registered, and it stops with an error.
            RunDeploymentUtility(Folder, 1);
            // OpenSubKey returns null for a missing key, so this shows the failed run wrote no
            // ProgId.
            Assert.Null(Registry.ClassesRoot.OpenSubKey("Import.OdtImporter"));

            RunDeploymentUtility();
            // The class ids returned here let the later steps edit each class's InprocServer32 key
            // directly.
            string exportClassId = AssertRegistered("ExportRecordSetToXml_1_0.RecordSetManager", "ExportRecordSetToXml.dll");
            string importClassId = AssertRegistered("Import.OdtImporter", "OdtImporter.dll");

            // A second run keeps a registration whose file exists as it is.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + exportClassId + @"\InprocServer32", true))
            {
                // This marker survives the next run only if that run leaves the key in place
                // rather than deleting and recreating it.
                key.SetValue("Kept", "yes");
            }
            RunDeploymentUtility();
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + exportClassId + @"\InprocServer32"))
            {
                Assert.Equal("yes", key.GetValue("Kept"));
            }

            // and replaces one whose file is gone.
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + importClassId + @"\InprocServer32", true))
            {
                // Points CodeBase at a file that does not exist, so the next run must rewrite it
                // to OdtImporter.dll.
                key.SetValue("CodeBase", new Uri(Path.Combine(Folder, "Gone.dll")).AbsoluteUri);
            }
            RunDeploymentUtility();
            AssertRegistered("Import.OdtImporter", "OdtImporter.dll");
        }

        private static void RunDeploymentUtility()
        {
            RunDeploymentUtility(Windir, 0);
        }

        private static void RunDeploymentUtility(string windir, int exitCode)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "DeploymentUtility.exe") + "\" ExportRecordSetToXml_1_0.RecordSetManager Import.OdtImporter");
            // EnvironmentVariables only take effect on the child when UseShellExecute is false.
            start.UseShellExecute = false;
            start.EnvironmentVariables["windir"] = windir;
            using (Process process = Process.Start(start))
            {
                // 120000 ms is two minutes; a hung child is killed so it does not outlive the
                // test.
                bool exited = process.WaitForExit(120000);
                if (!exited)
                {
                    process.Kill();
                }
                Assert.True(exited, "DeploymentUtility did not finish");
                Assert.Equal(exitCode, process.ExitCode);
            }
        }

        private static string AssertRegistered(string progId, string dll)
        {
            string classId;
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(progId + @"\CLSID"))
            {
                // The ProgId's CLSID key holds the class id as its default value, read with a null
                // name.
                classId = (string)key.GetValue(null);
            }
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + classId + @"\InprocServer32"))
            {
                // For example, OdtImporter.dll must map to the file URI of that DLL in Folder.
                Assert.Equal(new Uri(Path.Combine(Folder, dll)).AbsoluteUri, key.GetValue("CodeBase"));
            }
            return classId;
        }
    }
}
