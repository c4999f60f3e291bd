/*
 * Tests RecordSetManager, which turns a string of '^'-terminated records with '|'-separated fields
 * into a discs XML file in the temp folder. The tests also check that names failing its pattern
 * are refused and that a saved file can be deleted. Each test instance uses a unique file name.
 */
using System;
using System.IO;
using System.Xml;
using ExportRecordSetToXml_1_0;
using Xunit;

namespace Tests
{
    public class RecordSetManagerTests
    {
        private readonly RecordSetManager manager = new RecordSetManager();
        /// <summary>
        /// A GUID name keeps these files apart from others in the shared temp folder.
        /// </summary>
        private readonly string name = "discs_" + Guid.NewGuid().ToString("N") + ".xml";

        [Fact]
        public void SaveAsXmlDocumentWritesOneDiscPerRecord()
        {
            // There are two records of seven fields each. "null" becomes empty comments, and the
            // "<" and "&" characters test escaping.
            string folder = manager.SaveAsXmlDocument("42|Label <1>|Ship & Co|null|CD|Pack|a.iso^7|L|S|C|DVD|P|b.iso^", name);
            string file = Path.Combine(folder, name);
            try
            {
                // The returned folder is the temp path itself; callers combine it with the name.
                Assert.Equal(Path.GetTempPath(), folder);
                string text = File.ReadAllText(file);
                // Checking the raw text shows the characters are escaped in the file, not only
                // that the XML parses.
                Assert.Contains("labeltext=\"Label &lt;1&gt;\"", text);
                Assert.Contains("shipmentname=\"Ship &amp; Co\"", text);

                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                Assert.Equal("discs", doc.DocumentElement.Name);
                XmlNodeList discs = doc.DocumentElement.ChildNodes;
                Assert.Equal(2, discs.Count);
                string[] names = { "msdndiscnumber", "labeltext", "shipmentname", "comments", "subscriptiontypename", "packdescription", "discimagefile" };
                string[] values = { "42", "Label <1>", "Ship & Co", "", "CD", "Pack", "a.iso" };
                for (int i = 0; i < names.Length; i++)
                {
                    // Attributes are checked by index, so both their order and their names are
                    // fixed.
                    Assert.Equal(names[i], discs[0].Attributes[i].Name);
                    Assert.Equal(values[i], discs[0].Attributes[i].Value);
                }
                Assert.Equal("b.iso", ((XmlElement)discs[1]).GetAttribute("discimagefile"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData("../escape.xml")]
        [InlineData("escape.txt")]
        public void SaveAsXmlDocumentWritesNothingForANameThatFailsThePattern(string badName)
        {
            // Deleting first ensures a file left over from an earlier run cannot fail the check.
            string file = Path.Combine(Path.GetTempPath(), badName);
            File.Delete(file);

            // The temp folder is returned even when the name is refused.
            Assert.Equal(Path.GetTempPath(), manager.SaveAsXmlDocument("1|a|b|c|d|e|f^", badName));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void DeleteXmlDocumentRemovesTheSavedFile()
        {
            string file = Path.Combine(manager.SaveAsXmlDocument("1|a|b|c|d|e|f^", name), name);
            Assert.True(File.Exists(file));

            // Only the name is passed; it is resolved in the same temp folder that
            // SaveAsXmlDocument used.
            Assert.True(manager.DeleteXmlDocument(name));
            Assert.False(File.Exists(file));
        }
    }
}
