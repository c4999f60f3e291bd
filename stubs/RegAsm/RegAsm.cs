// Stand-in for RegAsm.exe of Windows' .NET Framework, which is not on this machine. It takes the
// arguments as DeploymentUtility passes them (/codebase "path") and writes, for each public,
// non-abstract class with a public parameterless constructor in that assembly:
//   HKCR\<ProgId>\CLSID                       default value = class id
//   HKCR\CLSID\<class id>\InprocServer32      CodeBase      = the assembly's file URI
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RegAsmStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            string path = args[args.Length - 1];
            Assembly assembly = Assembly.LoadFrom(path);
            string codeBase = new Uri(assembly.Location).AbsoluteUri;
            foreach (Type type in assembly.GetExportedTypes())
            {
                if (!type.IsClass || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                {
                    continue;
                }
                string classId = ClassId(type).ToString("B");
                RegistryKey progIdKey = Registry.ClassesRoot.CreateSubKey(Marshal.GenerateProgIdForType(type) + "\\CLSID");
                progIdKey.SetValue(null, classId);
                progIdKey.Close();
                RegistryKey serverKey = Registry.ClassesRoot.CreateSubKey("CLSID\\" + classId + "\\InprocServer32");
                serverKey.SetValue("CodeBase", codeBase);
                serverKey.Close();
                Console.WriteLine("Registered {0} as {1}", type.FullName, classId);
            }
            return 0;
        }

        // The type's Guid attribute, else a stable id from its full name.
        static Guid ClassId(Type type)
        {
            object[] attributes = type.GetCustomAttributes(typeof(GuidAttribute), false);
            if (attributes.Length > 0)
            {
                return new Guid(((GuidAttribute)attributes[0]).Value);
            }
            return new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(type.FullName)));
        }
    }
}
