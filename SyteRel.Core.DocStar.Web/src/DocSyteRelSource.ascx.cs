/*
 * When asked for a mail body, fetches a page from this server over HTTP and returns it as text.
 * GetMailBody builds the URL from the hidden field and checks that it points at this server.
 * GetHttpText then decodes the page into the module's configured encoding and sets line endings to
 * CRLF. The URL is stored in m_url before MakeUrlsAbsolute runs, because GetAbsoluteUrl resolves
 * every relative link against it. Any failure marks the validator invalid, and the method returns
 * null.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace SyteRel.Core.EP.Web
{
	[SyteRel.Core.Web.HtmlMailSource]
	[SyteRel.Core.Web.TextMailSource]
    public class DocSyteRelSource : System.Web.UI.UserControl, SyteRel.Core.Web.IMailSourceControl
	{
		protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenDocumentUrl;
		protected System.Web.UI.WebControls.CustomValidator validatorDocument;

		/// <summary>
		/// The document URL that relative links resolve against; GetAbsoluteUrl reads it, so it
		/// must be set before MakeUrlsAbsolute is called.
		/// </summary>
		private string m_url;

	
		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		private string GetHttpText(string url)
		{
			HttpWebRequest  req  = (HttpWebRequest)WebRequest.Create(url);
			HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
			try
			{
				string  charSetName = resp.ContentType;
				// For example, a Content-Type of "text/html; charset=utf-8" yields utf-8; without
				// a charset parameter the module encoding is used.
				Match match = Regex.Match(charSetName, @";\s*charset=(\S+)", RegexOptions.IgnoreCase);
				if (match.Success && match.Groups.Count >= 1)
					charSetName = match.Groups[1].Value;
				else
					charSetName = SyteRelModule.Settings.Encoding.WebName;

				Encoding charSet = Encoding.GetEncoding(charSetName);
				StreamReader reader = new StreamReader(resp.GetResponseStream(), charSet);
				string txt = reader.ReadToEnd();
				reader.Close();

				// Re-encoding happens only when the page's charset differs from the module
				// encoding, so the returned string holds only characters that the module encoding
				// can represent.
				if (charSet.WebName != SyteRelModule.Settings.Encoding.WebName)
				{
					byte[] bytes = charSet.GetBytes(txt);
					byte[] newBytes = Encoding.Convert(charSet, SyteRelModule.Settings.Encoding, bytes);
					txt = SyteRelModule.Settings.Encoding.GetString(newBytes);
				}

				// The order matters: CRLF becomes LF first so it is not doubled, then any lone CR
				// becomes LF, then every LF becomes CRLF; "a\r\nb\rc" ends as "a\r\nb\r\nc".
				txt = Regex.Replace(txt, "\\r\\n", "\n");
				txt = Regex.Replace(txt, "\\r", "\n");
				txt = Regex.Replace(txt, "\\n", "\r\n");

				return txt;
			}
			finally
			{
				// the connection goes back to the pool also when reading fails
				resp.Close();
			}
		}

		private string MakeUrlsAbsolute(string text)
		{
			string result;

			MatchEvaluator fixUrl = new MatchEvaluator(RegexFixUrl); 

			Regex r;
			// The url group stops at a quote, space or '>', and the pre and post groups are copied
			// back unchanged, so only the URL text is rewritten.
			r = new Regex(@"(?<pre><a\s*[^>]*\s+href\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
			result = r.Replace(text, fixUrl);

			r = new Regex(@"(?<pre><img\s*[^>]*\s+src\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
			result = r.Replace(result, fixUrl);

			r = new Regex(@"(?<pre><link\s*[^>]*\s+href\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
			result = r.Replace(result, fixUrl);

			r = new Regex(@"(?<pre><script\s*[^>]*\s+src\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
			result = r.Replace(result, fixUrl);

			// The optional "i" lets this one pattern cover both frame and iframe tags.
			r = new Regex(@"(?<pre><(?:i)?frame\s*[^>]*\s+src\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
			result = r.Replace(result, fixUrl);

			return result;
		}

		private string RegexFixUrl(Match m)
		{
			return m.Groups["pre"].Value + GetAbsoluteUrl(m.Groups["url"].Value) + m.Groups["post"].Value;
		}

		private string GetAbsoluteUrl(string url)
		{
			// Anything starting with a scheme, such as "http:" or "mailto:", is returned
			// unchanged.
			Regex absUrlRegex = new Regex(@"^\w+:");
			if (absUrlRegex.IsMatch(url))
				return url;

			// a protocol-relative URL such as //host/a.gif only takes the page's scheme
			if (url.StartsWith("//"))
				return new Uri(m_url).Scheme + ":" + url;

			if (url.StartsWith("/"))
				return GetServerPath(FixInputUrl(m_url)) + url;
			else
				return GetBasePath(FixInputUrl(m_url)) + url;
		}

		// http://host/blah -> http://host/blah/
		private string FixInputUrl(string url)
		{
			Regex r = new Regex(@"^\w+://[^/]+$", RegexOptions.IgnoreCase);
			if (r.IsMatch(url))
				return url + "/";
			
			return url;
		}

		// http://host/blah/blah/file.htm -> http://host
		private string GetServerPath(string url)
		{
			Regex r = new Regex(@"^(\w+://[^/]*)");
			Match m = r.Match(url);
			return m.Groups[1].Value;
		}

		// http://host/blah/blah/file.htm -> http://host/blah/blah/
		private string GetBasePath(string url)
		{
			Regex r = new Regex(@"^(.*)/[^/]*$");
			Match m = r.Match(url);
			return m.Groups[1].Value + "/";
		}

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	
		public string Title
		{
			get { return "DocStar"; }
		}

		public string GetMailBody()
		{
			string body = null;

			try
			{
				// The scheme is always http, and the hidden value is appended directly after the
				// server name.
				string serverUrl = "http://" + Request.ServerVariables["SERVER_NAME"];
				string url = serverUrl + hiddenDocumentUrl.Value;

				Uri serverUri = new Uri(serverUrl + "/");
				Uri documentUri = new Uri(url);
				// The hidden value could change the host. For example, "@other/x" parses with the
				// server name as user info and "other" as the host, so the URI is rejected.
				if (documentUri.Scheme != serverUri.Scheme ||
					!string.Equals(documentUri.Authority, serverUri.Authority, StringComparison.OrdinalIgnoreCase) ||
					documentUri.UserInfo.Length != 0)
					throw new ArgumentException("The document must be located on this server.");

				body = GetHttpText(url);
				m_url = url;
				body = MakeUrlsAbsolute(body);
			}
			catch
			{
				// Every exception, including the host check above, is reported only through the
				// validator.
				validatorDocument.IsValid = false;
			}

			return body;
		}
	}
}
