/*
 * Tests OdtImporter against a private registry whose HKLM import path is "C:/ODT", with each test
 * in a fresh temporary working directory. The tests check the codes left in ErrorMessage, the
 * exact bytes of Discs.Odt and Import.Odt, and which images end up in the ODT folder. Images are
 * copied from a local folder in offline mode and fetched from a local HTTP listener in online
 * mode. Invalid ODT folders must raise GeneralError and throw.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Import;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class OdtImporterTests
    {
        /// <summary>
        /// Fixed start of Discs.Odt; its length also locates the first record in the size test.
        /// </summary>
        private const string Header = "Technet Discs v2.0\0Size:2;Name;Type:1;Comments;Group;Image;\0";
        /// <summary>
        /// The first disc names "A.ISO" while only a.iso exists on disk; the second has an
        /// eight-digit number and empty comments.
        /// </summary>
        private const string TwoDiscs = "<discs>"
            + "<disc msdndiscnumber=\"42\" labeltext=\"Label\" shipmentname=\"Ship\" comments=\"Note\" subscriptiontypename=\"CD\" packdescription=\"Pack\" discimagefile=\"A.ISO\" />"
            + "<disc msdndiscnumber=\"12345678\" labeltext=\"L\" shipmentname=\"S\" comments=\"\" subscriptiontypename=\"DVD\" packdescription=\"P\" discimagefile=\"b.iso\" />"
            + "</discs>";

        // Each test works in a folder of its own: the ODT folder C:/ODT lies under the working directory.
        public OdtImporterTests()
        {
            TestRegistry.Use();
            // xUnit builds a new instance for each test, so every test gets its own GUID-named
            // directory.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "odt-" + Guid.NewGuid().ToString("N"))).FullName;
            // The importer's constructor reads this value; the first test checks what happens when
            // it is missing.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Velsaren\OpdiTracker\Path"))
            {
                key.SetValue("IMPORT PATH", "C:/ODT");
            }
        }

        [Fact]
        public void ConstructorFindsTheOdtFolderUnderTheVelsarenKey()
        {
            OdtImporter importer = new OdtImporter();
            Assert.Equal("", importer.ErrorMessage);
            Assert.Equal("C:/ODT", importer.OdtFolderPath);

            // Removing only OpdiTracker, with Velsaren still present, yields a different code than
            // removing Velsaren.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Velsaren\OpdiTracker");
            Assert.Equal("opdiVersionNotSupported", new OdtImporter().ErrorMessage);

            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Velsaren");
            importer = new OdtImporter();
            Assert.Equal("opdiTrackerNotFound", importer.ErrorMessage);
            Assert.Null(importer.OdtFolderPath);
        }

        [Fact]
        public void ProcessOfflineWritesBothOdtFilesAndCopiesTheNamedImages()
        {
            // "images" is relative to this test's working directory.
            Directory.CreateDirectory("images");
            File.WriteAllText("images/a.iso", "image a");
            File.WriteAllText("images/other.iso", "not named");
            OdtImporter importer = new OdtImporter();
            importer.Initialize();
            importer.SourceDirectoryPath = "images";

            // On success ErrorMessage holds "filesCreated", not "".
            Assert.True(importer.Process(TwoDiscs, false));

            Assert.Equal("filesCreated", importer.ErrorMessage);
            Assert.Equal("C:/ODT//", importer.OdtFolderPath);
            // The record count 2 is a 4-byte little-endian value. The first record is 0x24 = 36
            // bytes: "0042    Ship Label\0" is 19, plus 1 type byte, "Note\0" 5, "Pack\0" 5 and
            // "A.ISO\0" 6. The number is zero-padded to four digits in seven columns, so
            // "12345678" overflows and the second record is 13+1+1+2+6 = 23.
            Assert.Equal(Encoding.ASCII.GetBytes(Header + "\u0002\0\0\0"
                + "\u0024\0" + "0042    Ship Label\0" + "\u0002" + "Note\0" + "Pack\0" + "A.ISO\0"
                + "\u0017\0" + "12345678 S L\0" + "\u0013" + "\0" + "P\0" + "b.iso\0"), File.ReadAllBytes("C:/ODT/Discs.Odt"));
            // Each name is preceded by one byte counting it with its zero: "Import.Odt\0" is 11
            // and "Discs.Odt\0" is 10.
            Assert.Equal(Encoding.ASCII.GetBytes("Technet Import v2.0\0Size:1;Name;\0\u0002\0\0\0"
                + "\u000bImport.Odt\0" + "\u000aDiscs.Odt\0"), File.ReadAllBytes("C:/ODT/Import.Odt"));
            // The record's "A.ISO" finds the file a.iso on disk, and the copy keeps the lowercase
            // name.
            Assert.Equal("image a", File.ReadAllText("C:/ODT/a.iso"));
            // Only images named by a disc are copied.
            Assert.False(File.Exists("C:/ODT/other.iso"));
        }

        [Fact]
        public void ProcessOnlineDownloadsTheImagesFromTheSourceUrl()
        {
            // Port 0 makes the OS pick a free port; the probe then releases it so HttpListener can
            // bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // Every request returns "served " plus the requested path, so each downloaded file
            // shows which URL was requested.
            Thread serve = new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = server.GetContext();
                        byte[] body = Encoding.ASCII.GetBytes("served " + context.Request.Url.AbsolutePath);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            });
            // A background thread does not keep the test process alive.
            serve.IsBackground = true;
            serve.Start();
            try
            {
                OdtImporter importer = new OdtImporter();
                // The expected bodies show the file name appended after a "/", giving
                // "/images//a.iso", and the lowercase a.iso requested for "A.ISO".
                importer.SourceDirectoryPath = "http://127.0.0.1:" + port + "/images";

                Assert.True(importer.Process(TwoDiscs, true));

                Assert.Equal("filesCreated", importer.ErrorMessage);
                Assert.Equal("served /images//a.iso", File.ReadAllText("C:/ODT/a.iso"));
                Assert.Equal("served /images//b.iso", File.ReadAllText("C:/ODT/b.iso"));
                Assert.True(File.Exists("C:/ODT/Discs.Odt"));
            }
            finally
            {
                // Stopping the listener makes GetContext throw, which ends the serving loop.
                server.Stop();
            }
        }

        /// <summary>
        /// A UNC path gets its own code; a relative "ODT" and "C:/Windows" both fail as
        /// invalidPath.
        /// </summary>
        [Theory]
        [InlineData(@"\\server\share", "networkPathNotAllowed")]
        [InlineData("ODT", "invalidPath")]
        [InlineData("C:/Windows", "invalidPath")]
        public void ProcessRefusesAFolderOutsideTheImportPathAndRaisesGeneralError(string folder, string message)
        {
            OdtImporter importer = new OdtImporter();
            int generalErrors = 0;
            importer.GeneralError += delegate { generalErrors++; };
            // Set directly, overriding the folder the constructor read from the registry.
            importer.OdtFolderPath = folder;

            // Process raises GeneralError once and also throws.
            FolderPathException error = Assert.Throws<FolderPathException>(delegate { importer.Process(TwoDiscs, false); });

            Assert.Equal(message, error.Message);
            Assert.Equal(1, generalErrors);
        }

        [Fact]
        public void RecordSizeCountsTheCommentsAsCutTo1024Characters()
        {
            OdtImporter importer = new OdtImporter();
            importer.SourceDirectoryPath = ".";
            string comments = new string('c', 1100);

            // Only the number, the comments and an empty image name are given.
            importer.Process("<discs><disc msdndiscnumber=\"1\" comments=\"" + comments + "\" discimagefile=\"\" /></discs>", false);

            byte[] discs = File.ReadAllBytes("C:/ODT/Discs.Odt");
            // The header plus the 4-byte record count lands on the first record's 2-byte size.
            int recordStart = Header.Length + 4;
            short recordSize = BitConverter.ToInt16(discs, recordStart);
            // The name "0001   " + " " + " ", the comments cut to 1024, 1 type byte and 4 delimiters.
            Assert.Equal(9 + 1024 + 5, recordSize);
            // The file ends right after this record, so the size excludes its own two bytes and
            // the written comments are also cut.
            Assert.Equal(discs.Length, recordStart + 2 + recordSize);
        }
    }
}
