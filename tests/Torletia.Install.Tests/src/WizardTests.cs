/*
 * Drives the Windows Forms install wizard in-process: step order forward and back, Settings.xml
 * options that skip steps and add package steps, the overview list, and the failure step. Start
 * shows the wizard and points the database helper at a local server with a one-second timeout, so
 * database work fails quickly where no server answers. CloserCloseDialogs closes the message boxes
 * the wizard opens, which would otherwise wait for a click.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Torletia.Install.Wizard;
using Torletia.Install.Wizard.Data;
using Torletia.Install.Wizard.Steps;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torletia.Install.Tests
{
	public class WizardTests
	{
		/// <summary>
		/// Next to the test binaries; one test overwrites it and restores it in finally.
		/// </summary>
		static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");

		internal static InstallWizard Start()
		{
			InstallWizard wizard = new InstallWizard();
			wizard.Show();
			DatabaseHelper.ConnectionString = "Data Source=localhost;User ID=sa;Password=;Connect Timeout=1";
			return wizard;
		}

		internal static T Find<T>(Control control) where T : Control
		{
			// Looks only at direct child controls and takes the first of that type.
			return control.Controls.OfType<T>().First();
		}

		// Closes the message boxes the wizard shows.
		static Timer CloseDialogs()
		{
			Timer timer = new Timer { Interval = 100 };
			// Every 100 ms closes each open form that is not a wizard; ToArray copies the list
			// first because closing a form changes OpenForms.
			timer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is BaseWizard)).ToArray()) f.Close(); };
			timer.Start();
			return timer;
		}

		[Fact]
		public void StepsGoForwardAndBackTheSameWay()
		{
			using (InstallWizard w = Start())
			{
				Assert.IsType<SelectSQLAndIISStep>(w.CurrentStep);
				w.Next();
				Assert.IsType<SelectPackagesStep>(w.CurrentStep);
				w.Next();
				Assert.IsType<LicenseStep>(w.CurrentStep);
				// Next stays off on the licence step until its checkbox is checked.
				Assert.False(w.NextEnabled);
				Find<CheckBox>(w.CurrentStep).Checked = true;
				Assert.True(w.NextEnabled);
				w.Back();
				w.Back();
				Assert.IsType<SelectSQLAndIISStep>(w.CurrentStep);
			}
		}

		[Fact]
		public void SettingsSkipStepsAndPackageStepsChain()
		{
			string shipped = File.ReadAllText(SettingsFile);
			// The default steps and the licence step are skipped, so the wizard starts on
			// packages; Extra names a real step class and Broken a class that does not exist.
			File.WriteAllText(SettingsFile, "<SettingsData><Wizard SkipDefaultSteps='true' SkipLicenseStep='true' />"
				+ "<InstallerPackage Name='Extra'><Steps><Step Name='extra' ClassName='Torletia.Install.Wizard.Steps.FinishedStep' AssemblyName='Torletia.Install.Wizard' /></Steps></InstallerPackage>"
				+ "<InstallerPackage Name='Broken'><Steps><Step Name='broken' ClassName='No.Such.Step' AssemblyName='Torletia.Install.Wizard' /></Steps></InstallerPackage></SettingsData>");
			Timer timer = CloseDialogs();
			try
			{
				using (InstallWizard w = Start())
				{
					Assert.IsType<SelectPackagesStep>(w.CurrentStep);
					Assert.Null(w.GetStep("sqlserver"));
					CheckedListBox packages = Find<CheckedListBox>(w.CurrentStep);
					packages.SetItemChecked(0, true);
					w.Next();
					// Checking Extra chains the packages step to "extra" and then to the overview.
					Assert.Equal("extra", w.GetStep("packages").NextStep);
					Assert.IsType<FinishedStep>(w.CurrentStep);
					Assert.Equal("overview", w.CurrentStep.NextStep);
					Assert.Equal("extra", w.GetStep("overview").PreviousStep);
					w.Back();

					// The broken package's step is reported; the wizard goes on and back as before.
					packages.SetItemChecked(1, true);
					w.Next();
					Assert.IsType<FinishedStep>(w.CurrentStep);
					w.Back();
					Assert.IsType<SelectPackagesStep>(w.CurrentStep);
				}
			}
			finally
			{
				timer.Stop();
				File.WriteAllText(SettingsFile, shipped);
			}
		}

		[Fact]
		public void OverviewListsItemsAndCloserFailsWithoutDatabase()
		{
			using (InstallWizard w = Start())
			{
				((SelectSQLAndIISStep)w.CurrentStep).IISPath = HotfixTests.NewSite();
				w.Next();
				Find<CheckedListBox>(w.CurrentStep).SetItemChecked(2, true);
				w.Next();
				Find<CheckBox>(w.CurrentStep).Checked = true;
				w.Next();
				Assert.Equal(new[] { "SyteRel 4.1.2.0 Hotfix", "    Update Database: yes", "    Update Files: yes" },
					Find<ListBox>(w.CurrentStep).Items.Cast<string>());
				// With no database reachable, the closer fails and the wizard moves to the failure
				// step.
				w.Next();
				Assert.IsType<FailureStep>(w.CurrentStep);
			}
		}

		[Fact]
		public void UnhandledErrorMovesToFailureAndFinishDeletesSetupData()
		{
			Timer timer = CloseDialogs();
			try
			{
				using (InstallWizard w = Start())
				{
					w.Next();
					w.Next();
					// Made so that finishing can be seen to delete the setup data.
					Directory.CreateDirectory(Path.Combine(ResourceHandler.SETUP_DATA, "x"));
					// Raises the unhandled UI exception event as a crash in the message loop
					// would.
					Application.OnThreadException(new InvalidOperationException("test"));
					Assert.IsType<FailureStep>(w.CurrentStep);
					w.Next();
					Assert.False(Directory.Exists(ResourceHandler.SETUP_DATA));
				}
			}
			finally
			{
				timer.Stop();
			}
		}
	}
}
