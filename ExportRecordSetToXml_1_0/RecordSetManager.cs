using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml;
using System.Security.Permissions;

namespace ExportRecordSetToXml_1_0
{
    /// <summary>
    /// Provides methods for building the XML sales record messages 
    /// and saving/deleting them to/from the temp folder
    /// </summary>
    public class RecordSetManager
    {
        //Attribute names
        private const string attrMsdnNumber   = "msdndiscnumber";
        private const string attrShipName     = "shipmentname";
        private const string attrLabelText    = "labeltext";
        private const string attrComments    = "comments";
        private const string attrSubType      = "subscriptiontypename";
        private const string attrPackDesc     = "packdescription";
        private const string attrDiscImage    = "discimagefile";
        /// <summary>
        /// Only word characters before ".xml" are accepted, so a name cannot hold a separator, a
        /// drive or "..", and every file written or deleted stays directly in the temp folder and
        /// always ends in .xml.
        /// </summary>
        private const string pattern          = "^\\w+\\.xml$";
        private bool pathMatch                = false;
        private char directorySeparatorChar   = Path.DirectorySeparatorChar;

        /// <summary>
        /// Default constructor
        /// </summary>
        public RecordSetManager() { }

        /// <summary>
        /// Converts the message string to an XML document
        /// and stores it in the temp folder.
        /// </summary>
        /// <param name="recordSetString">A string of one-or-more shipped records</param>
        /// <param name="path">The file name for the XML document</param>
        /// <returns>The name of the path to the XML document</returns>
        public string SaveAsXmlDocument(String recordSetString, String path)
        {
            try
            {
                //Cearly this could be made more generic. Constaining
                //files to be .xml in this implementation makes cleanup easy.
                //Check for the presenece of '.xml' extension.
                pathMatch = Regex.IsMatch(path, pattern);

                // A name that fails the pattern writes nothing and throws nothing; the caller
                // still gets the temp folder path back.
                if (pathMatch)
                {
                    //Get a new instance of the class
                    FileIOPermission perm = new FileIOPermission(PermissionState.Unrestricted);
                    //Assert it
                    perm.Assert();

                    // The document is fully built before the old file is removed, so a conversion
                    // error leaves any existing file in place.
                    XmlDocument recordSetXml = ConvertRecordSetStringToXml(recordSetString);

                    //If the file exists, delete it
                    File.Delete(String.Format("{0}{1}{2}", Path.GetTempPath(),
                          directorySeparatorChar, 
                          path));
                    
                    //Write the file to the temp folder using the 'path'.
                    recordSetXml.Save(String.Format("{0}{1}{2}",
                                        Path.GetTempPath(),
                                        directorySeparatorChar, 
                                        path));
                }
                
                // This is the temp folder, not the full file path; the caller joins it with the
                // file name.
                return Path.GetTempPath();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            
        }
        
        /// <summary>
        /// DeleteXmlDocument.  This method deletes the .xml files that were written to the temp folder
        /// </summary>
        /// <param name="path">
        /// Name of the file to be deleted.  The format for the name is validfilenametowrite.xml.
        /// We are using .xml extensions here in an effort to avoid critical system damage if this utility is
        /// modified to use some filespec that should not be deleted.
        /// </param>
        public bool DeleteXmlDocument(String path)
        {
            //Cearly this could be made more generic. Constaining
            //files to be .xml in this implementation makes cleanup easy.
            //Check for the presence of '.xml' extension.
            try
            {
                pathMatch = Regex.IsMatch(path, pattern);

                // A name that fails the pattern deletes nothing, yet true is still returned.
                if (pathMatch)
                {
                    FileIOPermission perm = new FileIOPermission(PermissionState.Unrestricted);
                    perm.Assert();

                    // File.Delete does not throw when the file is absent, so deleting twice is
                    // harmless.
                    File.Delete(String.Format(@"{0}{1}{2}",
                                Path.GetTempPath(),
                                directorySeparatorChar,
                                path));
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// ConvertRecordSetStringToXml builds an XMLDocument representation of the send sales records
        /// </summary>
        /// <param name="recordSet">string representation of the record set</param>
        /// <returns>An XMLDocument obje</returns>
        private XmlDocument ConvertRecordSetStringToXml(String recordSet)
        {
            XmlDocument     xmlDoc;
            XmlElement      childElement, mainElement;
            XmlNode         mainNode;
            XmlDeclaration  xmldecl;
            String          customSplitter;
            Char[]          characterArray;
            String[]        splitArray, childArray;
            String[]        allAttributes;
            Int32           arrayInt, attrIterInt;

            try
            {
                xmlDoc = new XmlDocument();

                //Add the xmldecl section first -and- before any elements.
                xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
               
                //Get the 'docElement'
                mainNode = xmlDoc.DocumentElement;
               
                //Insert the <?xml version="1.0" encoding="UTF-8"?>
                xmlDoc.InsertBefore(xmldecl, mainNode);
                
                //Make the <discs> element - record set
                mainElement = xmlDoc.CreateElement("discs");
                // These are set as plain attributes, so the xsd and xsi prefixes are declared on
                // the root without being used by any element.
                mainElement.SetAttribute("xmlns:xsd","http://www.w3.org/2001/XMLSchema");
                mainElement.SetAttribute("xmlns:xsi","http://www.w3.org/2001/XMLSchema-instance");
                // mainNode is still null here because the document has no root yet; InsertBefore
                // with a null reference appends, so discs lands after the declaration.
                xmlDoc.InsertBefore(mainElement, mainNode);

                //Set a custom splitter to break
                //the string into manageable array pieces.
                customSplitter = @"^";

                // Records are separated by '^' and fields within a record by '|'. For example,
                // "1|a|b|c|d|e|f^2|a|b|c|d|e|f^" splits into three pieces, the last one empty.
                characterArray = customSplitter.ToCharArray();

                //Make a split array if elements
                splitArray = recordSet.Split(characterArray);

                // The last split piece is never written, so every record must be followed by '^'.
                // For example, "1|a^2|b" produces only one disc element, and an empty string
                // produces none.
                for(arrayInt = 0; arrayInt < splitArray.Length - 1; arrayInt++)
                {
                    //Create the <disc> element
                    mainNode = xmlDoc.CreateElement("disc");
                    // Each record gets its own disc element under discs; attributes are added to
                    // it afterwards through childElement, which is the same node.
                    mainElement.AppendChild(mainNode);
                    childElement = (XmlElement)mainNode;

                    //Create a second custom splitter
                    customSplitter = @"|";

                    // Fields map by position to the names below, in this order: disc number, label
                    // text, shipment name, comments, subscription type, pack description, disc
                    // image. A record with fewer fields simply leaves the later attributes out,
                    // while one with more than seven fields throws an index exception.
                    characterArray = customSplitter.ToCharArray();

                    //break the attributes down
                    childArray = splitArray[arrayInt].Split(characterArray);

                    //Define the attribute names
                    allAttributes = new String[]{ attrMsdnNumber, attrLabelText, attrShipName, 
                                                attrComments, attrSubType, attrPackDesc, attrDiscImage };
                    //Loop through each attribute
                    for (attrIterInt = 0; attrIterInt < childArray.Length; attrIterInt++)
                    {
                        //Write the attribute value to the <element>
                        if (childArray[attrIterInt] == "null")
                        {
                            // A field that is exactly "null" is written as an empty attribute.
                            childElement.SetAttribute(allAttributes[attrIterInt], "");
                        }
                        else
                        {
                            // SetAttribute escapes the value, so '<', '&' and quotes in a field do
                            // not break the XML.
                            childElement.SetAttribute(allAttributes[attrIterInt], childArray[attrIterInt]);
                        }
                    }

                }

                return xmlDoc;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
