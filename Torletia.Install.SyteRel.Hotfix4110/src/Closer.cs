/*
 * Applies a product hotfix as an installer closer: it decides whether the database part is needed,
 * unpacks embedded zip packages, copies their Web folders over the site root and runs a SQL
 * script. GetOverview compares the version setting stored in the database with HOTFIX_VERSION and
 * keeps the result in m_installDbHotfix, which Execute reads later. During each copy,
 * InstallOverwriteFile is called per file, and for product DLLs from a Web\bin folder
 * ConfigureBindingRedirect edits web.config so that 4.x references bind to the new assembly. Extra
 * packages are copied only when their marker DLLs are present in the site's bin folder.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using System.Globalization;
using System.Diagnostics;
using System.Reflection;

namespace Torletia.Install.SyteRel.Hotfix4110
{
	/// <summary>
	/// Base class for closer code.
	/// </summary>
	public class Closer : Torletia.Install.Wizard.CloserBase
	{
		/// <summary>
		/// Key of the main package, passed to GetSetupResourcePath and DeflateSetupResource; the
		/// embedded resource opened in Execute is this key plus ".zip".
		/// </summary>
		internal const string RESOURCE_NAME = "sm4110";
		/// <summary>
		/// Each of these four keys belongs to an optional package that Execute unpacks only when
		/// its marker DLL is found under the site's bin folder.
		/// </summary>
		internal const string RESOURCE_NAME_DS = "sm4110ds";
		internal const string RESOURCE_NAME_SC = "sm4110sc";
		internal const string RESOURCE_NAME_EPICMS = "sm4110epicms";
		internal const string RESOURCE_NAME_EPI461 = "sm4110epi461";
		/// <summary>
		/// Name of the database setting that holds the installed product version; GetOverview reads
		/// it through DatabaseHelper.GetSetting.
		/// </summary>
		internal const string SYTEREL_VERSION_KEY = "syterel_version";
		/// <summary>
		/// Used both as the threshold for the database update and as the value of InstallVersion.
		/// </summary>
		internal const string HOTFIX_VERSION = "4.1.1.0";
		internal const string BASE_NAME = "SyteRel";
		/// <summary>
		/// Starts as true, so the SQL script still runs if Execute is called without GetOverview
		/// having set this first.
		/// </summary>
		private bool m_installDbHotfix = true;

		public Closer(Torletia.Install.Wizard.BaseWizard wizard)
			: base(wizard)
		{
		}

		/// <summary>
		/// Builds the two summary rows and, as a side effect, decides whether Execute will run the
		/// database script.
		/// </summary>
		public override Torletia.Install.Wizard.OverviewCollection GetOverview()
		{
			Torletia.Install.Wizard.Steps.SelectSQLAndIISStep step = (Torletia.Install.Wizard.Steps.SelectSQLAndIISStep)this.Wizard.GetStep("sqlserver");

			string wwwroot = step.IISPath;

			// Get installed version of SyteRel(tm)
			string sminstalledversion = Torletia.Install.Wizard.Data.DatabaseHelper.GetSetting(SYTEREL_VERSION_KEY);

			// An empty or missing setting is treated as the lowest version, so the database script
			// is always scheduled in that case.
			if (sminstalledversion == null || sminstalledversion == "")
			{
				// Earlier version has a null setting
				sminstalledversion = "0.0.0.1";
			}

			// Get version info
			Version hotfixVersion = new Version(HOTFIX_VERSION);
			Version sminstalled = new Version(sminstalledversion);
			m_installDbHotfix = sminstalled < hotfixVersion;

			Torletia.Install.Wizard.OverviewCollection overview = new Torletia.Install.Wizard.OverviewCollection();
			overview.Add(new Torletia.Install.Wizard.OverviewItem("Update Database", m_installDbHotfix));
			// File copying is always listed, because Execute copies files whatever the installed
			// version.
			overview.Add(new Torletia.Install.Wizard.OverviewItem("Update Files", true));

			return overview;
		}

		/// <summary>
		/// Execute closer code.
		/// </summary>
		/// <param name="transaction">Ensure you call SqlCommand.Transaction = transaction on all SqlCommand instances.</param>
        /// <param name="progressForm">An interface to access the form progress bar and other ui elements.</param>
		public override void Execute(SqlTransaction transaction, Torletia.Install.Wizard.Controls.IProgressForm progressForm)
		{
			Torletia.Install.Wizard.Steps.SelectSQLAndIISStep step = (Torletia.Install.Wizard.Steps.SelectSQLAndIISStep)this.Wizard.GetStep("sqlserver");

			// Get the wwwroot folder
			string wwwroot = step.IISPath;

            // Get the file zip path.
            string unpackedFilePath = Torletia.Install.Wizard.ResourceHandler.GetSetupResourcePath(RESOURCE_NAME);
			// This path points inside the folder the main package unpacks to, so the script is
			// only read after DeflateSetupResource has run.
			string spath = System.IO.Path.Combine(unpackedFilePath, @"DB\Hotfix SyteRel 4.1.1.0.sql");

			Stream zip = this.GetType().Assembly.GetManifestResourceStream("Torletia.Install.SyteRel.Hotfix4110.Resources.sm4110.zip");

	        progressForm.SetProgress(0, "Unpacking SyteRel™ 4.1.1.0 Hotfix...");
			// Unpacking must come before both the copy and the script read, since both use files
			// from unpackedFilePath.
			Torletia.Install.Wizard.ResourceHandler.DeflateSetupResource(zip, RESOURCE_NAME, progressForm);

	        progressForm.SetProgress(0, "Copying files...");

		    var webPath = System.IO.Path.Combine(unpackedFilePath, "Web");

		    progressForm.SetProgress(25, null);
			// Each file copied into the site root passes through InstallOverwriteFile, which can
			// rewrite web.config for product DLLs in Web\bin.
			Torletia.Install.Wizard.ResourceHandler.CopyDirectoryContents(new DirectoryInfo(webPath), new DirectoryInfo(wwwroot),
		        InstallOverwriteFile);

		    progressForm.SetProgress(50, null);

            #region Executing Database Hotfix File

            // The flag comes from GetOverview; when the installed version is already at or above
            // the hotfix, only the files are updated.
            if (m_installDbHotfix)
			{
                progressForm.SetProgress(75, "Updating Tables and Stored Procedures...");

                StreamReader sr = new StreamReader(spath);
				Torletia.Install.Wizard.Data.DatabaseHelper dbh = new Torletia.Install.Wizard.Data.DatabaseHelper();
				try
				{
					// The script runs inside the caller's transaction, so its changes commit or
					// roll back together with the rest of the installer's database work.
					dbh.ExecuteNonQueryBatch(sr, transaction);
				}
				finally
				{
					// Closing in finally releases the script file even when a batch fails and the
					// exception propagates.
					sr.Close();
				}
			}

            #endregion

            progressForm.SetProgress(100, null);

            #region DocStar Filestore

            // Check to see if this was a DocStar SKU.
            // We'll do this by check to see if the DocStar dll file exists.
            string smdocstarPath = System.IO.Path.Combine(wwwroot, @"bin\SyteRel.Core.DocStar.Web.dll");
			string smepiPath = System.IO.Path.Combine(wwwroot, @"bin\SyteRel.Core.EPiServer.Web.dll");
			string smepi461Path = System.IO.Path.Combine(wwwroot, @"bin\SyteRel.Core.EPiServer461.Web.dll");
			string ssStarCommunityPath = System.IO.Path.Combine(wwwroot, @"bin\SyteRel.Sources.StarCommunity.dll");

			// The marker files are checked after the main copy, so they show the site's bin folder
			// as it is once the main package is in place.
			bool installDSFileStore = System.IO.File.Exists(smdocstarPath);
			bool installEPiCMSFileStore = System.IO.File.Exists(smepiPath);
			bool installEPi461FileStore = System.IO.File.Exists(smepi461Path);
			bool installStarCommunityFileStore = System.IO.File.Exists(ssStarCommunityPath);

			// Each optional block repeats the main sequence: resolve the unpack folder, unpack the
			// embedded zip, then copy its Web folder over the site root. The progress bar restarts
			// at 0 for each block.
			if (installDSFileStore)
			{
                // Get the file zip path.
                unpackedFilePath = Torletia.Install.Wizard.ResourceHandler.GetSetupResourcePath(RESOURCE_NAME_DS);
                zip = this.GetType().Assembly.GetManifestResourceStream("Torletia.Install.SyteRel.Hotfix4110.Resources.sm4110ds.zip");

                progressForm.SetProgress(0, "Unpacking SyteRel™ 4.1.1.0 Hotfix, DocStar Files...");
                Torletia.Install.Wizard.ResourceHandler.DeflateSetupResource(zip, RESOURCE_NAME_DS, progressForm);

                progressForm.SetProgress(0, "Copying files...");
                webPath = System.IO.Path.Combine(unpackedFilePath, "Web");

				progressForm.SetProgress(50, null);
				Torletia.Install.Wizard.ResourceHandler.CopyDirectoryContents(new DirectoryInfo(webPath), new DirectoryInfo(wwwroot),
		            InstallOverwriteFile);

		        progressForm.SetProgress(100, null);
            }

			// Runs only when the StarCommunity source DLL is present in the site's bin folder.
			if (installStarCommunityFileStore)
			{
                // Get the file zip path.
                unpackedFilePath = Torletia.Install.Wizard.ResourceHandler.GetSetupResourcePath(RESOURCE_NAME_SC);
                zip = this.GetType().Assembly.GetManifestResourceStream("Torletia.Install.SyteRel.Hotfix4110.Resources.sm4110sc.zip");

                progressForm.SetProgress(0, "Unpacking SyteRel™ 4.1.1.0 Hotfix, StarCommunity Files...");
                Torletia.Install.Wizard.ResourceHandler.DeflateSetupResource(zip, RESOURCE_NAME_SC, progressForm);

		        progressForm.SetProgress(0, "Copying files...");
                webPath = System.IO.Path.Combine(unpackedFilePath, "Web");

		        progressForm.SetProgress(50, null);
				Torletia.Install.Wizard.ResourceHandler.CopyDirectoryContents(new DirectoryInfo(webPath), new DirectoryInfo(wwwroot),
		            InstallOverwriteFile);

		        progressForm.SetProgress(100, null);
            }

			// Runs only when the EPiServer CMS core DLL is present in the site's bin folder.
			if (installEPiCMSFileStore)
			{
                // Get the file zip path.
                unpackedFilePath = Torletia.Install.Wizard.ResourceHandler.GetSetupResourcePath(RESOURCE_NAME_EPICMS);
                zip = this.GetType().Assembly.GetManifestResourceStream("Torletia.Install.SyteRel.Hotfix4110.Resources.sm4110epicms.zip");

                progressForm.SetProgress(0, "Unpacking SyteRel™ 4.1.1.0 Hotfix, EPiServer CMS Files...");
                Torletia.Install.Wizard.ResourceHandler.DeflateSetupResource(zip, RESOURCE_NAME_EPICMS, progressForm);

                progressForm.SetProgress(0, "Copying files...");
                webPath = System.IO.Path.Combine(unpackedFilePath, "Web");

                progressForm.SetProgress(50, null);
                Torletia.Install.Wizard.ResourceHandler.CopyDirectoryContents(new DirectoryInfo(webPath), new DirectoryInfo(wwwroot),
		            InstallOverwriteFile);

		        progressForm.SetProgress(100, null);
            }

            // Runs only when the EPiServer 4.61 core DLL is present; this check is separate from
            // the CMS one, so both packages can be applied.
            if (installEPi461FileStore)
			{
                // Get the file zip path.
                unpackedFilePath = Torletia.Install.Wizard.ResourceHandler.GetSetupResourcePath(RESOURCE_NAME_EPI461);
                zip = this.GetType().Assembly.GetManifestResourceStream("Torletia.Install.SyteRel.Hotfix4110.Resources.sm4110epi461.zip");

                progressForm.SetProgress(0, "Unpacking SyteRel™ 4.1.1.0 Hotfix, EPiServer 4.61 Files...");
                Torletia.Install.Wizard.ResourceHandler.DeflateSetupResource(zip, RESOURCE_NAME_EPI461, progressForm);

                progressForm.SetProgress(0, "Copying files...");
                webPath = System.IO.Path.Combine(unpackedFilePath, "Web");

                progressForm.SetProgress(50, null);
                Torletia.Install.Wizard.ResourceHandler.CopyDirectoryContents(new DirectoryInfo(webPath), new DirectoryInfo(wwwroot),
		            InstallOverwriteFile);

		        progressForm.SetProgress(100, null);
            }

            #endregion

            // update the version number
            // DO NOT REMOVE
            base.UpdateInstalledVersionIdentifier(wwwroot);
		}

		/// <summary>
		/// Verifies that the web.config document has all the necessary elements
		/// </summary>
		/// <param name="doc">Web.config document</param>
		private void VerifyWebConfig(XmlDataDocument doc)
		{
			// The "child::" axis looks only at the document's top level, so a <configuration>
			// element nested anywhere else is not found.
			XmlElement configurationSection = (XmlElement)doc.SelectSingleNode("child::configuration");
			if (configurationSection == null)
			{
				throw new ApplicationException("Missing <configuration> element");
			}

			// Only <system.web> directly under <configuration> counts; no other elements are
			// checked.
			XmlElement systemwebSection = (XmlElement)configurationSection.SelectSingleNode("child::system.web");
			if (systemwebSection == null)
			{
				throw new ApplicationException("Missing <system.web> element");
			}
		}

		/// <summary>
		/// Loads a file into the supplied XmlDataDocument
		/// </summary>
		/// <param name="filename">Name of file to load</param>
		/// <returns>The XmlDataDocument containing the file content</returns>
		private XmlDataDocument LoadXmlDataDocumentFromFile(string filename)
		{
			XmlDataDocument doc = new XmlDataDocument();
			FileStream fs = null;
			try
			{
				fs = File.OpenRead(filename);
				XmlTextReader reader = new XmlTextReader(fs);
				// With no resolver, the reader does not fetch external DTDs or entities that the
				// file references.
				reader.XmlResolver = null;
				// The whole file is loaded into memory here, so closing the stream in finally does
				// not affect the returned document.
				doc.Load(reader);
				return doc;
			}
			finally
			{
				if (fs != null) fs.Close();
			}
		}

		/// <summary>
		/// This callback always returns true. Only SyteRel.*.dll files directly under a Web\bin
		/// source folder trigger a binding redirect. The assembly is loaded from the unpacked
		/// source folder, so the redirect uses the new file's version.
		/// </summary>
		private bool InstallOverwriteFile(DirectoryInfo sourceDir, DirectoryInfo destDir, string fileName)
		{
			Torletia.Install.Wizard.Debug.LogInfoFormat("About to overwrite {0} in {1}", fileName, destDir);

			// The rule checks the folder names and the file name, not the path. A file from
			// Web\bin\sub is excluded because its parent folder is "bin", not "Web".
			if (sourceDir.Name.Equals("bin", StringComparison.InvariantCultureIgnoreCase) && sourceDir.Parent.Name.Equals("Web", StringComparison.InvariantCultureIgnoreCase)
				&& (fileName.StartsWith("SyteRel.", StringComparison.InvariantCultureIgnoreCase) && fileName.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase)))
			{
				// The assembly is loaded into the installer's own process so that its name, public
				// key token, culture and version can be read.
				Assembly assembly = Assembly.LoadFrom(System.IO.Path.Combine(sourceDir.FullName, fileName));
				// web.config is loaded, edited and saved again for every matching DLL, so each
				// call sees the changes made by earlier calls.
				this.ConfigureBindingRedirect(assembly);
			}
			return true;
		}

		/// <summary>
		/// Configure the binding redirect for the specified assembly in web.config
		/// </summary>
		/// <param name="assembly">The assembly to redirect to</param>
		private void ConfigureBindingRedirect(Assembly assembly)
		{
			// The web root is read again from the wizard step, the same source Execute uses as the
			// copy target.
			Torletia.Install.Wizard.Steps.SelectSQLAndIISStep step = (Torletia.Install.Wizard.Steps.SelectSQLAndIISStep)this.Wizard.GetStep("sqlserver");

			string webRoot = step.IISPath;

			string webConfigPath = System.IO.Path.Combine(webRoot, "web.config");

			XmlDataDocument webConfigDoc = LoadXmlDataDocumentFromFile(webConfigPath);

			XmlElement configurationSection = (XmlElement)webConfigDoc.SelectSingleNode("child::configuration");
			// Without a top-level <configuration> element nothing is changed and the file is not
			// saved.
			if (configurationSection != null)
			{
				XmlElement runtimeSection = (XmlElement)configurationSection.SelectSingleNode("child::runtime");
				if (runtimeSection == null)
				{
					// The new <runtime> element has no namespace, while the binding elements below
					// it use the asm.v1 namespace that the prefix is mapped to.
					runtimeSection = webConfigDoc.CreateElement("runtime");
					configurationSection.AppendChild(runtimeSection);
				}

				string xmlns = "urn:schemas-microsoft-com:asm.v1";
				XmlNamespaceManager nsmanager = new XmlNamespaceManager(configurationSection.OwnerDocument.NameTable);
				nsmanager.AddNamespace("asm", xmlns);

				XmlElement assemblyBindingSection = (XmlElement)runtimeSection.SelectSingleNode("child::asm:assemblyBinding", nsmanager);
				if (assemblyBindingSection == null)
				{
					assemblyBindingSection = webConfigDoc.CreateElement("assemblyBinding", xmlns);
					runtimeSection.AppendChild(assemblyBindingSection);
				}

				string assemblyName = assembly.GetName().Name;
				string publicKeyToken = String.Empty;
				{
					StringBuilder builder = new StringBuilder();
					// Each token byte becomes two lowercase hex digits; for example, the bytes
					// 0xB7 and 0x7A give "b77a". An assembly without a strong name gives an empty
					// token.
					foreach (byte b in assembly.GetName().GetPublicKeyToken())
						builder.Append(b.ToString("x2"));

					publicKeyToken = builder.ToString();
				}
				// An assembly with no culture has an empty name here; it is written as "neutral".
				string cultureName = assembly.GetName().CultureInfo.Name;

				// After this step cultureName is never empty, so the culture attribute below is
				// always written.
				if (cultureName.Length == 0)
					cultureName = "neutral";

				{
					// An existing entry is matched by both name and token, so re-running updates
					// that entry instead of adding a duplicate. The values are inserted into the
					// XPath text as they are.
					XmlElement dependentAssemblySection = (XmlElement)assemblyBindingSection.SelectSingleNode(
						String.Format("child::asm:dependentAssembly[child::asm:assemblyIdentity[@name='{0}' and @publicKeyToken='{1}']]",
							assemblyName, publicKeyToken), nsmanager);

					if (dependentAssemblySection == null)
					{
						dependentAssemblySection = webConfigDoc.CreateElement("dependentAssembly", xmlns);
						assemblyBindingSection.AppendChild(dependentAssemblySection);
					}

					{
						XmlElement assemblyIdentiySection = (XmlElement)dependentAssemblySection.SelectSingleNode("child::asm:assemblyIdentity", nsmanager);
						if (assemblyIdentiySection == null)
						{
							assemblyIdentiySection = webConfigDoc.CreateElement("assemblyIdentity", xmlns);
							dependentAssemblySection.AppendChild(assemblyIdentiySection);
						}

						// SetAttribute overwrites existing values, so an old entry ends up with
						// the identity of the new file.
						assemblyIdentiySection.SetAttribute("name", assemblyName);
						assemblyIdentiySection.SetAttribute("publicKeyToken", publicKeyToken);
						if (!String.IsNullOrEmpty(cultureName))
							assemblyIdentiySection.SetAttribute("culture", cultureName);

						{
							XmlElement bindingRedirectSection = (XmlElement)dependentAssemblySection.SelectSingleNode("child::asm:bindingRedirect", nsmanager);
							if (bindingRedirectSection == null)
							{
								bindingRedirectSection = webConfigDoc.CreateElement("bindingRedirect", xmlns);
								dependentAssemblySection.AppendChild(bindingRedirectSection);
							}

							bindingRedirectSection.SetAttribute("oldVersion", "4.0.0.0-4.65535.65535.65535");
							bindingRedirectSection.SetAttribute("newVersion", assembly.GetName().Version.ToString());

							// Save the web.config file
							webConfigDoc.Save(webConfigPath);
						}

					}
				}
			}
		}

        /// <summary>
        /// Built from HOTFIX_VERSION, returning a new Version object on each read.
        /// </summary>
        public override Version InstallVersion
        {
            get
            {
                return new Version(HOTFIX_VERSION);
            }
        }

        /// <summary>
        /// Returns the product name constant shared with the rest of this class.
        /// </summary>
        public override string BaseName
        {
            get
            {
                return BASE_NAME;
            }
        }
    }
}
