/*
 * Control that shows delivery and opening statistics for the message named by the mid query value,
 * and exports opened or bounced addresses as text files. Page_Load runs on every request and
 * reloads the message before the export click handlers run, so those handlers rely on mid still
 * being in the URL. It fills two charts by passing parallel lists of legend labels and values as x
 * and y.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using StarSuite.Core.Globalization;
using StarSuite.Core.Modules;
using StarSuite.Core.Modules.Security;
using static StarSuite.Core.Settings;

using StarSuite.Security;

using ComponentArt.Charting;
using System.Drawing;

namespace SyteRel.Core.Web.Torletia.SyteRel
{
	public class MessageStatisticsControl : System.Web.UI.UserControl
	{
		protected Button buttonExportOpened;
		protected Button buttonExportBounced;
		protected ComponentArt.Charting.WebChart chartDelivery;
		protected ComponentArt.Charting.WebChart chartOpenedByDay;

		protected Message m_message;
		protected ComponentArt.Charting.WebChart WebChart1;

	    protected void Page_Load(object sender, EventArgs e)
		{
			CheckAccess();

			string messageId = Request.QueryString["mid"];

			if(messageId!=null && messageId!="")
			{
				m_message = SyteRelHandler.GetMessage(Convert.ToInt32(messageId));
			}

			if(m_message!=null)
			{
				System.Collections.ArrayList legend = new System.Collections.ArrayList();
				System.Collections.ArrayList values = new System.Collections.ArrayList();
				
				values.Add(m_message.NumOfUniqueOpened);
				legend.Add(string.Format(GlobalizationHandler.GetTranslation("syterel_chartDeliveryLegendOpened"),
					m_message.NumOfUniqueOpened));
				values.Add(m_message.NumUniqueBounced);
				legend.Add(string.Format(GlobalizationHandler.GetTranslation("syterel_chartDeliveryLegendBounced"),
					m_message.NumUniqueBounced));
				// Counts recipients who are neither opened nor bounced. For example, 100
				// recipients with 30 opened and 5 bounced gives 65, and a negative result such as
				// 100 with 70 and 40 is clamped to 0.
				int numUnknown = m_message.NumOfRecipients-(m_message.NumOfUniqueOpened+m_message.NumUniqueBounced);
				if(numUnknown<0)
				{
					numUnknown = 0;
				}
				values.Add(numUnknown);
				legend.Add(string.Format(GlobalizationHandler.GetTranslation("syterel_chartDeliveryLegendUnknown"),
					numUnknown));
				

				ChartTitle t = new ChartTitle(GlobalizationHandler.GetTranslation("syterel_chartDeliveryTitle"));
				t.Font = new Font("Tahoma",20);
				chartDelivery.Titles.Add(t);
				
				chartDelivery.DefineValue("x",legend);
				chartDelivery.DefineValue("y",values);
				

				System.Collections.ArrayList openedPerDay = SyteRelHandler.GetMessageOpenedPerDay(m_message);

				legend = new System.Collections.ArrayList();
				values = new System.Collections.ArrayList();

				// Index i is day i+1, and days without opens are left out of the chart.
				for(int i=0;i<openedPerDay.Count;i++)
				{
					if(((int)openedPerDay[i])!=0)
					{
						legend.Add(string.Format(GlobalizationHandler.GetTranslation("syterel_chartLegendDayX"),
							i+1, openedPerDay[i]));
						values.Add(openedPerDay[i]); 
					}
				}

				// With no opening data at all, a single day-1 entry is added whose legend shows 0
				// but whose value is 1. If every day has zero opens, the lists stay empty.
				if(openedPerDay.Count == 0)
				{
					legend.Add(string.Format(GlobalizationHandler.GetTranslation("syterel_chartLegendDayX"),
						1, 0));
					values.Add(1);
				}


				t = new ChartTitle(GlobalizationHandler.GetTranslation("syterel_chartOpenedPerDayTitle"));
				t.Font = new Font("Tahoma",20);
				chartOpenedByDay.Titles.Add(t);

				chartOpenedByDay.DefineValue("x", legend);
				chartOpenedByDay.DefineValue("y", values);
			}
			

			buttonExportOpened.Text = GlobalizationHandler.GetTranslation("syterel_buttonExportOpened");
			buttonExportBounced.Text = GlobalizationHandler.GetTranslation("syterel_buttonExportBounced");
		}

		/// <summary>
		/// Throws AccessDeniedException without Read rights, before the message is loaded.
		/// </summary>
		private void CheckAccess()
		{
			IUser currentUser = DefaultSecurity.CurrentUser;
			IModuleAccessRights rights = 
				currentUser.GetTotalModuleAccessRights(SyteRelModule.Instance.UniqueName);

			if(!rights.Read) 
			{
				throw new AccessDeniedException();
			}
		}

		protected override void OnInit(EventArgs e)
		{
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			InitializeComponent();
			base.OnInit(e);
		}
		private void InitializeComponent()
		{    
		}

		/// <summary>
		/// Writes one address per CRLF-terminated line, flushing at i = 0, 1000, 2000 and so on. It
		/// then ends the response so no page markup follows the file.
		/// </summary>
		protected void buttonExportOpened_Click(object sender, EventArgs e)
		{
			System.Collections.Specialized.StringCollection col = SyteRelHandler.GetMessageOpenedAddresses(m_message);

			Response.BufferOutput = true;
			Response.ContentType = "application/vnd.ms-excel";
			Response.AddHeader("Content-Disposition","attachment; filename=\"opened.txt\"");

			for(int i=0;i<col.Count;i++)
			{
				Response.Write(col[i]);
				Response.Write("\r\n");

				if(i%1000 == 0)
					Response.Flush();
			}
			
			Response.Flush();
			Response.End();
		}

		/// <summary>
		/// Same output format as the opened export, using the bounced addresses instead.
		/// </summary>
		protected void buttonExportBounced_Click(object sender, EventArgs e)
		{
			System.Collections.Specialized.StringCollection col = SyteRelHandler.GetMessageBouncedAddresses(m_message);

			Response.BufferOutput = true;
			Response.ContentType = "application/vnd.ms-excel";
			Response.AddHeader("Content-Disposition","attachment; filename=\"bounced.txt\"");

			for(int i=0;i<col.Count;i++)
			{
				Response.Write(col[i]);
				Response.Write("\r\n");

				if(i%1000 == 0)
					Response.Flush();
			}
			
			Response.Flush();
			Response.End();
		}

	}
}
