// Stand-in of the EasyMail SMTP component: the members SyteRel calls, handing on to
// System.Net.Mail. A server is named "host" or "host:port".
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

namespace Quiksoft.EasyMail.SMTP
{
	public static class License
	{
		public static string Key { get; set; }
	}

	public enum BodyPartFormat
	{
		Plain
	}

	public enum BodyPartEncoding
	{
		None,
		Base64
	}

	public class Address
	{
		public string Email { get; set; }
	}

	public class BodyPart
	{
		public string Body;
		public BodyPartFormat Format;
		public BodyPartEncoding Encoding;
	}

	public class BodyParts : ArrayList
	{
		public int Add(string body, BodyPartFormat format, BodyPartEncoding encoding)
		{
			return Add(new BodyPart { Body = body, Format = format, Encoding = encoding });
		}
	}

	public class EmailMessage
	{
		public NameValueCollection CustomHeaders { get; } = new NameValueCollection();
		public Encoding CharsetEncoding { get; set; }
		public StringCollection Recipients { get; } = new StringCollection();
		public Address From { get; } = new Address();
		public string Subject { get; set; }
		public BodyParts BodyParts { get; } = new BodyParts();
	}

	public class SMTPServer
	{
		public SMTPServer(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
	}

	public class SMTP
	{
		public ArrayList SMTPServers { get; } = new ArrayList();

		/// <summary>
		/// Sends the message through the first server.
		/// </summary>
		public void Send(EmailMessage message)
		{
			string[] server = ((SMTPServer)SMTPServers[0]).Name.Split(':');
			using (MailMessage mail = new MailMessage())
			using (SmtpClient client = new SmtpClient(server[0], server.Length > 1 ? int.Parse(server[1]) : 25))
			{
				mail.From = new MailAddress(message.From.Email);
				foreach (string recipient in message.Recipients)
					mail.To.Add(recipient);
				mail.Subject = message.Subject;
				mail.Headers.Add(message.CustomHeaders);
				BodyPart part = (BodyPart)message.BodyParts[0];
				// The one body part goes as the mail's only view, in the transfer encoding asked for.
				AlternateView view = AlternateView.CreateAlternateViewFromString(part.Body, message.CharsetEncoding, MediaTypeNames.Text.Plain);
				view.TransferEncoding = part.Encoding == BodyPartEncoding.Base64 ? TransferEncoding.Base64 : TransferEncoding.SevenBit;
				mail.AlternateViews.Add(view);
				client.Send(mail);
			}
		}
	}
}
