using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using StarSuite.Core.Modules;
using SyteRel.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyteRel.Web.Tests
{
	/// <summary>
	/// Talks to the site that stubs/start-site.sh runs on http://localhost/, posting forms as a
	/// browser does, and makes test data behind the licence check.
	/// </summary>
	internal static class Web
	{
		public const string Unchecked = "\0"; // a change to this leaves the field out
		public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
		private static readonly HttpClient m_client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://localhost/") };
		private static IRecipientSource m_standard;

		private static string FindRoot(string dir)
		{
			return File.Exists(Path.Combine(dir, "SyteRel.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
		}

		public static string Control(string name)
		{
			return "Admin.aspx?control=~/Torletia/SyteRel/" + name + ".ascx";
		}

		public static HttpResponseMessage Get(string url)
		{
			return m_client.GetAsync(url).Result;
		}

		public static string Html(HttpResponseMessage response)
		{
			string html = response.Content.ReadAsStringAsync().Result;
			Assert.True(response.StatusCode == HttpStatusCode.OK, html);
			return html;
		}

		public static string Html(string url)
		{
			return Html(Get(url));
		}

		/// <summary>
		/// Posts the page's form back to its address, changed by "name=value" pairs, a name standing
		/// for the field or postback target whose name ends with "$" + name.
		/// </summary>
		public static HttpResponseMessage Post(string url, string html, params string[] changes)
		{
			string body = String.Join("&", Form(html, changes).Select(f => WebUtility.UrlEncode(f.Key) + "=" + WebUtility.UrlEncode(f.Value)));
			return m_client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
		}

		public static HttpResponseMessage PostFile(string url, string html, string fileField, string content, params string[] changes)
		{
			MultipartFormDataContent form = new MultipartFormDataContent();
			foreach (KeyValuePair<string, string> field in Form(html, changes))
				form.Add(new StringContent(field.Value), "\"" + field.Key + "\"");
			form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "\"" + Name(html, fileField) + "\"", "\"recipients.txt\"");
			return m_client.PostAsync(url, form).Result;
		}

		private static Dictionary<string, string> Form(string html, string[] changes)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			foreach (Match input in Regex.Matches(html, "<input [^>]*>"))
			{
				string type = Attr(input.Value, "type"), name = Attr(input.Value, "name");
				if (name != null && type != "submit" && type != "file" && (type != "checkbox" || input.Value.Contains("checked")))
					fields[name] = WebUtility.HtmlDecode(Attr(input.Value, "value") ?? (type == "checkbox" ? "on" : ""));
			}
			foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]*)\".*?</select>", RegexOptions.Singleline))
			{
				Match selected = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
				fields[select.Groups[1].Value] = (selected.Success ? selected : Regex.Match(select.Value, "<option value=\"([^\"]*)\"")).Groups[1].Value;
			}
			foreach (Match area in Regex.Matches(html, "<textarea name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
				fields[area.Groups[1].Value] = WebUtility.HtmlDecode(area.Groups[2].Value);
			foreach (string change in changes)
			{
				string name = Name(html, change.Substring(0, change.IndexOf('='))), value = change.Substring(change.IndexOf('=') + 1);
				fields.Remove(name);
				if (value != Unchecked)
					fields[name] = name == "__EVENTTARGET" ? Name(html, value) : value;
			}
			return fields;
		}

		public static string Name(string html, string suffix)
		{
			if (suffix.StartsWith("__") || html.Contains("name=\"" + suffix + "\""))
				return suffix;
			Match m = Regex.Match(html, "(?:name=\"|__doPostBack\\(')([^\"']*\\$" + Regex.Escape(suffix) + ")[\"']");
			Assert.True(m.Success, "no field " + suffix);
			return m.Groups[1].Value;
		}

		/// <summary>
		/// The name of the first such button after the text (a button in a list's row).
		/// </summary>
		public static string RowButton(string html, string text, string button)
		{
			return Name(html.Substring(html.IndexOf(text)), button);
		}

		private static string Attr(string tag, string name)
		{
			Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
			return m.Success ? m.Groups[1].Value : null;
		}

		/// <summary>
		/// Posts a form to the site from another local address than this machine's usual one.
		/// </summary>
		public static string PostFrom(string address, string path, string body)
		{
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				socket.Bind(new IPEndPoint(IPAddress.Parse(address), 0));
				socket.Connect("localhost", 80);
				socket.Send(Encoding.ASCII.GetBytes("POST /" + path + " HTTP/1.0\r\nHost: localhost\r\nContent-Type: application/x-www-form-urlencoded\r\n"
					+ "Content-Length: " + body.Length + "\r\n\r\n" + body));
				return new StreamReader(new NetworkStream(socket)).ReadToEnd();
			}
		}

		/// <summary>
		/// Runs the action and returns what it added to the site's log.
		/// </summary>
		public static string Logged(Action action)
		{
			string log = Path.Combine(Root, "site", "StarSuite.log");
			long length = File.Exists(log) ? new FileInfo(log).Length : 0;
			action();
			Thread.Sleep(300);
			using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				stream.Seek(length, SeekOrigin.Begin);
				return new StreamReader(stream).ReadToEnd();
			}
		}

		/// <summary>
		/// Sets the current user's rights in the site's web.config and waits until the restarted
		/// site shows the manage recipients page as those rights give it.
		/// </summary>
		public static void SetRights(string rights)
		{
			string config = Path.Combine(Root, "site", "web.config");
			File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "(key=\"StarSuiteRights\" value=\")[^\"]*", "${1}" + rights));
			for (int i = 0; i < 120; i++, Thread.Sleep(500))
			{
				try
				{
					HttpResponseMessage page = Get(Control("ManageRecipientsControl"));
					if (rights == "" ? page.StatusCode == HttpStatusCode.Forbidden : page.StatusCode == HttpStatusCode.OK
						&& page.Content.ReadAsStringAsync().Result.Contains("panelImport\" class=\"aspNetDisabled") == (rights == "Read"))
						return;
				}
				catch (AggregateException)
				{
					// the site is restarting
				}
			}
			Assert.Fail("the site did not take the rights " + rights);
		}

		public static string[] Mails()
		{
			return Directory.GetFiles(Path.Combine(Root, "run", "mail"), "*.eml");
		}

		public static string Unique(string prefix)
		{
			return prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
		}

		public static IRecipientSource Standard
		{
			get
			{
				if (m_standard == null)
					new SyteRelModule().OnApplicationStart(new ModuleContext());
				return m_standard = SyteRelModule.GetRecipientSource("Standard");
			}
		}

		/// <summary>
		/// A Standard list of recipients given as "email;value;...", with attributes a1, a2...
		/// </summary>
		public static RecipientContainer List(string name, ISite site, params string[] recipients)
		{
			Queue<string> queue = new Queue<string>(recipients);
			return Standard.ImportRecipients(name, delegate
			{
				if (queue.Count == 0)
					return null;
				string[] parts = queue.Dequeue().Split(';');
				AttributeCollection attributes = new AttributeCollection();
				for (int i = 1; i < parts.Length; i++)
					attributes.Add(new SyteRel.Core.Attribute("a" + i, parts[i]));
				return new Recipient(parts[0], false, attributes);
			}, site);
		}

		/// <summary>
		/// Sends a message to the list through the site's broker stand-in and returns it as
		/// archived.
		/// </summary>
		public static Message Sent(string subject, RecipientContainer list, string html = "<p>Hello</p>")
		{
			SyteRelHandler.Send(new Message(subject, "Hello", html, list, "news@localhost", "News"), false);
			return SyteRelHandler.SearchMessages(null, null, null, subject, DateTime.MinValue, DateTime.MinValue).Cast<Message>().Single();
		}
	}
}
