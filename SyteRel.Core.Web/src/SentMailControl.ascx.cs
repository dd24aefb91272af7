/*
 * Lets a user filter sent mail messages by site, recipient source, recipient container, subject
 * and a sent-date range, and lists the matches in a repeater with a per-row archive command. On
 * the first request Page_Load fills the date, site and source lists and binds the container list.
 * After that, every request, filter change and search click reruns SearchSentMail, which reads the
 * current selections straight from the controls. Container choices depend on the selected source
 * and site, so a change to either rebinds the containers before searching. The day lists are built
 * only when a month or year changes, using that month's length.
 */
namespace SyteRel.Core.Web 
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	using StarSuite.Core;
	using StarSuite.Core.Modules;
	using StarSuite.Core.Modules.Security;
	using StarSuite.Core.Globalization;
	using StarSuite.Security;

	using Telerik.WebControls;
	
	/// <summary>
	///	Summary description for SentMailControl.
	/// </summary>
	public class SentMailControl : System.Web.UI.UserControl 
	{
		protected System.Web.UI.WebControls.Button buttonRemove;
		protected System.Web.UI.WebControls.DropDownList dropDownListSite;
		protected System.Web.UI.WebControls.RequiredFieldValidator validatorSite;
		protected System.Web.UI.WebControls.DropDownList dropDownListRecipientSource;
		protected System.Web.UI.WebControls.RequiredFieldValidator validatorRecipientSource;
		protected System.Web.UI.WebControls.DropDownList dropDownListRecipientContainer;
		protected System.Web.UI.WebControls.RequiredFieldValidator validatorRecipientContainer;
		protected System.Web.UI.WebControls.TextBox textBoxSubject;
		protected System.Web.UI.WebControls.DropDownList dropDownListSentYearStart;
		protected System.Web.UI.WebControls.DropDownList dropDownListSentMonthStart;
		protected System.Web.UI.WebControls.DropDownList dropDownListSentDayStart;
		protected System.Web.UI.WebControls.DropDownList dropDownListSentYearEnd;
		protected System.Web.UI.WebControls.DropDownList dropDownListSentMonthEnd;
		protected System.Web.UI.WebControls.DropDownList dropDownListSentDayEnd;
		protected System.Web.UI.WebControls.Button buttonSearch;
		protected System.Web.UI.WebControls.Repeater repeaterSentMails;

		#region Page_Load

		/// <summary>
		/// Access is checked before anything else, so a user without read rights gets an exception
		/// and sees no data. The lists are filled only on the first request, because refilling them
		/// on a postback would add their items again. The search runs on every request. On
		/// postbacks, the change and click handlers run after Page_Load and search again with the
		/// new selections.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Make sure the current user has read rights to SyteRel
			CheckAccess();

			if (!IsPostBack)
			{
				FillDropDowns();

				buttonSearch.Text = GlobalizationHandler.GetTranslation("syterel_buttonSearch"); 

				// The global entry carries -1, which SearchSentMail and BindContainers pass to
				// SiteHandler.GetSite like any other site ID.
				dropDownListSite.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_globalSite"), "-1"));
				foreach (ISite site in SiteHandler.GetSiteList())
				{
					StarSuite.Core.Site scsite = (Site)site;
					// Besides the global entry, only sites the current user may administrate are
					// offered.
					if (Settings.DefaultSecurity.CurrentUser.GetTotalSiteAccessRights(site).Administrate) 
					{
						dropDownListSite.Items.Add(new ListItem(scsite.Name,scsite.ID.ToString()));
					}
				}

				// Fill in the recipient sources
				dropDownListRecipientSource.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_dropDownAny"), "-1"));
				foreach (IRecipientSource recipientSource in SyteRelModule.Sources)
				{
					dropDownListRecipientSource.Items.Add(new ListItem(recipientSource.Name, recipientSource.ID.ToString()));
				}

				// On the first request the source list still has its -1 "any" entry selected, so
				// this leaves only the "any" container.
				BindContainers();
			}

			SearchSentMail();
		}
		#endregion

		#region CheckAccess()

		/// <summary>
		/// Throws AccessDeniedException unless the current user's combined rights on the SyteRel
		/// module include read. Callers rely on the throw to stop the request.
		/// </summary>
		private void CheckAccess() 
		{
			StarSuite.Core.Modules.Security.IUser user = Settings.DefaultSecurity.CurrentUser;
			IModuleAccessRights accessRights = user.GetTotalModuleAccessRights(SyteRelModule.Instance.UniqueName); 

			if (!accessRights.Read)
				throw new AccessDeniedException();
		}

		#endregion

		#region Other misc and event handlers

		/// <summary>
		/// Renders a date and time in the current culture's short formats. DateTime.MinValue, the
		/// value used for "no date", becomes a non-breaking space so the cell still renders.
		/// </summary>
		protected string FormatDateTime(DateTime dt)
		{
			if (dt == DateTime.MinValue) 
				return "&nbsp;";
			else
				return dt.ToShortDateString() + " " + dt.ToShortTimeString();
		}
		#endregion
		
		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			dropDownListSite.SelectedIndexChanged += new System.EventHandler(this.DropDownListSite_SelectedIndexChanged);
			dropDownListRecipientSource.SelectedIndexChanged += new System.EventHandler(this.DropDownListRecipientSource_SelectedIndexChanged);
			dropDownListRecipientContainer.SelectedIndexChanged += new System.EventHandler(this.DropDownListRecipientContainer_SelectedIndexChanged);
			buttonSearch.Click += new EventHandler(buttonSearch_Click);
			dropDownListSentMonthEnd.SelectedIndexChanged +=new EventHandler(dropDownListSentMonthEnd_SelectedIndexChanged);
			dropDownListSentMonthStart.SelectedIndexChanged +=new EventHandler(dropDownListSentMonthStart_SelectedIndexChanged);
			dropDownListSentYearEnd.SelectedIndexChanged +=new EventHandler(dropDownListSentMonthEnd_SelectedIndexChanged);
			dropDownListSentYearStart.SelectedIndexChanged +=new EventHandler(dropDownListSentMonthStart_SelectedIndexChanged);
		}

		#region Web events

		/// <summary>
		/// Containers are loaded per site, so a site change rebinds them before searching.
		/// </summary>
		private void DropDownListSite_SelectedIndexChanged(object sender, EventArgs e)
		{
			BindContainers();
			SearchSentMail();
		}

		#endregion

		#endregion

		#region Binds and searches

		/// <summary>
		/// Rebuilds the container list from scratch, with the "any" entry (-1) first. Containers
		/// are loaded only when a specific source is chosen, for that source and the selected site.
		/// Because the list is cleared, the container filter falls back to "any" after each rebind.
		/// </summary>
		private void BindContainers()
		{
			this.dropDownListRecipientContainer.Items.Clear();
			this.dropDownListRecipientContainer.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_dropDownAny"), "-1"));

			if (this.dropDownListRecipientSource.SelectedValue != "-1")
			{
				IRecipientSource recipientSource = SyteRelModule.GetRecipientSource(new Guid(this.dropDownListRecipientSource.SelectedValue));
				StarSuite.Core.Site curSite = SiteHandler.GetSite(Convert.ToInt32(this.dropDownListSite.SelectedValue));
				foreach (RecipientContainer container in recipientSource.GetRecipientContainers(curSite)) 
				{
					this.dropDownListRecipientContainer.Items.Add(new ListItem(container.Name, container.ID.ToString()));
				}
			}
		}

		private void DropDownListRecipientSource_SelectedIndexChanged(object sender, EventArgs e)
		{
			BindContainers();
			SearchSentMail();
		}

		private void DropDownListRecipientContainer_SelectedIndexChanged(object sender, EventArgs e)
		{
			SearchSentMail();
		}

		/// <summary>
		/// Builds every filter from the controls' current values. A -1 in the source or container
		/// list means no filter and passes null, and a container is looked up only when a source is
		/// set. A date stays DateTime.MinValue unless its year, month and day are all chosen. For
		/// example, 2005, 03 and 07 join to "2005-03-07", which parses as 7 March 2005.
		/// </summary>
		private void SearchSentMail()
		{
			StarSuite.Core.Site curSite = SiteHandler.GetSite(Convert.ToInt32(this.dropDownListSite.SelectedValue));

			IRecipientSource recipientSource = null;
			if (this.dropDownListRecipientSource.SelectedValue != "-1")
			{
				recipientSource = SyteRelModule.GetRecipientSource(new Guid(this.dropDownListRecipientSource.SelectedValue));
			}

			RecipientContainer container = null;
			if ((recipientSource != null) && (this.dropDownListRecipientContainer.SelectedValue != "-1"))
			{
				container = recipientSource.GetRecipientContainer(new Guid(this.dropDownListRecipientContainer.SelectedValue));
			}

			string subject = this.textBoxSubject.Text;

			DateTime startSentDate = DateTime.MinValue;
			DateTime endSentDate = DateTime.MinValue;
			if (this.dropDownListSentYearStart.SelectedValue != "" && this.dropDownListSentMonthStart.SelectedValue != "" && this.dropDownListSentDayStart.SelectedValue != "") 
			{
                startSentDate = System.DateTime.Parse(this.dropDownListSentYearStart.SelectedValue + "-" + this.dropDownListSentMonthStart.SelectedValue + "-" + this.dropDownListSentDayStart.SelectedValue);
			}
			if (this.dropDownListSentYearEnd.SelectedValue != "" && this.dropDownListSentMonthEnd.SelectedValue != "" && this.dropDownListSentDayEnd.SelectedValue != "") 
			{
				endSentDate = System.DateTime.Parse(this.dropDownListSentYearEnd.SelectedValue + "-" + this.dropDownListSentMonthEnd.SelectedValue + "-" + this.dropDownListSentDayEnd.SelectedValue);
			}

			// The repeater is rebound on each call, so its rows follow the filters as they stand
			// at that moment.
			this.repeaterSentMails.DataSource = SyteRelHandler.SearchMessages(curSite, recipientSource, container, subject, startSentDate, endSentDate);
			this.repeaterSentMails.DataBind();
		}

		private void buttonSearch_Click(object sender, EventArgs e)
		{
			SearchSentMail();
		}
		#endregion

		/// <summary>
		/// The command argument is the message ID as a string. The message is archived, then the
		/// list is searched again so the change shows at once.
		/// </summary>
		protected void ButtonRemove_Command(object sender, CommandEventArgs e) 
		{
			// Archive the corresponding message

			int messageID = int.Parse((string)e.CommandArgument);

			SyteRelHandler.ArchiveMessage(SyteRelHandler.GetMessage(messageID));

			SearchSentMail();
		}

		#region FillDropDowns

		/// <summary>
		/// Each year, month and day list starts with a translated placeholder whose value is empty,
		/// which SearchSentMail treats as "no date". Years run from 2000 to the current year and
		/// months from 01 to 12. The day lists hold only the placeholder until FillDateDays runs.
		/// </summary>
		private void FillDropDowns()
		{
			dropDownListSentYearStart.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_dropDownSentYear"), ""));
			dropDownListSentMonthStart.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_dropDownSentMonth"), ""));
			dropDownListSentDayStart.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_dropDownSentDay"), ""));

			dropDownListSentYearEnd.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_dropDownSentYear"), ""));
			dropDownListSentMonthEnd.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_dropDownSentMonth"), ""));
			dropDownListSentDayEnd.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_dropDownSentDay"), ""));

			int iend = DateTime.Today.Year;
			for (int i = 2000; i <= iend; i++)
			{
				dropDownListSentYearStart.Items.Add(i.ToString());
				dropDownListSentYearEnd.Items.Add(i.ToString());
			}

			for (int i = 1; i <= 12; i++)
			{
				dropDownListSentMonthStart.Items.Add(i.ToString("00"));
				dropDownListSentMonthEnd.Items.Add(i.ToString("00"));
			}
		}

		/// <summary>
		/// Rebuilds the start or end day list, chosen by the key "sentStart" or "sentEnd". It adds
		/// the placeholder and then two-digit days up to that month's length, so year 2004, month 2
		/// gives 01 to 29. Any other key does nothing.
		/// </summary>
		private void FillDateDays(string dropDownShortName, int year, int month)
		{
			switch (dropDownShortName)
			{
				case "sentStart":
					dropDownListSentDayStart.Items.Clear();
					dropDownListSentDayStart.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_dropDownSentDay"), ""));
					for (int i = 1; i <= DateTime.DaysInMonth(year, month); i++)
					{
						dropDownListSentDayStart.Items.Add(i.ToString("00"));
					}
					break;
				case "sentEnd":
					dropDownListSentDayEnd.Items.Clear();
					dropDownListSentDayEnd.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_dropDownSentDay"), ""));
					for (int i = 1; i <= DateTime.DaysInMonth(year, month); i++)
					{
						dropDownListSentDayEnd.Items.Add(i.ToString("00"));
					}
					break;
			}
		}

		/// <summary>
		/// Wired to both the start month and start year lists, so changing either rebuilds the
		/// start days and resets the chosen day to the placeholder. With no year chosen, days are
		/// counted for 1900, so February gets 28. With no month chosen, the day list is disabled
		/// instead.
		/// </summary>
		private void dropDownListSentMonthStart_SelectedIndexChanged(object sender, EventArgs e)
		{
			int year = dropDownListSentYearStart.SelectedValue != "" ? Convert.ToInt32(dropDownListSentYearStart.SelectedValue) : 1900;
			dropDownListSentDayStart.Enabled = true;

			if (dropDownListSentMonthStart.SelectedValue != "")
			{
				FillDateDays("sentStart", year, Convert.ToInt32(dropDownListSentMonthStart.SelectedValue));
			}
			else 
			{
				dropDownListSentDayStart.Enabled = false;
			}
		}

		/// <summary>
		/// Works like the start handler, but with no year chosen it counts days for the current
		/// year.
		/// </summary>
		private void dropDownListSentMonthEnd_SelectedIndexChanged(object sender, EventArgs e)
		{
			int year = dropDownListSentYearEnd.SelectedValue != "" ? Convert.ToInt32(dropDownListSentYearEnd.SelectedValue) : DateTime.Now.Year;
			dropDownListSentDayEnd.Enabled = true;

			if (dropDownListSentMonthEnd.SelectedValue != "")
			{
				FillDateDays("sentEnd", year, Convert.ToInt32(dropDownListSentMonthEnd.SelectedValue));
			}
			else 
			{
				dropDownListSentDayEnd.Enabled = false;
			}
		}
		#endregion
	}
}
