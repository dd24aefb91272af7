using System;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using Torletia.Install.StarSuite.Hotfix2010;
using Torletia.Install.Wizard;
using Torletia.Install.Wizard.Controls;
using Torletia.Install.Wizard.Data;
using Torletia.Install.Wizard.Steps;

namespace Torletia.Install.StarSuite.Hotfix2020
{
    /// <summary>
    /// Install for the 2.0.1.0 - 2.0.2.0 Hotfix
    /// </summary>
    public class Closer : CloserBase
    {
        #region Constants

        /// <summary>
        /// Key read through DatabaseHelper.GetSetting that holds the version the database was last
        /// upgraded to.
        /// </summary>
        internal const string STARSUITE_VERSION_KEY = "starsuite_version";
        internal const string HOTFIX_VERSION = "2.0.2.0";
        internal const string TARGET_VERSION = "2.0.1.0";

        #endregion

        #region Fields

        /// <summary>
        /// Set by GetOverview and read by Execute; both stay false until GetOverview runs.
        /// </summary>
        private bool m_installDbHotfix;
        private bool m_installFileHotfix;
        /// <summary>
        /// Inner closer whose overview and Execute are run before this hotfix's own steps.
        /// </summary>
        private Torletia.Install.StarSuite.Hotfix2010.Closer m_2010Closer;

        #endregion

        #region Properties

        public override Version InstallVersion
        {
            get { return new Version(HOTFIX_VERSION); }
        }

        public Version TargetVersion
        {
            get { return new Version(TARGET_VERSION); }
        }

        public override string BaseName
        {
            get { return "rfc"; }
        }

        #endregion

        #region Constructors

        public Closer(BaseWizard wizard)
            : base(wizard)
        {
            m_2010Closer = new Torletia.Install.StarSuite.Hotfix2010.Closer(wizard);
        }

        #endregion

        #region Methods

        public override OverviewCollection GetOverview()
        {
            // The returned collection is discarded; only the 2020 items are returned to the
            // wizard.
            m_2010Closer.GetOverview();

            SelectPackagesStep packagesStep = (SelectPackagesStep)Wizard.GetStep("packages");

            string version = DatabaseHelper.GetSetting(STARSUITE_VERSION_KEY);
            if (version == null || version == "")
                version = "1.0.0.0";
            Version currentDbVersion = new Version(version);
			m_installDbHotfix = (currentDbVersion < this.InstallVersion || packagesStep.SelectedPackages.Length != 1);

            if (currentDbVersion > TargetVersion)
                m_installDbHotfix = false;

            SelectSQLAndIISStep sqlIisStep = (SelectSQLAndIISStep)Wizard.GetStep("sqlserver");
            Version currentFileVersion = base.GetInstalledVersionIdentifier(sqlIisStep.IISPath);
            // Files are updated when no version identifier is found at the IIS path, or when it is
            // older than 2.0.2.0.
            m_installFileHotfix = (currentFileVersion == null || currentFileVersion < this.InstallVersion);   

            OverviewCollection overview = new OverviewCollection();
            overview.Add(new OverviewItem("Update Database", m_installDbHotfix));       
            overview.Add(new OverviewItem("Update Files", m_installFileHotfix));
            
            return overview;
        }

        /// <summary>
        /// Every step runs inside the caller's transaction, so committing or rolling back the SQL
        /// changes is left to the caller. Copied files are not covered by it.
        /// </summary>
        public override void Execute(SqlTransaction transaction, IProgressForm progressForm)
        {
            // run the 2010 hotfix first
            m_2010Closer.Execute(transaction, progressForm);

            // unpack files           
            Stream input = this.GetType().Assembly.GetManifestResourceStream(
                "Torletia.Install.StarSuite.Hotfix" + InstallVersion.ToString().Replace(".", "") + ".Resources." +
                BaseName + InstallVersion.ToString().Replace(".", "") + ".zip");

            // ToString(3) shows only three parts, so the message reads 2.0.2 rather than 2.0.2.0.
            progressForm.SetProgress(0, "Unpacking StarSuite™ " + InstallVersion.ToString(3) + " Hotfix...");
            ResourceHandler.DeflateSetupResource(input, BaseName + InstallVersion.ToString().Replace(".", ""), progressForm);

            // copy files
            SelectSQLAndIISStep sqlIisStep = (SelectSQLAndIISStep)Wizard.GetStep("sqlserver");
            progressForm.SetProgress(0, "Copying files...");
            string destDirectory = sqlIisStep.IISPath;
            string sourceDirectory = ResourceHandler.GetSetupResourcePath(BaseName + InstallVersion.ToString().Replace(".", ""));
            // The script name keeps the dots, for example DB\Hotfix StarSuite 2.0.2.0.sql inside
            // the unpacked folder.
            string hotfixDatabaseScriptPath = System.IO.Path.Combine(sourceDirectory, "DB\\Hotfix StarSuite " + InstallVersion.ToString() + ".sql");
            string hotfixWebSourcePath = System.IO.Path.Combine(sourceDirectory, "Web");

            //
            // 2020 web hotfix
            //
            if (m_installFileHotfix)
            {
                progressForm.SetProgress(25, null);
                // InstallOverwriteFile is passed as the overwrite callback so that StarSuite
                // assemblies trigger web.config redirects as they are copied.
                ResourceHandler.CopyDirectoryContents(new DirectoryInfo(hotfixWebSourcePath), new DirectoryInfo(destDirectory),
                    new ResourceHandler.OverwriteDestinationFileDelegate(InstallOverwriteFile));
                // update version
                base.UpdateInstalledVersionIdentifier(destDirectory);
            }

            //
            // 2020 db hotfix
            //
            progressForm.SetProgress(50, null);
            // Runs only if GetOverview chose a database update; otherwise progress stops at 50.
            if (m_installDbHotfix)
            {
                // Update SQL database            
                progressForm.SetProgress(50, "Updating Database...");
                // The script is opened before the try block, so a missing file throws before any
                // batch runs.
                StreamReader sstrm = new StreamReader(hotfixDatabaseScriptPath);
                DatabaseHelper db = new DatabaseHelper();
                try
                {
                    db.ExecuteNonQueryBatch(sstrm, transaction);
                }
                finally
                {
                    // Closing in finally releases the script file even if a batch fails and the
                    // exception propagates.
                    sstrm.Close();
                }
                progressForm.SetProgress(100, null);
            }
        }

        /// <summary>
        /// Always returns true, so the copy overwrites every existing file. The callback exists
        /// only to add binding redirects for StarSuite.*.dll files directly in Web\bin.
        /// </summary>
        private bool InstallOverwriteFile(DirectoryInfo sourceDir, DirectoryInfo destDir, string fileName)
        {
            Debug.LogInfoFormat("About to overwrite {0} in {1}", fileName, destDir);
            if (sourceDir.Name.Equals("bin", StringComparison.InvariantCultureIgnoreCase) &&
                sourceDir.Parent.Name.Equals("Web", StringComparison.InvariantCultureIgnoreCase) &&
                fileName.StartsWith("StarSuite.", StringComparison.InvariantCultureIgnoreCase) &&
                fileName.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
            {
                // The new assembly is loaded from the unpacked source to read its name, culture,
                // public key token and version.
                Assembly asm = Assembly.LoadFrom(Path.Combine(sourceDir.FullName, fileName));
                ConfigureBindingRedirect(asm);
            }

            return true;
        }

        /// <summary>
        /// Reads web.config at the IIS path, creates any missing runtime, assemblyBinding,
        /// dependentAssembly, assemblyIdentity or bindingRedirect element, and writes the result
        /// back. If the file has no configuration root element, nothing is saved.
        /// </summary>
        private void ConfigureBindingRedirect(Assembly assembly)
        {
            SelectSQLAndIISStep sqlIisStep = (SelectSQLAndIISStep)Wizard.GetStep("sqlserver");
            string destDirectory = sqlIisStep.IISPath;

            // connect up web.config           
            string configPath = Path.Combine(destDirectory, "web.config");
            XmlDataDocument xmlDoc = LoadXmlDataDocumentFromFile(configPath);
            XmlElement configurationNode = (XmlElement)xmlDoc.SelectSingleNode("child::configuration");
            if (configurationNode != null)
            {
                XmlElement runtimeNode = (XmlElement)configurationNode.SelectSingleNode("child::runtime");
                if (runtimeNode == null)
                {
                    runtimeNode = xmlDoc.CreateElement("runtime");
                    configurationNode.AppendChild(runtimeNode);
                }
                
                string nsAsm = @"urn:schemas-microsoft-com:asm.v1";
                // The assembly-binding elements live in the asm.v1 namespace, so the XPath queries
                // need this prefix to match them.
                XmlNamespaceManager asmNs = new XmlNamespaceManager(configurationNode.OwnerDocument.NameTable);
                asmNs.AddNamespace("asm", nsAsm);

                XmlElement assemblyBindingNode = (XmlElement)runtimeNode.SelectSingleNode("child::asm:assemblyBinding", asmNs);
                if (assemblyBindingNode == null)
                {
                    assemblyBindingNode = xmlDoc.CreateElement("assemblyBinding", nsAsm);
                    runtimeNode.AppendChild(assemblyBindingNode);
                }

                string assemblyName = assembly.GetName().Name;
                string assemblyTokenName = String.Empty;
                string assemblyCultureName = assembly.GetName().CultureInfo.Name;
                // An empty culture name means the invariant culture, which web.config records as
                // neutral.
                if (assemblyCultureName.Length == 0)
                    assemblyCultureName = "neutral";
                StringBuilder sb = new StringBuilder();
                // Each token byte becomes two lowercase hex digits, so bytes 0x0A and 0xFF give
                // 0aff.
                foreach (Byte bt in assembly.GetName().GetPublicKeyToken())
                {
                    sb.Append(bt.ToString("x2"));
                }
                assemblyTokenName = sb.ToString();                

                // An existing entry is matched on both name and token, so a second run reuses it
                // rather than adding a duplicate.
                XmlElement dependentAssemblyNode = (XmlElement)assemblyBindingNode.SelectSingleNode(String.Format("child::asm:dependentAssembly[child::asm:assemblyIdentity[@name='{0}' and @publicKeyToken='{1}']]", 
                    assemblyName, assemblyTokenName), asmNs);
                if (dependentAssemblyNode == null)
                {
                    dependentAssemblyNode = xmlDoc.CreateElement("dependentAssembly", nsAsm);
                    assemblyBindingNode.AppendChild(dependentAssemblyNode);
                }

                XmlElement assemblyIdentityNode = (XmlElement)dependentAssemblyNode.SelectSingleNode("child::asm:assemblyIdentity", asmNs);
                if (assemblyIdentityNode == null)
                {
                    assemblyIdentityNode = xmlDoc.CreateElement("assemblyIdentity", nsAsm);
                    dependentAssemblyNode.AppendChild(assemblyIdentityNode);
                }
                // Attributes are set even on a reused identity, so culture and token always
                // reflect the assembly just loaded.
                assemblyIdentityNode.SetAttribute("name", assemblyName);
                assemblyIdentityNode.SetAttribute("publicKeyToken", assemblyTokenName);
                if (!String.IsNullOrEmpty(assemblyCultureName))
                    assemblyIdentityNode.SetAttribute("culture", assemblyCultureName);

                XmlElement bindingRedirectNode = (XmlElement)dependentAssemblyNode.SelectSingleNode("child::asm:bindingRedirect", asmNs);
                if (bindingRedirectNode == null)
                {
                    bindingRedirectNode = xmlDoc.CreateElement("bindingRedirect", nsAsm);
                    dependentAssemblyNode.AppendChild(bindingRedirectNode);
                }
                bindingRedirectNode.SetAttribute("oldVersion", "1.9.9.0-2.65535.65535.65535");
                bindingRedirectNode.SetAttribute("newVersion", assembly.GetName().Version.ToString());
                // The file is saved once per assembly, so each StarSuite dll rewrites web.config
                // in turn.
                xmlDoc.Save(configPath);
            }
        }

        private XmlDataDocument LoadXmlDataDocumentFromFile(string filename)
        {
            XmlDataDocument xmlDoc = new XmlDataDocument();
            // With resolvers cleared on both the document and the reader, no external DTDs or
            // entities are fetched while loading.
            xmlDoc.XmlResolver = null;
            FileStream fs = null;
            try
            {
                fs = System.IO.File.OpenRead(filename);
                XmlTextReader reader = new XmlTextReader(fs);
                reader.XmlResolver = null;
                xmlDoc.Load(reader);
                return xmlDoc;
            }
            finally
            {
                // fs is null only if OpenRead threw, so the stream is closed whenever it was
                // opened.
                if (fs != null)
                    fs.Close();
            }
        }

        #endregion
    }
}
