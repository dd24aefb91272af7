/*
 * Runs the installer as a Windows Forms wizard whose chain of steps is built in two stages. When
 * steps load, the settings decide whether a SQL and IIS selection step comes before package
 * selection and whether the license step is skipped. When Next is pressed on package selection,
 * the steps listed for each selected package are created by reflection. They are linked by name
 * after the last shown step, and overview, closer, finished and failure steps follow them.
 * Finishing deletes the "Setup Data" folder, and unhandled exceptions are logged, reported and
 * sent to the failure step.
 */
#region using

using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using Torletia.Install.Wizard;
using Torletia.Install.Wizard.Steps;
using Torletia.Install.Wizard.Configuration;

#endregion

namespace Torletia.Install
{
	/// <summary>
	/// Torletia Install Wizard Extended...
	/// </summary>
	public class InstallWizard : Torletia.Install.Wizard.BaseWizard
	{
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Constructor.
        /// </summary>
		public InstallWizard()
		{
            log.Info("Loading...");
			InitializeComponent();

            // Both hooks lead to OnUnhandledException, which tries to move to the "failure" step;
            // that step is added only in NextClicked.
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();			
			
			//
            // wizardTop
            //
            this.wizardTop.Name = "wizardTop";
			//
            // cancel
            //
            this.cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.cancel.Name = "cancel";
			//
            // back
            //
            this.back.Name = "back";
			//
            // next
            //
            this.next.Name = "next";

            //
            // panel
            //
            this.panelStep.BackColor = System.Drawing.SystemColors.Control;
            this.panelStep.DockPadding.All = 8;
            this.panelStep.Location = new System.Drawing.Point(0, 64+2);
            this.panelStep.Name = "panelStep";
            this.panelStep.Size = new System.Drawing.Size(488, 262);
			//
			// Wizard
			//
			this.AllowClose = Torletia.Install.Wizard.AllowClose.Never;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(488, 368);
			this.FirstStepName = "packages";
            this.MaximizeBox = false;
			this.Name = "InstallWizard";
			this.Text = "Torletia Install Wizard";
            this.NextClicked += new EventHandler(InstallWizard_NextClicked);
            this.LoadSteps +=new EventHandler(InstallWizard_LoadSteps);
            this.FinishClicked += new EventHandler(InstallWizard_FinishClicked);

			this.ResumeLayout(false);
		}
		#endregion
		
		/// <summary>
		/// Application entry point.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new InstallWizard());
		}

        private void InstallWizard_LoadSteps(object sender, EventArgs e)
        {
            // Settings must be loaded before the checks below read SkipDefaultSteps and
            // SkipLicenseStep.
            Settings.LoadSettings();
            if (!Settings.SkipDefaultSteps)
            {
                AddStep("sqlserver", new SelectSQLAndIISStep());
                // With the default steps the wizard starts at "sqlserver" instead of the
                // "packages" step set in InitializeComponent.
                FirstStepName = "sqlserver";
            }
            BaseStep step = new SelectPackagesStep();
            if (Settings.SkipDefaultSteps)
            {
                // The previous-step name is set to empty because no SQL step was added in front of
                // package selection.
                step.PreviousStep = "";
            }

            AddStep("packages", step);

            step = new LicenseStep();
            // A skipped license step is still added, and NextClicked reads this flag to decide
            // where the package steps attach.
            step.SkipStep = Settings.SkipLicenseStep;
            AddStep("licensing", step);

            Focus();
        }

        private void InstallWizard_NextClicked(object sender, EventArgs e)
        {
            // Package steps are built only when leaving package selection, once the chosen
            // packages are known.
            if (CurrentStep is SelectPackagesStep)
            {
                BaseStep prevStep = null;
                string prevStepName = "licensing";
                prevStep = GetStep(prevStepName);
                if (prevStep!=null)
                {
                    // For example, with SkipLicenseStep true the chain continues from "packages",
                    // so the first package step gets "packages" as its PreviousStep instead of
                    // "licensing".
                    if (prevStep.SkipStep)
                    {
                        prevStepName = "packages";
                    }
                }
                
                prevStep = GetStep(prevStepName);
                
                try
                {
                    foreach (SettingsData.InstallerPackageRow pkg in ((SelectPackagesStep)CurrentStep).SelectedPackages)
                    {
                        // Only the first Steps row of each package is read; a package with no such
                        // row makes the index throw, which the catch below reports.
                        foreach (SettingsData.StepRow step in pkg.GetStepsRows()[0].GetStepRows())
                        {
                            Debug.LogInfoFormat("Initializing step '{0}, {1}'.", step.ClassName, step.AssemblyName);
                            // Because throwOnError is true, an unknown class name throws here.
                            // Each new step is linked in both directions: its PreviousStep is the
                            // prior name, and the prior step's NextStep is its name.
                            BaseStep s = (BaseStep)Activator.CreateInstance(System.Reflection.Assembly.Load(step.AssemblyName).GetType(step.ClassName,true));
                            s.PreviousStep = prevStepName;
                            AddStep(step.Name, s);
                            prevStep.NextStep = step.Name;
                            prevStep = s;
                            prevStepName = step.Name;
                        }
                    }
                    // If no selected package lists any steps, the last shown step goes straight to
                    // "overview".
                    prevStep.NextStep = "overview";

                    OverviewStep os = new OverviewStep();
                    os.PreviousStep = prevStepName;
                    AddStep("overview", os);
                    AddStep("closer", new CloserStep());
                    AddStep("finished", new FinishedStep());
                    AddStep("failure", new FailureStep());
                }
                catch (Exception ex)
                {
                    // An error stops the loop partway, and steps already added stay in the wizard.
                    Debug.LogError("Step creation failed.", ex);
                    MessageBox.Show(ex.Message, "Step Creation Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void InstallWizard_FinishClicked(object sender, EventArgs e)
        {
            // The relative path is resolved against the current working directory.
            if (Directory.Exists(Path.GetFullPath("Setup Data\\")))
            {
                try
                {
                    // Any error while deleting is swallowed, so finishing still completes.
                    Directory.Delete("Setup Data\\", true);
                }
                catch { }
            }
        }

        private void OnUnhandledException(Exception ex)
        {
            Debug.LogError("An unhandled exception occured in the installer.", ex);
            MessageBox.Show("An unhandled exception occured in the installer, see the log for more details.", "Unhandled Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Any exception from moving to "failure" is logged here rather than raised again from
            // the handler.
            try
            {
                MoveTo("failure");
            }
            catch (Exception exx)
            {
                Debug.LogError("Could not move to failure step.", exx);
            }

        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // An exception of another thread is shown and handled on the window's own thread.
            if (InvokeRequired)
                Invoke(new Action<Exception>(OnUnhandledException), (Exception)e.ExceptionObject);
            else
                OnUnhandledException((Exception)e.ExceptionObject);
        }

        private void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Exceptions from the UI thread already arrive on the window's thread, so no Invoke is
            // needed here.
            OnUnhandledException(e.Exception);
        }
	}
}
