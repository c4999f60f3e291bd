// Plays the part of the browser page that hosts both COM components, which can't run here.
// Arguments: the record string, the image source (a folder, or a URL with a third argument "online").
using System;
using System.IO;
using ExportRecordSetToXml_1_0;
using Import;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            RecordSetManager recordSetManager = new RecordSetManager();
            string folder = recordSetManager.SaveAsXmlDocument(args[0], "discs.xml");
            try
            {
                string xml = File.ReadAllText(Path.Combine(folder, "discs.xml"));

                OdtImporter importer = new OdtImporter();
                importer.GeneralError += delegate { Console.WriteLine("GeneralError"); };
                importer.SecurityError += delegate { Console.WriteLine("SecurityError"); };
                importer.Initialize();
                Console.WriteLine("ErrorMessage: {0}", importer.ErrorMessage);
                if (importer.ErrorMessage != "")
                {
                    return 1;
                }

                importer.SourceDirectoryPath = args[1];
                bool result = importer.Process(xml, args.Length > 2 && args[2] == "online");
                Console.WriteLine("Process: {0}", result);
                Console.WriteLine("ErrorMessage: {0}", importer.ErrorMessage);
                Console.WriteLine("OdtFolderPath: {0}", importer.OdtFolderPath);
                return result ? 0 : 1;
            }
            finally
            {
                recordSetManager.DeleteXmlDocument("discs.xml");
            }
        }
    }
}
