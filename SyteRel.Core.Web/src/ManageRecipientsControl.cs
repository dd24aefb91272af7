/*
 * Admin control for listing, downloading, importing and removing recipient containers of a chosen
 * recipient source and site. Every request first checks module rights. The source and site
 * drop-downs then drive BindContainers, which refills the repeater and shows the import panel only
 * for sources that support import. Import and remove copy their inputs into instance fields and
 * hand them to a background thread, so the page answers before that work is done. Download streams
 * a container's recipients straight into the response and ends it.
 */
using System;
using System.Threading;
using System.Web;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using StarSuite.Core;
using StarSuite.Core.Globalization;
using StarSuite.Core.Modules;
using StarSuite.Core.Modules.Security;
using static StarSuite.Core.Settings;

using StarSuite.Security;

namespace SyteRel.Core.Web
{
	public class ManageRecipientsControl : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.RequiredFieldValidator Requiredfieldvalidator1;

		/// <summary>
		/// Inputs for RemoveRecipients, set by ButtonRemove_Command just before its thread starts.
		/// </summary>
		private System.Guid m_recipientContainerRemoveId;
		private IRecipientSource m_recipientSourceRemove;

		// The import thread runs on after the request, so it takes the file's content and the
		// choices made on the page when the import starts.
		private string m_importName;
		private System.IO.Stream m_importStream;
		private IRecipientSource m_importSource;
		private Site m_importSite;

		protected System.Web.UI.WebControls.Panel panelRecipients;
		protected System.Web.UI.WebControls.DropDownList dropDownListSource;
		protected System.Web.UI.WebControls.RequiredFieldValidator validatorSource;
		protected System.Web.UI.WebControls.DropDownList dropDownListSite;
		protected System.Web.UI.WebControls.RequiredFieldValidator validatorSite;
		protected System.Web.UI.WebControls.Repeater repeaterRecipientContainers;
		protected System.Web.UI.WebControls.Panel panelImport;
		protected System.Web.UI.WebControls.PlaceHolder placeHolderImportFinished;
		protected System.Web.UI.WebControls.PlaceHolder placeHolderImportStart;
		protected System.Web.UI.WebControls.TextBox textBoxImportName;
		protected System.Web.UI.WebControls.RequiredFieldValidator validatorName;
		protected System.Web.UI.HtmlControls.HtmlInputFile fileImport;
		protected System.Web.UI.WebControls.RequiredFieldValidator validatorFile;
		protected System.Web.UI.WebControls.Button buttonImportRecipients;

		protected void Page_Load(object sender, EventArgs e)
		{
			// Runs on every request, postbacks included, so a user without Read rights never
			// reaches the event handlers below.
			CheckAccess();

			if(!IsPostBack)
			{
				dropDownListSource.DataTextField = "Name";
				dropDownListSource.DataValueField = "ID";
				dropDownListSource.DataSource = SyteRelModule.Sources;
				dropDownListSource.DataBind();

				// The first site entry carries the value -1 for the global scope. Only sites where
				// the current user has Administrate rights follow it.
				dropDownListSite.Items.Add(new ListItem(GlobalizationHandler.GetTranslation("syterel_globalSite"),"-1"));
				foreach(Site site in SiteHandler.GetSiteList())
				{
					if(DefaultSecurity.CurrentUser.GetTotalSiteAccessRights(site).Administrate)
					{
						dropDownListSite.Items.Add(new ListItem(site.Name, site.ID.ToString()));
					}
				}
				
				// Bound after both lists are filled, because BindContainers reads their selected
				// values.
				BindContainers();

				buttonImportRecipients.Text = GlobalizationHandler.GetTranslation("syterel_buttonImportRecipients");
			}
		}

		private void CheckAccess()
		{
			IUser currentUser = DefaultSecurity.CurrentUser;
			IModuleAccessRights rights = currentUser.GetTotalModuleAccessRights(SyteRelModule.Instance.UniqueName);

			if(!rights.Read) 
			{
				throw new AccessDeniedException();
			}

			// Readers may browse and download, but only Administrate rights enable importing.
			panelImport.Enabled = rights.Administrate;
		}

		protected string FormatDateTime(DateTime dt)
		{
			// An unset date becomes a non-breaking space so the table cell still renders.
			if(dt==DateTime.MinValue)
				return "&nbsp;";

			return dt.ToShortDateString()+" "+dt.ToShortTimeString();
		}

		/// <summary>
		/// Reloads the repeater from the selected source and site. When the source Guid matches no
		/// source, the repeater is bound to null and the import panel keeps its previous
		/// visibility.
		/// </summary>
		private void BindContainers()
		{
			IRecipientSource source = SyteRelModule.GetRecipientSource(new Guid(dropDownListSource.SelectedValue));
			if(source!=null)
			{
				if(source.SupportsImport)
				{
					panelImport.Visible = true;
				}
				else
				{
					panelImport.Visible = false;

				}
			}
			Site site = SiteHandler.GetSite(Convert.ToInt32(dropDownListSite.SelectedValue));

			repeaterRecipientContainers.DataSource = (source!=null) ? source.GetRecipientContainers(site) : null;
			repeaterRecipientContainers.DataBind();
		}

		protected override void OnInit(EventArgs e)
		{
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.repeaterRecipientContainers.ItemDataBound += new System.Web.UI.WebControls.RepeaterItemEventHandler(this.RepeaterRecipientContainers_ItemDataBound);

		}

		protected void ButtonImportRecipients_Click(object sender, EventArgs e)
		{
			if(!Page.IsValid)
			{
				return;
			}

			HttpPostedFile file = fileImport.PostedFile;

			// An empty or missing upload does nothing, and no thread is started.
			if(file.ContentLength>0)
			{
				m_importName = textBoxImportName.Text;
				// The whole upload is read into memory here, while the request's stream is still
				// open.
				m_importStream = new System.IO.MemoryStream(new System.IO.BinaryReader(file.InputStream).ReadBytes(file.ContentLength));
				m_importSource = SyteRelModule.GetRecipientSource(new Guid(dropDownListSource.SelectedValue));
				m_importSite = SiteHandler.GetSite(Convert.ToInt32(dropDownListSite.SelectedValue));

				// Nothing waits for this background thread, so the page reports back before the
				// import completes.
				Thread t = new Thread(new ThreadStart(ImportRecipients));
				t.IsBackground = true;
				t.Start();

				placeHolderImportFinished.Visible = true;
				// The rebound list may not yet include the new container, since the import thread
				// can still be running.
				BindContainers();
			}
		}

		private void ImportRecipients()
		{
			SyteRelHandler.ImportRecipients(m_importName, m_importStream, m_importSource, m_importSite);
		}

		protected void DropDownListSource_SelectedIndexChanged(object sender, EventArgs e)
		{
			BindContainers();
		}

		protected void DropDownListSite_SelectedIndexChanged(object sender, EventArgs e)
		{
			BindContainers();
		}

		protected void ButtonDownload_Command(object sender, CommandEventArgs e)
		{
			// CommandArgument must parse as a Guid, or the constructor throws.
			Guid recipientContainerId = new Guid((string)e.CommandArgument);
			IRecipientSource source = SyteRelModule.GetRecipientSource(new Guid(dropDownListSource.SelectedValue));

			Response.BufferOutput = true;
			Response.ContentType = "application/vnd.ms-excel";

			RecipientContainer container = source.GetRecipientContainer(recipientContainerId);
			RecipientCollection recipients = container.GetRecipients();

			Response.AddHeader("Content-Disposition","attachment; filename=\""+container.Name+".txt\"");

			// Writes one line per recipient: the email, then each attribute value after a tab. The
			// response is flushed at i = 0, 1000, 2000 and so on, so large containers go out in
			// chunks.
			for(int i=0;i<recipients.Count;i++)
			{
				Recipient r = recipients[i];

				Response.Write(r.Email);
				foreach(Attribute a in r.Attributes)
				{
					Response.Write("\t"+a.Value);
				}
				Response.Write(Environment.NewLine);

				if(i%1000 == 0)
					Response.Flush();
			}
			
			Response.Flush();
			// End stops the page, so no page markup is appended to the downloaded file.
			Response.End();
		}

		protected void ButtonRemove_Command(object sender, CommandEventArgs e)
		{
			// Same pattern as import: the inputs go into fields and a background thread uses them.
			// The list is rebound at once and may still show the container.
			m_recipientContainerRemoveId = new Guid((string)e.CommandArgument);
			m_recipientSourceRemove = SyteRelModule.GetRecipientSource(new Guid(dropDownListSource.SelectedValue));

			Thread t = new Thread(new ThreadStart(RemoveRecipients));
			t.IsBackground = true;
			t.Start();
			
			
			BindContainers();
		}

		private void RemoveRecipients()
		{
			// An exception left on this thread would end the worker process.
			try
			{
				m_recipientSourceRemove.RemoveRecipientContainer(m_recipientContainerRemoveId);
			}
			catch(Exception exc)
			{
				LogHandler.WriteLogEntry(exc.Message, LogEntryType.Error);
			}
		}

		private void RepeaterRecipientContainers_ItemDataBound(object sender, RepeaterItemEventArgs e)
		{
			// Rights are looked up for each bound item, and only Administrate enables that row's
			// remove button.
			IUser currentUser = DefaultSecurity.CurrentUser;
			IModuleAccessRights rights = currentUser.GetTotalModuleAccessRights(SyteRelModule.Instance.UniqueName);
		
			Button removeButton = (e.Item.FindControl("buttonRemove") as Button);
			removeButton.Enabled = rights.Administrate;
		}
	}
}
