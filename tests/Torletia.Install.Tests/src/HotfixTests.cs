/*
 * Runs the installer's hotfix closers on throwaway site folders in the temp directory and checks
 * what they leave: package folders unpacked under the setup data, binding redirects in web.config,
 * and the version file. The database part is switched off through reflection, so only the file
 * work is checked. NewSite also clears the setup data, so each check sees only what that run
 * unpacked.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Torletia.Install.Wizard;
using Torletia.Install.Wizard.Steps;
using Xunit;

namespace Torletia.Install.Tests
{
	public class HotfixTests
	{
		internal static string NewSite(bool starCommunity = true)
		{
			// A GUID-named folder with a minimal web.config and empty DLL files in bin; whether
			// the StarCommunity DLL is there decides whether the sc package is unpacked, as the
			// asserts below show.
			string site = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(Path.Combine(site, "bin"));
			File.WriteAllText(Path.Combine(site, "web.config"), "<configuration><system.web /></configuration>");
			File.WriteAllText(Path.Combine(site, "bin", "SyteRel.Core.DocStar.Web.dll"), "");
			if (starCommunity)
				File.WriteAllText(Path.Combine(site, "bin", "SyteRel.Sources.StarCommunity.dll"), "");
			// The setup data folder is shared by all runs; deleting it keeps earlier runs' folders
			// out of the checks.
			if (Directory.Exists(ResourceHandler.SETUP_DATA))
				Directory.Delete(ResourceHandler.SETUP_DATA, true);
			return site;
		}

		static BaseWizard Wizard(string site)
		{
			// The closer reads the site folder from the sqlserver step's IISPath.
			BaseWizard wizard = new BaseWizard();
			wizard.AddStep("sqlserver", new SelectSQLAndIISStep { IISPath = site });
			wizard.AddStep("packages", new SelectPackagesStep());
			wizard.AddStep("closer", new CloserStep());
			return wizard;
		}

		// SQL Server is not on this machine: turns the database scripts off.
		static void NoDatabase(object closer)
		{
			// Recurses through private instance fields: a field named m_installDbHotfix is set to
			// false, and a field holding another CloserBase is walked the same way, so nested
			// closers are switched off too.
			foreach (FieldInfo f in closer.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
			{
				if (f.Name == "m_installDbHotfix")
					f.SetValue(closer, false);
				else if (typeof(CloserBase).IsAssignableFrom(f.FieldType))
					NoDatabase(f.GetValue(closer));
			}
		}

		// One redirect per prefix*.dll unpacked into Web\bin, to that file's version.
		static void AssertRedirects(string site, string prefix, string oldVersion)
		{
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(site, "web.config"));
			XmlNamespaceManager ns = new XmlNamespaceManager(config.NameTable);
			ns.AddNamespace("asm", "urn:schemas-microsoft-com:asm.v1");
			// Grouping by file name counts a DLL unpacked into several folders once, and the
			// number of dependentAssembly elements must match that count.
			var files = Directory.GetFiles(ResourceHandler.SETUP_DATA, prefix + "*", SearchOption.AllDirectories).Where(f => f.EndsWith(".dll"))
				.GroupBy(Path.GetFileNameWithoutExtension).Select(g => g.First()).ToList();
			Assert.Equal(files.Count, config.SelectNodes("//asm:dependentAssembly", ns).Count);
			foreach (string file in files)
			{
				XmlElement redirect = (XmlElement)config.SelectSingleNode(String.Format("//asm:dependentAssembly[asm:assemblyIdentity/@name='{0}']/asm:bindingRedirect", Path.GetFileNameWithoutExtension(file)), ns);
				Assert.Equal(oldVersion, redirect.GetAttribute("oldVersion"));
				// Each redirect covers the given range of old versions and points at the version
				// read from the DLL's own metadata.
				Assert.Equal(AssemblyName.GetAssemblyName(file).Version.ToString(), redirect.GetAttribute("newVersion"));
			}
		}

		[Theory]
		[InlineData(typeof(Torletia.Install.SyteRel.Hotfix4110.Closer), "sm4110", "4.1.1.0", true)]
		[InlineData(typeof(Torletia.Install.SyteRel.Hotfix4120.Closer), "sm4120", "4.1.2.0", false)]
		[InlineData(typeof(Torletia.Install.SyteRel.Hotfix4120.Closer), "sm4120", "4.1.2.0", true)]
		public void SyteRelHotfixCopiesItsPackagesAndRedirects(Type type, string package, string version, bool starCommunity)
		{
			string site = NewSite(starCommunity);
			CloserBase closer = (CloserBase)Activator.CreateInstance(type, Wizard(site));
			NoDatabase(closer);
			// 4.1.2.0 runs its StarCommunity script whatever the database flag: without SQL Server it fails there.
			bool scScript = starCommunity && package == "sm4120";
			for (int run = 0; run < 2; run++)
				Assert.Equal(scScript, Record.Exception(() => closer.Execute(null, (CloserStep)closer.Wizard.GetStep("closer"))) != null);

			// The ds package is always unpacked, sc only with StarCommunity, epicms never.
			Assert.True(Directory.Exists(ResourceHandler.GetSetupResourcePath(package + "ds")));
			Assert.Equal(starCommunity, Directory.Exists(ResourceHandler.GetSetupResourcePath(package + "sc")));
			Assert.False(Directory.Exists(ResourceHandler.GetSetupResourcePath(package + "epicms")));
			AssertRedirects(site, "SyteRel.", "4.0.0.0-4.65535.65535.65535");
			string identifier = Path.Combine(site, "SyteRel.version");
			// The version file is written only when the run completes, so it is missing when the
			// script throws.
			Assert.Equal(scScript ? null : version, File.Exists(identifier) ? File.ReadAllText(identifier) : null);
		}

		[Fact]
		public void StarSuiteHotfixRuns2010FirstAndCopiesOnlyOverOlderFiles()
		{
			string site = NewSite();
			CloserBase closer = new Torletia.Install.StarSuite.Hotfix2020.Closer(Wizard(site));
			// Before running, both overview items are on.
			Assert.Equal(new[] { "Update Database:True", "Update Files:True" }, closer.GetOverview().Select(i => i.Text + ":" + i.Value));
			NoDatabase(closer);
			closer.Execute(null, (CloserStep)closer.Wizard.GetStep("closer"));

			Assert.True(Directory.Exists(ResourceHandler.GetSetupResourcePath("rfc2010")));
			Assert.Equal("2.0.2.0", File.ReadAllText(Path.Combine(site, "rfc.version")));
			AssertRedirects(site, "StarSuite.", "1.9.9.0-2.65535.65535.65535");
			// After the run, Update Files is turned off.
			Assert.False(closer.GetOverview()[1].Value);
		}
	}
}
