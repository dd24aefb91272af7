/*
 * Supplies a mail body by fetching a page from this same server over HTTP and returning its text
 * with links made absolute. GetMailBody builds the URL from the server name and a hidden field,
 * and refuses any URL whose authority differs. It then calls GetHttpText, stores the URL in m_url
 * and calls MakeUrlsAbsolute, which depends on m_url being set first. GetHttpText takes a charset
 * from the Content-Type header or the configured encoding, and re-reads the bytes if an HTML meta
 * tag names a different charset. It then converts the text to the configured encoding and
 * normalizes line breaks to CRLF. Any failure marks the validator invalid.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using EPiServer.WebControls;
using EPiServer.Core;

using SyteRel.Core.Web;

namespace SyteRel.Core.EP461.Web
{
	/// <summary>
	/// EPiServerMailSource の概要の説明をします。
	/// </summary>
	[TextMailSource, HtmlMailSource]
	public class EPiServerMailSource : EPiServer.UserControlBase, IMailSourceControl
	{
		#region Controls

        /// <summary>
        /// Holds the site-relative path of the page to fetch; GetMailBody appends it directly after
        /// the server name.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden hiddenPageUrl;
        /// <summary>
        /// Set invalid by GetMailBody whenever fetching or rewriting the page throws.
        /// </summary>
        protected System.Web.UI.WebControls.CustomValidator validatorPage;
        protected System.Web.UI.WebControls.TextBox textBoxPageName;

		#endregion

		private void Page_Load(object sender, System.EventArgs e)
		{
		}
        /// <summary>
        /// URL of the fetched page, set in GetMailBody before MakeUrlsAbsolute runs; GetAbsoluteUrl
        /// resolves every relative reference against it.
        /// </summary>
        string m_url;

        string GetHttpText(string url)
        {
            //テキストの取得
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            HttpWebResponse httpResponse = (HttpWebResponse)webRequest.GetResponse();
            try
            {
                // ContentType holds the whole header value: from "text/html; charset=utf-8" the
                // regex captures "utf-8", and without a charset parameter the configured encoding
                // is used.
                string charSet = httpResponse.ContentType;
                //HTTPのContent-TypeからcharSetを取得
                Match match = Regex.Match(charSet, @";\s*charset\s*=\s*(\S+)", RegexOptions.IgnoreCase);
                if (match.Success && match.Groups.Count >= 1)
                    charSet = match.Groups[1].Value;
                else
                    charSet = SyteRel.Core.SyteRelModule.Settings.Encoding.WebName;
                // Encoding.GetEncoding throws for an unknown charset name; GetMailBody's catch
                // turns that into a validation error, and the finally block still closes the
                // response.
                Encoding encoding = Encoding.GetEncoding(charSet);
                Stream st = httpResponse.GetResponseStream();
                MemoryStream ms = new MemoryStream();
                // len starts at 1 only so the loop is entered; Read returns 0 at end of stream,
                // which ends copying after a zero-length Write.
                int len = 1;
                while (len > 0)
                {
                    byte[] buf = new byte[1024];
                    len = st.Read(buf, 0, buf.Length);
                    ms.Write(buf, 0, len);
                }
                st.Close();
                // The body is buffered in memory so it can be decoded a second time if a meta tag
                // names another charset.
                ms.Seek(0, SeekOrigin.Begin);

                string text = new StreamReader(ms, encoding).ReadToEnd();
                // Matches a meta http-equiv content-type tag and captures its charset, e.g.
                // "utf-8" from content="text/html; charset=utf-8".
                string regexString =
                    "<meta\\s+(?:[^>]*\\s)?http-equiv\\s*=\\s*\"content-type\"\\s+"
                    + "content\\s*=\\s*\".*?;\\s*charset\\s*=\\s*(.*?)\\s*\".*?>";
                //HTML内のMETAからcharSetを取得
                match = Regex.Match(text, regexString, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (match.Success)
                {
                    Encoding metaEncoding = Encoding.GetEncoding(match.Groups[1].Value);
                    // When the meta charset differs by WebName from the header one, the meta
                    // charset wins: the buffer is decoded again and the meta tag is removed from
                    // the text.
                    if (metaEncoding != null && metaEncoding.WebName != encoding.WebName)
                    {
                        // improper encoding
                        encoding = metaEncoding;
                        ms.Seek(0, SeekOrigin.Begin);
                        text = new StreamReader(ms, encoding).ReadToEnd();
                        text = Regex.Replace(text, regexString, "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    }
                }
                ms.Close();

                // The text is round-tripped through the configured encoding only when the page's
                // encoding differs from it.
                if (encoding.WebName != SyteRel.Core.SyteRelModule.Settings.Encoding.WebName)
                {
                    byte[] bytes = encoding.GetBytes(text);
                    byte[] outBytes = Encoding.Convert(encoding, SyteRel.Core.SyteRelModule.Settings.Encoding, bytes);
                    text = SyteRel.Core.SyteRelModule.Settings.Encoding.GetString(outBytes);
                }

                //テキストを調節する
                text = Regex.Replace(text, "\\r\\n", "\n");
                // Turning CRLF and lone CR into LF first makes the last step give exactly one CRLF
                // per break, e.g. "a\r\nb\rc" becomes "a\r\nb\r\nc".
                text = Regex.Replace(text, "\\r", "\n");
                text = Regex.Replace(text, "\\n", "\r\n");

                return text;
            }
            finally
            {
                // the connection goes back to the pool also when reading fails
                httpResponse.Close();
            }
        }

        string MakeUrlsAbsolute(string text)
        {
            string result;
            MatchEvaluator matchEvaluator = new MatchEvaluator(RegexFixUrl);

            // Each pattern captures the tag text before the URL, the URL up to a quote, space or
            // '>', and the rest of the tag; only the url group is rewritten.
            Regex regexA = new Regex(@"(?<pre><a\s*[^>]*\s+href\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
            result = regexA.Replace(text, matchEvaluator);

            Regex regexImg = new Regex(@"(?<pre><img\s*[^>]*\s+src\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
            result = regexImg.Replace(result, matchEvaluator);

            Regex regexLink = new Regex(@"(?<pre><link\s*[^>]*\s+href\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
            result = regexLink.Replace(result, matchEvaluator);

            Regex regexScript = new Regex(@"(?<pre><script\s*[^>]*\s+src\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
            result = regexScript.Replace(result, matchEvaluator);

            // (?:i)? lets one pattern cover both frame and iframe tags.
            Regex regexFrame = new Regex(@"(?<pre><(?:i)?frame\s*[^>]*\s+src\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
            result = regexFrame.Replace(result, matchEvaluator);

            return result;
        }

        string RegexFixUrl(Match m)
        {
            return m.Groups["pre"].Value + GetAbsoluteUrl(m.Groups["url"].Value) + m.Groups["post"].Value;
        }

        string GetAbsoluteUrl(string url)
        {
            //if it is already an absolute URL, return it as it is.
            Regex regex = new Regex(@"^\w+:");
            // Any leading scheme, such as http:, mailto: or javascript:, counts as absolute and
            // leaves the URL unchanged.
            if (regex.IsMatch(url))
                return url;

            //a protocol-relative URL like '//host/bar.html' only takes the page's scheme
            if (url.StartsWith("//"))
                return new Uri(m_url).Scheme + ":" + url;

            //if it is a server-data like '/foo/bar.html', return from the server URL
            if (url.StartsWith("/"))
            {
                return GetServerPath(FixInputUrl(m_url)) + url;
            }

            //otherwise, return from the base path
            return GetBasePath(FixInputUrl(m_url)) + url;
        }

        string FixInputUrl(string url)
        {
            //ex. https://www.foo.co.jp -> https://www.foo.co.jp/
            Regex regex = new Regex(@"^\w+://[^/]+$", RegexOptions.IgnoreCase);
            if (regex.IsMatch(url))
                return url + "/";
            return url;
        }

        string GetServerPath(string url)
        {
            //ex. https://www.foo.co.jp/a/b/c -> https://www.foo.co.jp
            Regex regex = new Regex(@"^(\w+://[^/]*)");
            Match m = regex.Match(url);
            // A URL without a scheme fails the match, and an empty string is returned.
            return m.Groups[1].Value;
        }

        string GetBasePath(string url)
        {
            //ex. https://www.foo.co.jp/a/b/c.html -> https://www.foo.co.jp/a/b/
            Regex regex = new Regex(@"^(.*)/[^/]*$");
            Match m = regex.Match(url);
            // Everything up to the last slash is kept, so a URL ending in '/' is its own base
            // path.
            return m.Groups[1].Value + "/";
        }

		#region Web フォーム デザイナで生成されたコード 
		protected override void OnInit(System.EventArgs e)
		{
			//
			// CODEGEN : この呼び出しは、ASP.NET Web フォーム デザイナで必要です。
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }
		#endregion

        #region IMailSourceControl members

        public string Title
        {
            // Fixed name of this mail source.
            get { return "EPiServer"; }
        }

        public string GetMailBody()
        {
            string text = null;

            try
            {
                string serverName = Request.ServerVariables["SERVER_NAME"];
                // The scheme is always http, whatever scheme the current request used.
                string url = "http://" + serverName + this.hiddenPageUrl.Value;
                Uri pageUri = new Uri(url);
                // The hidden field is appended after the server name, so a value that moves the
                // host or port elsewhere is refused here.
                if (!string.Equals(pageUri.Authority, serverName, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The page URL does not refer to this server.");
                text = GetHttpText(url);
                // Assigned only after a successful fetch, so MakeUrlsAbsolute resolves links
                // against the page just read.
                m_url = url;
                text = MakeUrlsAbsolute(text);
            }
            catch
            {
                // Any exception, including the authority check, lands here; text stays null unless
                // the fetch succeeded and only MakeUrlsAbsolute failed.
                validatorPage.IsValid = false;
            }
            
            return text;
        }

        #endregion
    }
}
