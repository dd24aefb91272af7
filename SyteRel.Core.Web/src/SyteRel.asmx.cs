/*
 * Web service that records bounced addresses against sent messages. Every method first calls
 * CheckIPAccess and does nothing when the caller's address differs from the configured broker
 * address. A message is found by integer ID or by Guid string, and then each address goes to
 * SyteRelHandler.AddBounce. Failures are logged rather than returned, so the caller never sees an
 * error.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.Services;

using StarSuite.Core;

namespace SyteRel.Core.Web
{
	[WebService(Namespace="http://torletia.se/SyteRel/")]
	public class SyteRel : System.Web.Services.WebService
	{
		public SyteRel()
		{
			InitializeComponent();
		}
		
		#region Component Designer generated code

		//Required by the Web Services Designer 
		private IContainer components = null;

		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		
		#endregion


		/// <summary>
		/// A failing address is logged and the loop moves on, so one bad entry does not stop the
		/// rest of the batch.
		/// </summary>
		[WebMethod]
		public void AddBounces(int messageId, string[] emails)
		{
			if( this.CheckIPAccess() )
			{
				Message message = SyteRelHandler.GetMessage(messageId);
				if(message!=null)
				{
					for(int i=0;i<emails.Length;i++)
					{
						try
						{
							SyteRelHandler.AddBounce(message, emails[i].ToString());
						}
						catch(Exception e)
						{
							LogHandler.WriteLogEntry(e.Message, LogEntryType.Error);
						}
					}
				}
				else
				{
					// An unknown message ID is only logged, and the caller gets no indication.
					LogHandler.WriteLogEntry("Could not add bounce. SyteRel could not find message with ID "+messageId,LogEntryType.Error);
				}
			}
		}

		[WebMethod]
		public void AddBounce(int messageId, string email)
		{
			if( this.CheckIPAccess() )
			{
				Message message = SyteRelHandler.GetMessage(messageId);
				if(message!=null)
				{
					try
					{
						SyteRelHandler.AddBounce(message, email);
					}
					catch(Exception e)
					{
						LogHandler.WriteLogEntry(e.Message, LogEntryType.Error);
					}
				}
				else
				{
					LogHandler.WriteLogEntry("Could not add bounce. SyteRel could not find message with ID "+messageId,LogEntryType.Error);
				}
			}
		}

		[WebMethod]
		public void AddBouncesByGuid(string messageId, string[] emails)
		{
			if( this.CheckIPAccess() )
			{
				// A string that is not a valid Guid makes the constructor throw. The error is
				// logged and the lookup below still runs.
				Guid messageGuid = new Guid();
				try
				{
					messageGuid = new Guid(messageId);
				}
				catch(Exception e)
				{
					LogHandler.WriteLogEntry(e.Message, LogEntryType.Error);
				}
				Message message = SyteRelHandler.GetMessageByGuid(messageGuid);
				if(message!=null)
				{
					for(int i=0;i<emails.Length;i++)
					{
						try
						{
							SyteRelHandler.AddBounce(message, emails[i].ToString());
						}
						catch(Exception e)
						{
							LogHandler.WriteLogEntry(e.Message, LogEntryType.Error);
						}
					}
				}
				else
				{
					LogHandler.WriteLogEntry("Could not add bounce. SyteRel could not find message with ID "+messageId,LogEntryType.Error);
				}
			}
		}

		[WebMethod]
		public void AddBounceByGuid(string messageId, string email)
		{
			if( this.CheckIPAccess() )
			{
				Guid messageGuid = new Guid();
				try
				{
					messageGuid = new Guid(messageId);
				}
				catch(Exception e)
				{
					LogHandler.WriteLogEntry(e.Message, LogEntryType.Error);
				}
				Message message = SyteRelHandler.GetMessageByGuid(messageGuid);
				if(message!=null)
				{
					try
					{
						SyteRelHandler.AddBounce(message, email);
					}
					catch(Exception e)
					{
						LogHandler.WriteLogEntry(e.Message, LogEntryType.Error);
					}
				}
				else
				{
					LogHandler.WriteLogEntry("Could not add bounce. SyteRel could not find message with ID "+messageId,LogEntryType.Error);
				}
			}
		}

		/// <summary>
		/// Compares the request's address with the BrokerIP setting as exact strings. Any
		/// difference, including a differently written form of the same address, logs a warning
		/// with both values and returns false.
		/// </summary>
		private bool CheckIPAccess()
		{
			string brokerIp = SyteRelModule.Settings.BrokerIP;
			string userHost = HttpContext.Current.Request.UserHostAddress.ToString();

			if( userHost != brokerIp )
			{
				string strMsg = "Broker IP setting in configuration ("+brokerIp+") and Remote IP ("+userHost+") do not match!";
				LogHandler.WriteLogEntry(strMsg, LogEntryType.Warning);
				return false;
			}
			else
			{
				return true;
			}
		}
	}
}
