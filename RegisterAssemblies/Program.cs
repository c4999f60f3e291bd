/*
 * Registers two assemblies for COM and checks the result in the registry, using the two class
 * names passed as arguments. Main first removes any existing registration whose recorded CodeBase
 * file no longer exists. It then loops: IsRegistered reads the CLSID under each class name in
 * HKEY_CLASSES_ROOT, and CheckClassId confirms that GUID is listed under HKEY_CLASSES_ROOT\CLSID.
 * While either check fails, Install runs RegAsm with /codebase for both DLLs under each framework
 * version whose RegAsm exists. After installPasses attempts the program gives up with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace RegisterAssemblies
{
    class Program
    {
        private static char directorySeparatorChar = Path.DirectorySeparatorChar;
        private static string regasmFilename = "RegAsm.exe";
        private static string systemPath = Environment.GetEnvironmentVariable("windir");
        /// <summary>
        /// The literal {0} survives this Format call and is filled in later, so with v2_0 it
        /// becomes Microsoft.NET\Framework\v2.0.50727.
        /// </summary>
        private static string frameworkPath = String.Format("Microsoft.NET{0}Framework{1}{2}", directorySeparatorChar, directorySeparatorChar, "{0}");
        private static string v1_0 = "v1.0.3705";
        private static string v1_1 = "v1.1.4322";
        private static string v2_0 = "v2.0.50727";
        private static int installPasses = 10;

        [STAThread]
        static void Main(string[] args)
        {
            // delete a previous registration with the wrong codebase if it is there....
            if (IsRegistered(args[0]))
            {
                // Keys are only removed when the registered CodeBase points to a missing file.
                DeleteRegistryEntry(args[0]);
            }
            if (IsRegistered(args[1]))
            {
                DeleteRegistryEntry(args[1]);
            }
            // registration means lazy writing of the registry so keep checking until all are verified,
            // for installPasses passes at most....
            int pass = 0;
            while (!IsRegistered(args[0]) || !IsRegistered(args[1]))
            {
                // pass is compared before it is incremented, so with installPasses at 10 Install
                // runs at most 10 times, and the 11th failed check ends the program.
                if (pass++ == installPasses)
                {
                    Console.Error.WriteLine("The registration of {0} and {1} was not verified.", args[0], args[1]);
                    Environment.ExitCode = 1;
                    return;
                }
                Install();
            }
        }

        private static void Install()
        {
            // form the codebase parameters...
            string executingPath = Assembly.GetExecutingAssembly().Location;
            // Strips the last separator and the file name from the end, whatever the exe is named.
            // For example, C:\Tools\DeploymentUtility.exe becomes C:\Tools.
            string baseExecutingPath = executingPath.Remove(executingPath.LastIndexOf(directorySeparatorChar));

            // The quotes keep a path with spaces as one RegAsm argument, and both DLLs are
            // expected beside this executable.
            string codeBase_ExportPath = String.Format("/codebase \"{0}\"", Path.Combine(baseExecutingPath, "ExportRecordSetToXml.dll"));
            string codeBase_ImporterPath = String.Format("/codebase \"{0}\"", Path.Combine(baseExecutingPath, "OdtImporter.dll"));

            CallRegAsm(v1_0, codeBase_ExportPath);
            CallRegAsm(v1_0, codeBase_ImporterPath);

            CallRegAsm(v1_1, codeBase_ExportPath);
            CallRegAsm(v1_1, codeBase_ImporterPath);

            CallRegAsm(v2_0, codeBase_ExportPath);
            CallRegAsm(v2_0, codeBase_ImporterPath);
        }

        private static void CallRegAsm(string frameworkVersion, string regasmParams)
        {
            // For example, with windir set to C:\Windows and v1_1, this gives
            // C:\Windows\Microsoft.NET\Framework\v1.1.4322\RegAsm.exe. Versions that are not
            // installed are skipped silently.
            string targetPath = Path.Combine(Path.Combine(systemPath, String.Format(frameworkPath, frameworkVersion)), regasmFilename);
            if (File.Exists(targetPath))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(targetPath, regasmParams);
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Each run is waited for, so its registration is written before it is checked; its
                // exit code is not read.
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                }
            }
        }
        
        /// <summary>
        /// Both the class name's CLSID default value and a matching key under
        /// HKEY_CLASSES_ROOT\CLSID must exist to count as registered.
        /// </summary>
        private static bool IsRegistered(string className)
        {
            RegistryKey root = Registry.ClassesRoot;

            // Decided that we need to do this because it is taking a long time for top node
            // to update on delete of library and not worth the delay in that we only need to read the child node....
            root.Flush();
            if (root == null)
            {
                return false;
            }

            // A class name such as A.B becomes the key path A.B\CLSID.
            className = String.Format("{0}{1}CLSID", className, directorySeparatorChar);
            RegistryKey classKey = root.OpenSubKey(className, false);
            if (classKey == null)
            {
                return false;
            }

            string classId = (string)classKey.GetValue(null);
            classKey.Close();
            return CheckClassId(classId);
        }

        private static bool CheckClassId(string classId)
        {
            RegistryKey rootNode = Registry.ClassesRoot;
            if (rootNode == null)
            {
                return false;
            }

            RegistryKey CLSID = rootNode.OpenSubKey("CLSID", false);
            if (CLSID == null)
            {
                return false;
            }

            // A linear scan with exact, case-sensitive string equality; a null classId matches no
            // name.
            string[] names = CLSID.GetSubKeyNames();
            CLSID.Close();
            for (int i = 0; i < names.Length; i++)
            {
                if (classId == names[i])
                    return true;
            }

            return false;
        }

        private static void DeleteRegistryEntry(string className)
        {
            string rootClassName = className;
            RegistryKey root = Registry.ClassesRoot;
            className = String.Format("{0}{1}CLSID", className, directorySeparatorChar);
            RegistryKey classKey = root.OpenSubKey(className, false);
            if (root == null)
            {
                return;
            }
            // Main only calls this after IsRegistered returned true, so classKey and its default
            // GUID value are expected to exist here.
            RegistryKey inProcKey = root.OpenSubKey(String.Format("CLSID{0}{1}{2}InprocServer32", 
                directorySeparatorChar, 
                (string)classKey.GetValue(null), 
                directorySeparatorChar), false);
            if (inProcKey == null)
            {
                return;
            }

            string codebasePath = (string)inProcKey.GetValue("CodeBase");
            inProcKey.Close();
            if (codebasePath == null)
            {
                return;
            }
            codebasePath = new Uri(codebasePath).LocalPath;
            string targetFilename = String.Format("CLSID{0}{1}", directorySeparatorChar, (string)classKey.GetValue(null));
            classKey.Close();

            // A registration whose file still exists is left in place, and Install later registers
            // over it.
            if (!File.Exists(codebasePath))
            {
                root.DeleteSubKeyTree(targetFilename);
                root.DeleteSubKeyTree(rootClassName);
                root.Flush();
            }
        }

    }
}
