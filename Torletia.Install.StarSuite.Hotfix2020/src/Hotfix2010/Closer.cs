using System;
using System.IO;
using System.Data.SqlClient;
using Torletia.Install.Wizard;
using Torletia.Install.Wizard.Controls;
using Torletia.Install.Wizard.Data;
using Torletia.Install.Wizard.Steps;

namespace Torletia.Install.StarSuite.Hotfix2010
{
    /// <summary>
    /// Install for the 2.0.0.0 - 2.0.1.0 Hotfix; the 2.0.2.0 hotfix runs it first.
    /// </summary>
    public class Closer : CloserBase
    {
        #region Constants

        internal const string STARSUITE_VERSION_KEY = "starsuite_version";
        internal const string HOTFIX_VERSION = "2.0.1.0";

        #endregion

        #region Fields

        /// <summary>
        /// True when the stored database version is below InstallVersion; it is set only by
        /// GetOverview.
        /// </summary>
        private bool m_installDbHotfix;
        private bool m_installFileHotfix;

        #endregion

        #region Properties

        public override Version InstallVersion
        {
            get { return new Version(HOTFIX_VERSION); }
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
        }

        #endregion

        #region Methods

        public override OverviewCollection GetOverview()
        {
            string version = DatabaseHelper.GetSetting(STARSUITE_VERSION_KEY);
            if (version == null || version == "")
                version = "1.0.0.0";
            m_installDbHotfix = new Version(version) < this.InstallVersion;

            SelectSQLAndIISStep sqlIisStep = (SelectSQLAndIISStep)Wizard.GetStep("sqlserver");
            Version currentFileVersion = base.GetInstalledVersionIdentifier(sqlIisStep.IISPath);
            // If no version identifier is found, the files are treated as outdated and copied.
            m_installFileHotfix = (currentFileVersion == null || currentFileVersion < this.InstallVersion);

            OverviewCollection overview = new OverviewCollection();
            overview.Add(new OverviewItem("Update Database", m_installDbHotfix));
            overview.Add(new OverviewItem("Update Files", m_installFileHotfix));
            return overview;
        }

        public override void Execute(SqlTransaction transaction, IProgressForm progressForm)
        {
            string name = BaseName + InstallVersion.ToString().Replace(".", "");
            Stream input = this.GetType().Assembly.GetManifestResourceStream(
                "Torletia.Install.StarSuite.Hotfix" + InstallVersion.ToString().Replace(".", "") + ".Resources." + name + ".zip");

            // ToString(3) shows only three parts, here "2.0.1".
            progressForm.SetProgress(0, "Unpacking StarSuite™ " + InstallVersion.ToString(3) + " Hotfix...");
            ResourceHandler.DeflateSetupResource(input, name, progressForm);

            SelectSQLAndIISStep sqlIisStep = (SelectSQLAndIISStep)Wizard.GetStep("sqlserver");
            progressForm.SetProgress(0, "Copying files...");
            string destDirectory = sqlIisStep.IISPath;
            string sourceDirectory = ResourceHandler.GetSetupResourcePath(name);

            if (m_installFileHotfix)
            {
                progressForm.SetProgress(25, null);
                ResourceHandler.CopyDirectoryContents(new DirectoryInfo(Path.Combine(sourceDirectory, "Web")), new DirectoryInfo(destDirectory),
                    new ResourceHandler.OverwriteDestinationFileDelegate(InstallOverwriteFile));
                // The identifier is written only after a successful copy, so a failed copy leaves
                // the old version recorded.
                base.UpdateInstalledVersionIdentifier(destDirectory);
            }

            progressForm.SetProgress(50, null);
            if (m_installDbHotfix)
            {
                progressForm.SetProgress(50, "Updating Database...");
                // The script only exists once DeflateSetupResource has run above. Its name spells
                // out the full four-part version, "Hotfix StarSuite 2.0.1.0.sql".
                StreamReader sstrm = new StreamReader(Path.Combine(sourceDirectory, "DB\\Hotfix StarSuite " + InstallVersion.ToString() + ".sql"));
                try
                {
                    // The batch runs inside the wizard's transaction; nothing here commits or
                    // rolls it back.
                    new DatabaseHelper().ExecuteNonQueryBatch(sstrm, transaction);
                }
                finally
                {
                    // The reader is closed even when the batch throws.
                    sstrm.Close();
                }
                progressForm.SetProgress(100, null);
            }
        }

        /// <summary>
        /// Every file is overwritten; the 2.0.2.0 hotfix that runs after this one writes the
        /// binding redirects of the StarSuite assemblies.
        /// </summary>
        private bool InstallOverwriteFile(DirectoryInfo sourceDir, DirectoryInfo destDir, string fileName)
        {
            Debug.LogInfoFormat("About to overwrite {0} in {1}", fileName, destDir);
            return true;
        }

        #endregion
    }
}
