using System;
using System.Collections.Specialized;
using System.IO;
using System.Data.SqlClient;
using System.Xml;
using Torletia.Install.Wizard;
using Torletia.Install.Wizard.Data;
using Torletia.Install.Wizard.Steps;

namespace Torletia.Install.SyteRel.Hotfix4120
{
	/// <summary>
	/// Contains definitions for performing a SyteRel version 4.1.2 HotFix
	/// </summary>
	public class Closer: CloserBase
	{
		#region variables
		/// <summary>
		/// The location of the SyteRel 4.1.2 hotfix source resources
		/// </summary>
		internal const string RESOURCE_NAME = "sm4120";
		/// <summary>
		/// The location of the SyteRel 4.1.2 DocStar specific Sources files.
		/// </summary>
		internal const string RESOURCE_NAME_DS = "sm4120ds";
		/// <summary>
		/// The location of the SyteRel 4.1.2 StarCommunity specific Sources files.
		/// </summary>
		internal const string RESOURCE_NAME_SC = "sm4120sc";
		/// <summary>
		/// The location of the SyteRel 4.1.2 SyteRel EPiServer CMS specific Sources files.
		/// </summary>
		internal const string RESOURCE_NAME_EPICMS = "sm4120epicms";
		/// <summary>
		/// The location of the SyteRel 4.1.2 SyteRel EPiServer 4.61 specific Sources files.
		/// </summary>
		internal const string RESOURCE_NAME_EPI461 = "sm4120epi461";
		/// <summary>
		/// The Setting key in the database that stores the version of SyteRel database components
		/// </summary>
		internal const string SYTEREL_VERSION_KEY = "syterel_version";
		/// <summary>
		/// The version of this hotfix
		/// </summary>
		internal const string HOTFIX_VERSION = "4.1.2.0";
		/// <summary>
		/// The name of the component
		/// </summary>
		internal const string BASE_NAME = "SyteRel";
		/// <summary>
		/// The name of the SYTEREL subscriber flag
		/// </summary>
		internal const string SYTEREL_SC_ATTRIBUTE_NAME = "SyteRelUserSubscribed";
		/// <summary>
		/// Set to true if we are upgrading the database hotfix too
		/// </summary>
		private bool m_installDbHotfix = true;
		#endregion variables
		
		#region constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="Closer" /> class.
		/// </summary>
		/// <param name="wizard">The wizard.</param>
		public Closer(BaseWizard wizard) : base(wizard)
		{}
		#endregion constructors

		#region CloserBase implementation
		/// <summary>
		/// Prints out an overview summary for the <see cref="Installer"/> class to use
		/// </summary>
		/// <returns>An overview of the steps the <see cref="Installer"/> class will perform</returns>
		public override OverviewCollection GetOverview()
		{
			SelectSQLAndIISStep sqlserver = (SelectSQLAndIISStep) Wizard.GetStep("sqlserver");
			string iisPath = sqlserver.IISPath;
			// look at the setting key for syterel to see what version we are on
			string currentVersion = DatabaseHelper.GetSetting(SYTEREL_VERSION_KEY);
			if (currentVersion == null || currentVersion == "")
			{
				currentVersion = "0.0.0.1";
			}
			Version newVersion = new Version(HOTFIX_VERSION);
			Version oldVersion = new Version(currentVersion);
			// Execute reads this flag. If Execute runs without GetOverview first, it keeps its
			// default of true and the database script runs.
			m_installDbHotfix = oldVersion < newVersion;
			OverviewCollection overview = new OverviewCollection();
			// if the currently installed version is older than this version, then upgrade
			overview.Add(new OverviewItem("Update Database", m_installDbHotfix));
			overview.Add(new OverviewItem("Update Files", true));
			return overview;
		}

		/// <summary>
		/// Implements a 4.1.2 hotfix for the syterel component
		/// </summary>
		/// <param name="transaction">The sql transaction to perform the operation in</param>
		/// <param name="progressForm">The form that shows the progress</param>
		public override void Execute(SqlTransaction transaction, Torletia.Install.Wizard.Controls.IProgressForm progressForm)
		{
			// get the path where we need to put the sources
			SelectSQLAndIISStep sqlServer = (SelectSQLAndIISStep) Wizard.GetStep("sqlserver");
			string iisPath = sqlServer.IISPath;
			// Get the file contents of the 4.1.2 DB hotfix
			string sourceDir = ResourceHandler.GetSetupResourcePath( RESOURCE_NAME );
			// This file only exists after the resource is unpacked below.
			string dbFile = Path.Combine(sourceDir, "DB\\Hotfix SyteRel 4.1.2.0.sql");
			//Get the files from the embeded resource ziped file
			Stream zip = GetType().Assembly.GetManifestResourceStream("Torletia.Install.SyteRel.Hotfix4120.Resources.sm4120.zip");
			// The main archive must be unpacked and copied before the add-on checks, because
			// add-on files are copied afterwards and land on top of the main files.
			progressForm.SetProgress(0, "Unpacking SyteRel™ 4.1.2.0 Hotfix...");
			ResourceHandler.DeflateSetupResource( zip, RESOURCE_NAME, progressForm );
			//Copy out the source files
			progressForm.SetProgress(0, "Copying files...");
			string websrcdir = Path.Combine( sourceDir, "Web");
			progressForm.SetProgress(25, null);
			ResourceHandler.CopyDirectoryContents(new DirectoryInfo(websrcdir), new DirectoryInfo(iisPath), new ResourceHandler.OverwriteDestinationFileDelegate(InstallOverwriteFile));
			progressForm.SetProgress(50, null);
			if (m_installDbHotfix)
			{
				progressForm.SetProgress(75, "Updating Tables and Stored Procedures...");
				// run the hotfix affecting the database
				StreamReader reader = new StreamReader(dbFile);
				DatabaseHelper helper = new DatabaseHelper();
				// The script runs in the wizard's transaction. This method never commits or rolls
				// back.
				try
				{
					helper.ExecuteNonQueryBatch(reader, transaction);
				}
				finally
				{
					reader.Close();
				}
			}
			progressForm.SetProgress(100, null);
			// Determine which optional component files are present
			string assemblyDocstar = Path.Combine(iisPath, @"bin\SyteRel.Core.DocStar.Web.dll");
			string assemblyEpiServer = Path.Combine(iisPath, @"bin\SyteRel.Core.EPiServer.Web.dll");
			string assemblyEpiServer461 = Path.Combine(iisPath, @"bin\SyteRel.Core.EPiServer461.Web.dll");
			string assemblySc = Path.Combine(iisPath, @"bin\SyteRel.Sources.StarCommunity.dll");
			bool hasDocStar = File.Exists(assemblyDocstar);
			bool hasEpi = File.Exists(assemblyEpiServer);
			bool hasEpi461 = File.Exists(assemblyEpiServer461);
			bool hasSC = File.Exists(assemblySc);

			// Do these after the main source has been copied
			if (hasDocStar)
			{
				sourceDir = ResourceHandler.GetSetupResourcePath( RESOURCE_NAME_DS );
				zip = GetType().Assembly.GetManifestResourceStream("Torletia.Install.SyteRel.Hotfix4120.Resources.sm4120ds.zip");
				// Progress restarts from 0 for each add-on.
				progressForm.SetProgress(0, "Unpacking SyteRel™ 4.1.2.0 Hotfix, DocStar Files...");
				ResourceHandler.DeflateSetupResource( zip, RESOURCE_NAME_DS, progressForm );
				//Copy out the source files
				progressForm.SetProgress(0, "Copying files...");
				websrcdir = Path.Combine (sourceDir, "Web");
				progressForm.SetProgress(50, null);
				// overwrite the web directory too
				ResourceHandler.CopyDirectoryContents(new DirectoryInfo(websrcdir), new DirectoryInfo(iisPath), new ResourceHandler.OverwriteDestinationFileDelegate(InstallOverwriteFile));
				progressForm.SetProgress(100, null);
			}

			// This subscription script runs whenever StarCommunity is present, regardless of the
			// installed version.
			if (hasSC)
			{
				sourceDir = ResourceHandler.GetSetupResourcePath( RESOURCE_NAME_SC );
				zip = GetType().Assembly.GetManifestResourceStream("Torletia.Install.SyteRel.Hotfix4120.Resources.sm4120sc.zip");
				progressForm.SetProgress(0, "Unpacking SyteRel™ 4.1.2.0 Hotfix, StarCommunity Files...");
				ResourceHandler.DeflateSetupResource( zip, RESOURCE_NAME_SC, progressForm );
				//Copy out the source files
				progressForm.SetProgress(0, "Copying files...");
				websrcdir = Path.Combine (sourceDir, "Web");
				progressForm.SetProgress(50, null);
				// overwrite the web directory too
				ResourceHandler.CopyDirectoryContents(new DirectoryInfo(websrcdir), new DirectoryInfo(iisPath), new ResourceHandler.OverwriteDestinationFileDelegate(InstallOverwriteFile));
				progressForm.SetProgress(100, null);
				DatabaseHelper helper = new DatabaseHelper();
				// read the subscription database hotfix
				string scdbFile = Path.Combine(ResourceHandler.GetSetupResourcePath( RESOURCE_NAME_SC ), "DB\\SyteRel 4.1.2.0 SC.sql");
				// set up the parameter
				NameValueCollection args = new NameValueCollection();
				// The token is passed with the subscriber attribute name as its value.
				args.Add("$SUBSCRIBER_ATTRIBUTE_NAME$", SYTEREL_SC_ATTRIBUTE_NAME);
				StreamReader reader = new StreamReader(scdbFile);
				try
				{
					helper.ExecuteNonQueryBatch(reader, transaction, args);
				}
				finally
				{
					reader.Close();
				}
			}

			if (hasEpi)
			{
				sourceDir = ResourceHandler.GetSetupResourcePath( RESOURCE_NAME_EPICMS );
				zip = GetType().Assembly.GetManifestResourceStream("Torletia.Install.SyteRel.Hotfix4120.Resources.sm4120epicms.zip");
				progressForm.SetProgress(0, "Unpacking SyteRel™ 4.1.2.0 Hotfix, EPiServer CMS Files...");
				ResourceHandler.DeflateSetupResource( zip, RESOURCE_NAME_EPICMS, progressForm );
				//Copy out the source files
				progressForm.SetProgress(0, "Copying files...");
				websrcdir = Path.Combine ( sourceDir, "Web");
				progressForm.SetProgress(50, null);
				// overwrite the web directory too
				ResourceHandler.CopyDirectoryContents(new DirectoryInfo(websrcdir), new DirectoryInfo(iisPath), new ResourceHandler.OverwriteDestinationFileDelegate(InstallOverwriteFile));
				progressForm.SetProgress(100, null);
			}
			
			if (hasEpi461)
			{
				sourceDir = ResourceHandler.GetSetupResourcePath( RESOURCE_NAME_EPI461 );
				zip = GetType().Assembly.GetManifestResourceStream("Torletia.Install.SyteRel.Hotfix4120.Resources.sm4120epi461.zip");
				progressForm.SetProgress(0, "Unpacking SyteRel™ 4.1.2.0 Hotfix, EPiServer 4.61 Files...");
				ResourceHandler.DeflateSetupResource( zip, RESOURCE_NAME_EPI461, progressForm );
				//Copy out the source files
				progressForm.SetProgress(0, "Copying files...");
				websrcdir = Path.Combine ( sourceDir, "Web" );
				progressForm.SetProgress(50, null);
				// overwrite the web directory too
				ResourceHandler.CopyDirectoryContents(new DirectoryInfo(websrcdir), new DirectoryInfo(iisPath), new ResourceHandler.OverwriteDestinationFileDelegate(InstallOverwriteFile));
				progressForm.SetProgress(100, null);
			}
			// Runs only after every copy and script has completed without an exception.
			UpdateInstalledVersionIdentifier(iisPath);
		}
		#endregion CloserBase implementation

		#region misc
		/// <summary>
		/// Verifies the web config.
		/// </summary>
		/// <param name="doc">The doc.</param>
		private void VerifyWebConfig( XmlDataDocument doc )
		{
			// The configuration root and its system.web child must both exist, otherwise
			// ApplicationException is thrown.
			XmlElement config = (XmlElement) doc.SelectSingleNode("child::configuration");
			if ( config==null )
				throw new ApplicationException("Missing <configuration> element");

			XmlElement system_web = (XmlElement) config.SelectSingleNode("child::system.web");
			if ( system_web==null )
				throw new ApplicationException("Missing <system.web> element");
		}

		/// <summary>
		/// Loads the XML data document from file.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <returns>The loaded document</returns>
		private XmlDataDocument LoadXmlDataDocumentFromFile( string filename )
		{
			XmlDataDocument doc = new XmlDataDocument();
			FileStream stream = null;
			try 
			{
				stream = System.IO.File.OpenRead(filename);
				XmlTextReader reader = new XmlTextReader(stream);
				// No external DTDs or entities are fetched while parsing the site's configuration.
				reader.XmlResolver = null;
				doc.Load(reader);
				return doc;
			}
			finally 
			{
				if ( stream!=null )
					stream.Close();
			}
		}

		/// <summary>
		/// Allow overwrite of dlls
		/// </summary>
		/// <param name="sourceDir">DirectoryInfo.</param>
		/// <param name="destDir">DirectoryInfo.</param>
		/// <param name="fileName">The filename.</param>
		/// <returns>true</returns>
		private bool InstallOverwriteFile(DirectoryInfo sourceDir, DirectoryInfo destDir, string fileName)
		{
			Debug.LogInfoFormat("About to overwrite {0} in {1}", fileName, destDir);
			// Only files named SyteRel.*.dll directly inside a Web\bin source folder get a
			// binding redirect. The callback returns true for every file.
			if (sourceDir.Name.Equals("bin", StringComparison.InvariantCultureIgnoreCase) && sourceDir.Parent.Name.Equals("Web", StringComparison.InvariantCultureIgnoreCase) && fileName.StartsWith("SyteRel.", StringComparison.InvariantCultureIgnoreCase) && fileName.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
			{
				// Loads the shipped copy into the installer process only to read its name,
				// culture, token and version. It stays loaded for the life of the process.
				System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(Path.Combine(sourceDir.FullName, fileName));
				ConfigureBindingRedirect(assembly);
			}
			return true;
		}

		/// <summary>
		/// Configures the binding redirect.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		private void ConfigureBindingRedirect(System.Reflection.Assembly assembly)
		{
			SelectSQLAndIISStep sqlserver = (SelectSQLAndIISStep) Wizard.GetStep("sqlserver");
			string iisPath = sqlserver.IISPath;
			string webConfigFilename = Path.Combine(iisPath, "web.config");

			XmlDataDocument doc = LoadXmlDataDocumentFromFile(webConfigFilename);

			// A web.config without a configuration root is left untouched and no error is raised.
			XmlElement configureElement = (XmlElement)doc.SelectSingleNode("child::configuration");
			if(configureElement != null)
			{
				XmlElement runtimeElement = (XmlElement)configureElement.SelectSingleNode("child::runtime");
				if(runtimeElement == null)
				{
					runtimeElement = doc.CreateElement("runtime");
					configureElement.AppendChild(runtimeElement);
				}

				// Only runtime is outside a namespace; assemblyBinding and everything under it
				// must be in this namespace. XPath 1.0 cannot match default-namespace elements
				// without a prefix, so the "asm" mapping is needed for every lookup below.
				string targetNamespaceUri = "urn:schemas-microsoft-com:asm.v1";
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(configureElement.OwnerDocument.NameTable);
				nsmgr.AddNamespace("asm",targetNamespaceUri);

				XmlElement assemblyBindingElement = (XmlElement)runtimeElement.SelectSingleNode("child::asm:assemblyBinding",nsmgr);
				if(assemblyBindingElement == null)
				{
					// Created with the namespace URI and no prefix, so the element is written with
					// its own xmlns declaration.
					assemblyBindingElement = doc.CreateElement("assemblyBinding",targetNamespaceUri);
					runtimeElement.AppendChild(assemblyBindingElement);
				}

				string assemblyName = assembly.GetName().Name;
				string assemblyPublicKeyToken = String.Empty;
				// An assembly with no culture has an empty name; it is written as "neutral".
				string assemblyCulture = assembly.GetName().CultureInfo.Name;
				if(assemblyCulture.Length == 0)
				{
					assemblyCulture = "neutral";
				}

				System.Text.StringBuilder strbuilder = new System.Text.StringBuilder();
				// Each token byte becomes two lowercase hex digits, e.g. bytes 0x0A, 0xFF give
				// "0aff", so an 8-byte token gives 16 characters. An unsigned assembly has an
				// empty token and yields an empty string.
				byte[] pbPublicKeyToken = assembly.GetName().GetPublicKeyToken();
				for(int entry = 0; entry < pbPublicKeyToken.Length; entry++)
				{
					strbuilder.Append(pbPublicKeyToken[entry].ToString("x2"));
				}
				assemblyPublicKeyToken = strbuilder.ToString();

				// Matching on name and token lets repeated runs reuse the existing entry instead
				// of appending duplicates.
				XmlElement dependentAssemblyElement = (XmlElement)assemblyBindingElement.SelectSingleNode(String.Format("child::asm:dependentAssembly[child::asm:assemblyIdentity[@name='{0}' and @publicKeyToken='{1}']]", assemblyName, assemblyPublicKeyToken), nsmgr);
				if(dependentAssemblyElement == null)
				{
					dependentAssemblyElement =doc.CreateElement("dependentAssembly",targetNamespaceUri);
					assemblyBindingElement.AppendChild(dependentAssemblyElement);
				}

				XmlElement assemblyIdentityElement = (XmlElement)dependentAssemblyElement.SelectSingleNode("child::asm:assemblyIdentity",nsmgr);
				if(assemblyIdentityElement == null)
				{
					assemblyIdentityElement =doc.CreateElement("assemblyIdentity",targetNamespaceUri);
					dependentAssemblyElement.AppendChild(assemblyIdentityElement);
				}
				assemblyIdentityElement.SetAttribute("name",assemblyName);
				assemblyIdentityElement.SetAttribute("publicKeyToken",assemblyPublicKeyToken);

				if(!String.IsNullOrEmpty(assemblyCulture))
				{
					assemblyIdentityElement.SetAttribute("culture",assemblyCulture);
				}

				XmlElement bindingRedirectElement = (XmlElement)dependentAssemblyElement.SelectSingleNode("child::asm:bindingRedirect",nsmgr);
				if(bindingRedirectElement == null)
				{
					bindingRedirectElement =doc.CreateElement("bindingRedirect",targetNamespaceUri);
					dependentAssemblyElement.AppendChild(bindingRedirectElement);
				}
				bindingRedirectElement.SetAttribute("oldVersion","4.0.0.0-4.65535.65535.65535");
				bindingRedirectElement.SetAttribute("newVersion",assembly.GetName().Version.ToString());
				// The whole file is rewritten for each matching assembly, so web.config is loaded
				// and saved once per SyteRel dll copied.
				doc.Save(webConfigFilename);
			}
		}
		#endregion misc
		#region properties
		/// <summary>
		/// Gets the install version.
		/// </summary>
		public override Version InstallVersion
		{
			get { return new Version(HOTFIX_VERSION); }
		}
		/// <summary>
		/// Gets the base name.
		/// </summary>
		public override string BaseName
		{
			get { return BASE_NAME; }
		}
		#endregion properties
	}
}
