/*
 * Turns an XML list of disc elements into two binary index files, a discs file and an import file
 * that names it, inside a folder read from the registry, and then gathers the disc image files
 * those records name. COM clients call Initialize, may set the folder and source properties, then
 * call Process; failures reach them as GeneralError or SecurityError events and through
 * ErrorMessage. Process writes the discs file first because that step also fills the shared images
 * list. The image copy then reads that list, either from a local source folder or by download from
 * sourceDirectory.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Collections;
using Microsoft.Win32;

namespace Import
{
	// Import.Odt
	struct FileStructure
	{
		/// <summary>
		/// One-byte length prefix written before the file name; ImportFileCreator sets it to the
		/// name length plus one for the trailing zero delimiter.
		/// </summary>
		byte size;
		string filename;

		public byte FileSize
		{
			get{ return size; }
			set{ size = value; }
		}

		public string FileName
		{
			get{ return filename; }
			set{ filename = value; }
		}
	}

	// Discs.Odt
	struct DiscsStructure
	{
		/// <summary>
		/// Record length written as the two-byte prefix of each record, matching the "Size:2" entry
		/// of the discs header.
		/// </summary>
		short size;
		string name;
		/// <summary>
		/// Single byte from GetDiscType, written between the name and the comments fields.
		/// </summary>
		byte discType;
		string comments;
		string group;
		string image;
        
		public short RecordSize
		{
			get{ return size; }
			set{ size = value; }
		}

		public string DiscName
		{
			get{ return name; }
			set{ name = value; }
		}

		public byte DiscType
		{
			get{ return discType; }
			set{ discType = value; }
		}

		public string Comments
		{
			get{ return comments; }
			set{ comments = value; }
		}

		public string Group
		{
			get{ return group; }
			set{ group = value; }
		}

		public string Image
		{
			get{ return image; }
			set{ image = value; }
		}
	}

	// Exception class to be thrown when the folder path to which the files are to
	// be written is not allowed.
	public class FolderPathException : ApplicationException
	{
		/// <summary>
		/// Process throws this with a key-like message; its own catch then raises GeneralError and
		/// rethrows it to the COM caller.
		/// </summary>
		public FolderPathException(string message) : base (message){}
	}

	// COM Event Interface
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("1014825E-867C-421d-8A7D-0311EF26B6E1")]
	public interface IOdtImporterEvents
	{
		/// <summary>
		/// Fixed dispatch ids let script hosts bind these handlers by id; their names match the
		/// GeneralError and SecurityError events of OdtImporter.
		/// </summary>
		[DispId(0x06002000)]
		void GeneralError();
		[DispId(0x60020001)]
		void SecurityError();	
	}

	// COM Interface
	public interface IOdtImporterCOMIncoming
	{
		/// <summary>
		/// Contract seen by COM clients; OdtFolderPath and SourceDirectoryPath must be set as
		/// needed before Process is called.
		/// </summary>
		void Initialize ();
		bool Process (string doc, bool online);
		string OdtFolderPath {get; set;}
		string ErrorMessage {get;}	
		string SourceDirectoryPath {set;}
	}

	/// <summary>
	/// With ClassInterfaceType.None, COM clients see only the implemented interface, and
	/// ComSourceInterfaces publishes the two events through IOdtImporterEvents.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComSourceInterfaces(typeof(IOdtImporterEvents))]
	public class OdtImporter : IOdtImporterCOMIncoming	
	{
		#region Local Constants
		private const string importFileName = "Import.Odt";
		private const string discFileName = "Discs.Odt";
		private const string importFileVersion = "Technet Import v2.0";
		/// <summary>
		/// Field layout of the import file: a one-byte size, then the name, as written by
		/// ImportFileCreator.
		/// </summary>
		private const string importHeader = "Size:1;Name;";
		/// <summary>
		/// The import file always lists exactly two entries: itself and the discs file.
		/// </summary>
		private const int importNoRecords = 2;
		private const string domElementName = "disc";
		private const string discsFileVersion = "Technet Discs v2.0";
		/// <summary>
		/// Field layout that DiscsFileCreator follows for each record: a two-byte size, name, a
		/// one-byte type, comments, group and image.
		/// </summary>
		private const string discsHeader = "Size:2;Name;Type:1;Comments;Group;Image;";
		/// <summary>
		/// Attribute names read from each disc element; a missing attribute reads as an empty
		/// string.
		/// </summary>
		private const string attrTechnetNumber = "msdndiscnumber";
		private const string attrShipName = "shipmentname";
		private const string attrSubsType = "subscriptiontypename";
		private const string attrColor = "color";
		private const string attrComments = "comments";
		private const string attrPackDesc = "packdescription";
		private const string attrDiscImage = "discimagefile";
		private const string attrLabelText = "labeltext";
		#endregion
		
		#region Local Variables
		/// <summary>
		/// Read from the registry by the constructor and replaceable through OdtFolderPath. Process
		/// appends trailing separators, because file paths are later built by plain concatenation.
		/// </summary>
		private string odtFolderPath;
		/// <summary>
		/// Holds key-like strings such as "filesCreated" rather than the message texts themselves.
		/// </summary>
		private string errorMessage;
		/// <summary>
		/// A local folder in offline mode, or the base address for downloads in online mode.
		/// </summary>
		private string sourceDirectory;
		#endregion

		#region Events
		public delegate void GeneralErrorEventHandler();
		public event GeneralErrorEventHandler GeneralError;
		
		public delegate void SecurityErrorEventHandler();
		public event SecurityErrorEventHandler SecurityError;
		#endregion
		
		// Creating the path for the VELSAREN folders and .exe
		// to be used in registry constants
		char directorySeparatorChar = Path.DirectorySeparatorChar;
		/// <summary>
		/// These are filled in place with the separator on first use. Later calls to string.Format
		/// find no placeholders left and return the string unchanged.
		/// </summary>
		private string registryPath = "HKEY_LOCAL_MACHINE{0}SOFTWARE{1}Velsaren{2}OpdiTracker{3}Path";
		private string VelsarenKeyPath = "HKEY_LOCAL_MACHINE{0}SOFTWARE{1}Velsaren";
		private string keyPath = "SOFTWARE{0}Velsaren{1}OpdiTracker{2}Path";
		private string VelsarenKey = "SOFTWARE{0}Velsaren";
		
		#region Collections
		/// <summary>
		/// Distinct, lower-cased image file names gathered by DiscsFileCreator and consumed by
		/// CopyImageFiles.
		/// </summary>
		ArrayList images					= new ArrayList();
		#endregion

		#region Error Constants!
		private const string pathNotExist			= "The specified path does not exist.";
		private const string filesCreated			= "The Shipment Content(s) have been exported successfully.";
		private const string filesNotCreated			= "Unable to export the Shipment Content(s).";
		private const string networkPathNotAllowed	= "Network path is not allowed.";
		private const string invalidPath			= "Invalid path name.";
		private const string opdiTrackerNotFound		= "The Stakka's OpdiTracker software was not detected. The Technet Index export feature is for use with an Brasaria Disc Stakka.";
		private const string opdiVersionNotSupported	= "The Technet Index export feature is for use with the Brasaria Disc Stakka.The Disc Stakka’s OpdiTracker software version 2.1 or later was not detected. Please ensure you have the latest version installed by right-clicking the OpdiTracker icon in the task bar and choosing Update.";
		#endregion

		#region Registry Constants
		/*********************************************************************
		 *** Constants fot retrieval and update of the application details ***
		 *** from/in the registry.                                         ***
		 *********************************************************************/
		// Sub key used to read/write the OdtImporter path from registry.
		private const string importSubKey			= "Import Path";
		private const string versionSubKey			= "Version";
		private const string currentVersion			= "2.10.1072";
		private const string applicationSubKey		= "Application Path";
		private const string shortcutObject			= "OptMaint.exe";
		private const string description			= "Import Technet content to OpdiTracker";
		#endregion

		/// <summary>
		/// If the tracker key is missing, CheckForOpdiTracker sets the message and odtFolderPath
		/// stays null. If the key exists but the import value is absent, the message marks the
		/// version as unsupported.
		/// </summary>
		public OdtImporter()
		{
			try
			{
				#region Permission Request :
				// Assert throws SecurityException when the assembly lacks the permission, so
				// asserting and reverting at once acts only as a probe.
				SecurityPermission securityPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode); 
				securityPermission.Assert();
				SecurityPermission.RevertAssert();
				#endregion

				if (CheckForOpdiTracker())
				{
					// Reads the ODT installation folder from the registry.
					odtFolderPath = Read(importSubKey);
		
					if (odtFolderPath == null)
					{
						this.errorMessage = "opdiVersionNotSupported";
					}
					else
					{
						this.errorMessage = "";
					}
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		
		/// <summary>
		/// Turns a SecurityException from the probe into the SecurityError event instead of letting
		/// it reach the caller.
		/// </summary>
		public void Initialize()
		{
			try
			{
				CheckSecurityPermissions();
			}
			catch(SecurityException)
			{
				SendSecurityErrorToBrowser();
			}
		}

		#region Process
		/// <summary>
		/// Returns true only when both files were written and every image was copied. Any exception
		/// raises GeneralError and is then rethrown.
		/// </summary>
		public bool Process(string xmlDoc, bool online)
		{
			bool boolToReturn;
			
			// Load the Discs.xml into a XMLDocument.
			try
			{
				#region Permission Request : FileIOPermission
				FileIOPermission fileIOPermission = new FileIOPermission(PermissionState.Unrestricted); 
				fileIOPermission.Assert();
				#endregion

				XmlDocument doc = new XmlDocument();
				// With no resolver, parsing fetches no external DTDs or entities.
				doc.XmlResolver = null;
				doc.LoadXml(xmlDoc);

				// Rejects paths that begin with two backslashes once leading spaces are trimmed. A
				// null folder or one shorter than two characters throws here and ends up as
				// GeneralError.
				if((odtFolderPath.TrimStart(' ').Substring(0,2)) == "\\\\" || (odtFolderPath.TrimStart(' ').Substring(0,2)) == string.Format("{0}{1}{2}{3}", directorySeparatorChar, directorySeparatorChar, directorySeparatorChar, directorySeparatorChar))
				{
					throw new FolderPathException("networkPathNotAllowed");
				}
				// Requires a drive-letter form: in "C:\ODT" the colon is at index 1, while "ODT"
				// gives -1 and is rejected.
				if(odtFolderPath.IndexOf(":") != 1)
				{
					throw new FolderPathException("invalidPath");
				}
				else if(!IsInsideFolder(Read(importSubKey), Path.Combine(odtFolderPath, importFileName)))
				{
					// The ODT files are written only inside the import folder that OpdiTracker names in the registry.
					throw new FolderPathException("invalidPath");
				}
				else
				{
					// The folder is created when missing, so the writers below can open files in
					// it.
					DirectoryInfo di = new DirectoryInfo(odtFolderPath);
					if(!di.Exists)
					{
						di.Create();
					}
				}
				// Add the separators at the end, if they are not there already.
				string path = string.Format("{0}{1}", directorySeparatorChar, directorySeparatorChar);
				// The suffix is two separator characters. For example, "C:\Odt" becomes
				// "C:\ODT\\", and it is upper-cased only when the suffix is appended.
				if(!odtFolderPath.EndsWith(path))
				{	
					this.odtFolderPath = string.Format("{0}{1}", odtFolderPath, path).ToUpper();
				}

				#region if-else
				// The && means the import file is written only after the discs file, so the images
				// list is filled before either copy runs.
				if(DiscsFileCreator(doc, domElementName, discFileName) && ImportFileCreator(importFileName))
				{
					if(online)
					{
						if(CopyImageFiles(images))
						{
							this.errorMessage = "filesCreated";
							boolToReturn = true;
						}
						else
						{
							this.errorMessage = "filesNotCreated";
							//delete the file created if any error comes
							System.IO.File.Delete(this.odtFolderPath + discFileName);
							boolToReturn = false;
						}
					}
					else
					{
						if(CopyImageFiles(sourceDirectory, odtFolderPath, images))
						{
							this.errorMessage = "filesCreated";
							boolToReturn = true;
						}
						else
						{
							this.errorMessage = "filesNotCreated";
							//delete the file created if any error comes
							System.IO.File.Delete(this.odtFolderPath + discFileName);
							boolToReturn = false;
						}
					}
				}
				else
				{
					this.errorMessage = "filesNotCreated";
					//delete the file created if any error comes
					System.IO.File.Delete(this.odtFolderPath + discFileName);
					boolToReturn = false;
				}
				#endregion
			}
			catch(Exception ex)
			{
				// GeneralError is raised before the exception is rethrown, so event sinks hear of
				// it even if the caller ignores the exception.
				SendGeneralErrorToBrowser();
				throw ex;
			}
			return boolToReturn;
		}
		#endregion
		#region ODT Validity checker
		/// <summary>
		/// Returns false, setting the message, when the vendor key is absent under
		/// HKEY_LOCAL_MACHINE; the read assert is reverted in finally on every path.
		/// </summary>
		private bool CheckForOpdiTracker()
		{
			// Replace the first {0} with Directory separator
			VelsarenKeyPath = string.Format(VelsarenKeyPath, directorySeparatorChar, directorySeparatorChar);
			VelsarenKey = string.Format(VelsarenKey, directorySeparatorChar);

			// Permission Request
			RegistryPermission registryPermission = new RegistryPermission(RegistryPermissionAccess.Read, VelsarenKeyPath); 
			registryPermission.Assert();
			try
			{
				RegistryKey rk = Registry.LocalMachine;
				RegistryKey sk1 = rk.OpenSubKey(VelsarenKey);
				if(sk1 == null)
				{
					this.errorMessage = "opdiTrackerNotFound";
					return false;
				}
				sk1.Close();
				return true;
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally
			{
				CodeAccessPermission.RevertAssert();
			}
		}
		#endregion
		#region Security Error Checker
		/// <summary>
		/// Each Assert throws SecurityException when the permission is not granted; it is reverted
		/// at once, so nothing stays asserted.
		/// </summary>
		private void CheckSecurityPermissions()
		{
			#region Permission Request :
			// Permission Request
			SecurityPermission securityPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode); 
			securityPermission.Assert();
			CodeAccessPermission.RevertAssert();
			// Permission Request
			FileIOPermission fileIOPermission = new FileIOPermission(PermissionState.Unrestricted); 
			fileIOPermission.Assert();
			CodeAccessPermission.RevertAssert();
			#endregion
		}
		#endregion
		#region Problem sending error messages to Browser
		/// <summary>
		/// Raised only when a sink is attached, with unmanaged-code permission asserted around the
		/// call into the COM sink.
		/// </summary>
		private void SendGeneralErrorToBrowser()
		{
			if (GeneralError != null)
			{
				SecurityPermission securityPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode); 
				securityPermission.Assert();
				GeneralError();
				CodeAccessPermission.RevertAssert();
			}
		}

		private void SendSecurityErrorToBrowser()
		{
			if (SecurityError != null)
			{
				SecurityPermission securityPermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode); 
				securityPermission.Assert();
				SecurityError();
				CodeAccessPermission.RevertAssert();
			}
		}
		#endregion
		#region File(s) Creators
		/// <summary>
		/// Writes the version text, a zero byte, the header text, a zero byte and an int32 record
		/// count, then one record per element. Char arrays go out in the system ANSI code page with
		/// no length prefix.
		/// </summary>
		private bool DiscsFileCreator(XmlDocument doc, string elementName, string filename)
		{
			string strImport;
			byte recDelimiter = 0;
			DiscsStructure dStruct = new DiscsStructure();

			#region Permission Request : FileIOPermission
			// Permission Request
			FileIOPermission fileIOPermission = new FileIOPermission(PermissionState.Unrestricted); 
			fileIOPermission.Assert();
			#endregion

			strImport = odtFolderPath + filename;
			
			#region 'using'
			using (BinaryWriter binWriter = new BinaryWriter(File.Open(strImport, FileMode.Create), Encoding.Default))
			{
				try
				{
					binWriter.Write(discsFileVersion.ToCharArray());
					binWriter.Write(recDelimiter);
					binWriter.Write(discsHeader.ToCharArray());
					binWriter.Write(recDelimiter);

					XmlNodeList nodeList = doc.GetElementsByTagName(elementName);
					// Cleared on each call so that only images from this document are copied.
					images.Clear();

					// Write the Number of records in the file to the Disc.Odt file as an int
					binWriter.Write(nodeList.Count);	// Number of records


					#region FOREACH
					foreach(XmlNode node in nodeList)
					{
						XmlElement xmlElement = (XmlElement)node;

						string technetNumber		= xmlElement.GetAttribute(attrTechnetNumber);
						// If the technet number is less than 4 digits long then prepend one or more '0' to it.
						// If the technet number is 4 digits or greater in length then dont pad it.
						if(technetNumber.Length < 4)
						{
							// Pads to at least four digits and then to at least seven characters:
							// "57" becomes "0057" and then "0057   ", while "12345" becomes "12345
							// ".
							technetNumber			= technetNumber.PadLeft(4,'0');
						}
						
						// After padding with '0' , if the technet number is less than 7 chars then
						// pad one or more ' ' to it.
						// Otherwise dont make any changes.
						if(technetNumber.Length < 7)
						{
							technetNumber			= technetNumber.PadRight(7, ' ');
						}
						// The name is number, space, shipment name, space, label text; line breaks
						// are stripped before the length cap.
						dStruct.DiscName			= technetNumber + " " + xmlElement.GetAttribute(attrShipName) + " "	+ xmlElement.GetAttribute(attrLabelText);

						// Remove all the '\r'
						dStruct.DiscName			= dStruct.DiscName.Replace("\r", null);
						// Remove all the '\n'
						dStruct.DiscName			= dStruct.DiscName.Replace("\n", null);

						// Caps the name at 127 characters: a 200-character name keeps 124 and
						// gains "...", giving 127.
						if (dStruct.DiscName.Length > 127)
						{
							// Strip off the end so it fits, then add the '...' at the end.
							// 127 - 3 = 124 (Subtract 3 because of '...')
							dStruct.DiscName		= dStruct.DiscName.Remove(124, (dStruct.DiscName.Length -124));
							dStruct.DiscName		= dStruct.DiscName + "...";
						}

						dStruct.DiscType			= GetDiscType(xmlElement.GetAttribute(attrSubsType));
						dStruct.Comments			= xmlElement.GetAttribute(attrComments);

						// Same cap for comments: anything over 1024 characters is cut to 1021 plus
						// "...".
						if (dStruct.Comments.Length > 1024)
						{
							// Strip off the end so it fits, then add the '...' at the end.
							// 1024 - 3 = 1021 (Subtract 3 because of '...')
							dStruct.Comments		= dStruct.Comments.Remove(1021, (dStruct.Comments.Length -1021));
							dStruct.Comments		= dStruct.Comments + "...";
						}

						// 1(type field) + 4(delimters)
						dStruct.RecordSize			= (short)(dStruct.DiscName.Length + dStruct.Comments.Length + xmlElement.GetAttribute(attrPackDesc).Length + xmlElement.GetAttribute(attrDiscImage).Length + 5);

						dStruct.Group				= xmlElement.GetAttribute(attrPackDesc);
						dStruct.Image				= xmlElement.GetAttribute(attrDiscImage);

						// Record the new file
						binWriter.Write(dStruct.RecordSize);	// the size of the record
						binWriter.Write(dStruct.DiscName.ToCharArray(), 0, dStruct.DiscName.Length);
						binWriter.Write(recDelimiter);	// a delimiter to delineate the fields
						binWriter.Write(dStruct.DiscType);
						binWriter.Write(dStruct.Comments.ToCharArray(), 0, dStruct.Comments.Length);
						binWriter.Write(recDelimiter);
						binWriter.Write(dStruct.Group.ToCharArray(), 0, dStruct.Group.Length);
						binWriter.Write(recDelimiter);
						binWriter.Write(dStruct.Image.ToCharArray(), 0, dStruct.Image.Length);
						binWriter.Write(recDelimiter);

						// Empty image names are skipped and duplicates are dropped after
						// lower-casing, so each file is copied once.
						if(dStruct.Image.Length > 0 && !images.Contains(dStruct.Image.ToLower()))
						{
							images.Add(dStruct.Image.ToLower());
						}
					}
					#endregion

					binWriter.Close();
					CodeAccessPermission.RevertAssert();
					return true;
				}
				catch(Exception ex)
				{
					binWriter.Close();
					throw ex;
				}
			}
			#endregion
		}

		/// <summary>
		/// "CD" in any case maps to 0x02; anything else, including empty, maps to 0x13.
		/// </summary>
		private byte GetDiscType(string discType)
		{
			if(discType.ToUpper() == "CD")
			{
				return 0x02;
			}
			return 0x13;
		}

		/// <summary>
		/// Written in ASCII: the header, a count of two, and then two entries. For example,
		/// "Import.Odt" has 10 characters, so its size byte is 11, and "Discs.Odt" gets 10.
		/// </summary>
		private bool ImportFileCreator(string filename)
		{
			string strImport;
			byte recDelimiter				= 0;
			FileStructure importStructOne = new FileStructure();
			FileStructure importStructTwo = new FileStructure();
			#region Permission Request : FileIOPermission
			// Permission Request
			FileIOPermission fileIOPermission = new FileIOPermission(PermissionState.Unrestricted); 
			fileIOPermission.Assert();
			#endregion
			
			strImport = odtFolderPath + filename;

			#region 'using'
			using (BinaryWriter binWriter = new BinaryWriter(File.Open(strImport, FileMode.Create), Encoding.ASCII))
			{
				try
				{
					importStructOne.FileName	= importFileName;
					importStructOne.FileSize	= (byte)(importFileName.Length + 1);
					importStructTwo.FileName	= discFileName;
					importStructTwo.FileSize	= (byte)(discFileName.Length + 1);
					binWriter.Write(importFileVersion.ToCharArray());
					binWriter.Write(recDelimiter);
					binWriter.Write(importHeader.ToCharArray());
					binWriter.Write(recDelimiter);

					// Write the Number of records in the file to the Import.Odt file as an int
					binWriter.Write(importNoRecords);//Number of records
					binWriter.Write(importStructOne.FileSize);
					binWriter.Write(importStructOne.FileName.ToCharArray(), 0, importStructOne.FileName.Length);
					binWriter.Write(recDelimiter);
					binWriter.Write(importStructTwo.FileSize);
					binWriter.Write(importStructTwo.FileName.ToCharArray(), 0, importStructTwo.FileName.Length);
					binWriter.Write(recDelimiter);

					binWriter.Close();
					CodeAccessPermission.RevertAssert();
					return true;
				}
				catch(Exception ex)
				{
					binWriter.Close();
					throw ex;
				}
			}
			#endregion
		}
		#endregion
		#region Registry's Read/ Write Functions.
		/// <summary>
		/// Returns null when the key is absent. The value name is upper-cased, so "Import Path" is
		/// looked up as "IMPORT PATH", and registry names ignore case.
		/// </summary>
		private string Read(string KeyName)
		{
			registryPath				= string.Format(registryPath, directorySeparatorChar, directorySeparatorChar, directorySeparatorChar, directorySeparatorChar);
			keyPath						= string.Format(keyPath, directorySeparatorChar, directorySeparatorChar, directorySeparatorChar);

			RegistryPermission registryPermission = new RegistryPermission(RegistryPermissionAccess.Read, registryPath); 
			registryPermission.Assert();
			RegistryKey rk1 = Registry.LocalMachine;
			RegistryKey sk1 = rk1.OpenSubKey(keyPath);
			if(sk1 == null)
			{
				return null;
			}

			try
			{
				string sValue=(string)sk1.GetValue(KeyName.ToUpper());
				sk1.Close();
				CodeAccessPermission.RevertAssert();
				return sValue;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Creates the key when missing and stores the value under the upper-cased name, with write
		/// access asserted only for the call.
		/// </summary>
		private bool Write(string KeyName, Object Value)
		{
			try
			{
				registryPath				= string.Format(registryPath, directorySeparatorChar, directorySeparatorChar, directorySeparatorChar, directorySeparatorChar);
				keyPath						= string.Format(keyPath, directorySeparatorChar, directorySeparatorChar, directorySeparatorChar);

				RegistryPermission registryPermission = new RegistryPermission(RegistryPermissionAccess.Write, registryPath); 
				registryPermission.Assert();
				RegistryKey rk1	= Registry.LocalMachine;
				RegistryKey sk1	= rk1.CreateSubKey(keyPath);
				sk1.SetValue(KeyName.ToUpper(), Value);
				CodeAccessPermission.RevertAssert();
				return true;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		#endregion
		
		#region Copty Image Functions
		/// <summary>
		/// Offline copy: every file in srcdir whose lower-cased name is in the list goes to destdir
		/// plus the name, so destdir needs a trailing separator. An existing target is set to
		/// Normal first, so a read-only copy can still be deleted.
		/// </summary>
		private bool CopyImageFiles(string srcdir, string destdir,  ArrayList images)
		{
			try
			{
				#region Permission Request : FileIOPermission
				FileIOPermission fileIOPermission = new FileIOPermission(PermissionState.Unrestricted); 
				fileIOPermission.Assert();
				#endregion
			
				DirectoryInfo dInfo = new DirectoryInfo(srcdir);
			
				FileInfo[] files = dInfo.GetFiles();
				foreach(FileInfo item in files)
				{
					if(images.Contains(item.Name.ToLower()))
					{
						string filepath = destdir + item.Name;
						if(File.Exists(filepath))
						{
							File.SetAttributes(filepath, FileAttributes.Normal);
							File.Delete(filepath);
						}
						item.CopyTo(filepath, true);
					}
				}
				return true;
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally
			{
				CodeAccessPermission.RevertAssert();
			}
		}

		/// <summary>
		/// Online copy: each name is downloaded from sourceDirectory joined with "//". A name whose
		/// local path resolves outside the folder, such as "..\x.iso", stops the loop and returns
		/// false.
		/// </summary>
		private bool CopyImageFiles(ArrayList images)
		{
			WebClient wc = new WebClient();
			try
			{
				IEnumerator enumImage;

				#region Permission Request : FileIOPermission
				FileIOPermission fileIOPermission = new FileIOPermission(PermissionState.Unrestricted); 
				fileIOPermission.Assert();
				#endregion
				
				for(enumImage=images.GetEnumerator();enumImage.MoveNext();)
				{
					string fileOnLocal	= odtFolderPath + enumImage.Current;
					if(!IsInsideFolder(odtFolderPath, fileOnLocal))
					{
						return false;
					}
					string fileOnRemote	= sourceDirectory + @"//" + enumImage.Current;
					wc.DownloadFile(fileOnRemote,fileOnLocal);
				}
				return true;
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally
			{
				wc.Dispose();
				CodeAccessPermission.RevertAssert();
			}
		}

		/// <summary>
		/// Adds a trailing separator so that base "C:\ODT" does not match "C:\ODT2\f". The file
		/// must be strictly longer, so the folder itself does not count, and case is ignored.
		/// </summary>
		private static bool IsInsideFolder(string folder, string filePath)
		{
			string baseFull = Path.GetFullPath(folder);
			if(!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				baseFull += Path.DirectorySeparatorChar;
			}
			string fullPath = Path.GetFullPath(filePath);
			return fullPath.Length > baseFull.Length && fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}
		#endregion
		
		/// <summary>
		/// Setting this replaces the registry folder, but Process still requires the import file to
		/// fall inside the registry folder.
		/// </summary>
		public string OdtFolderPath 
		{
			get
			{
				return odtFolderPath;
			}

			set 
			{
				odtFolderPath = value;
			}
		}

		/// <summary>
		/// Returns the last key set by the constructor or by Process.
		/// </summary>
		public string ErrorMessage
		{
			get
			{
				return errorMessage;
			}
		}

		/// <summary>
		/// Write-only; it must be set before Process whenever any record names an image.
		/// </summary>
		public string SourceDirectoryPath
		{
			set
			{
				sourceDirectory = value;
			}
		}
	}
}
