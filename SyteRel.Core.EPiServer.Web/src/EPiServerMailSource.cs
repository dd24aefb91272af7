/*
 * Turns an EPiServer page, chosen by the page ID held in a hidden field, into the text of a mail
 * body. GetMailBody resolves the ID to the page's external URL and passes it to GetHttpText.
 * GetHttpText downloads the page, decodes it, converts it to the module's encoding and normalizes
 * its line endings. MakeUrlsAbsolute then rewrites relative link, image, stylesheet, script and
 * frame URLs against that page URL, which it reads from m_url. A failure marks validatorPage
 * invalid.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EPiServer;
using EPiServer.Core;
using SyteRel.Core.Web;

namespace SyteRel.Core.EP.Web
{
    [HtmlMailSource]
    [TextMailSource]
    public class EPiServerMailSource : UserControlBase, IMailSourceControl
    {
        protected HtmlInputHidden hiddenPageUrl;
        protected CustomValidator validatorPage;

        /// <summary>
        /// Address of the fetched page, which GetAbsoluteUrl resolves against; it only has a value
        /// after GetMailBody assigns it.
        /// </summary>
        private string m_url;

        private void Page_Load(object sender, System.EventArgs e)
        {
            // Each include has a fixed key, so repeated loads register each script only once per
            // page.
            Page.ClientScript.RegisterClientScriptInclude("episerverscriptmanager", EPiServer.Configuration.Settings.Instance.UtilUrl + "javascript/episerverscriptmanager.js");
            Page.ClientScript.RegisterClientScriptInclude("episerversystem", EPiServer.Configuration.Settings.Instance.UIUrl + "javascript/system.js");
            Page.ClientScript.RegisterClientScriptInclude("episerversystemaspx", EPiServer.Configuration.Settings.Instance.UIUrl + "javascript/system.aspx");

        }

        private string GetHttpText(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
            try
            {
                string charset = resp.ContentType;
                // For a Content-Type of "text/html; charset=iso-8859-1", group 1 is "iso-8859-1";
                // without a charset the module's configured encoding is used.
                Match m = Regex.Match(charset, @";\s*charset\s*=\s*(\S+)", RegexOptions.IgnoreCase);
                if (m.Success && m.Groups.Count >= 1)
                {
                    charset = m.Groups[1].Value;
                }
                else
                {
                    charset = SyteRelModule.Settings.Encoding.WebName;
                }
                // An unknown charset name throws here; the finally block still closes the response
                // and GetMailBody catches the exception.
                Encoding enc = Encoding.GetEncoding(charset);

                Stream stream = resp.GetResponseStream();
                MemoryStream memory = new MemoryStream();

                // Starting at 1 makes the loop run at least once; it stops after Read returns 0,
                // and writing those zero bytes does nothing.
                int readbytes = 1;
                while (readbytes > 0)
                {
                    byte[] buffer = new byte[1024];
                    readbytes = stream.Read(buffer, 0, buffer.Length);
                    memory.Write(buffer, 0, readbytes);
                }
                stream.Close();

                // The whole body is buffered so it can be rewound and decoded a second time if the
                // meta tag names another charset.
                memory.Seek(0, SeekOrigin.Begin);
                string text = new StreamReader(memory, enc).ReadToEnd();

                string pattern = "<meta\\s+(?:[^>]*\\s)?http-equiv\\s*=\\s*\"content-type\"\\s+content\\s*=\\s*\".*?;\\s*charset\\s*=\\s*(.*?)\\s*\".*?>";
                m = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success)
                {
                    Encoding encMeta = Encoding.GetEncoding(m.Groups[1].Value);
                    // Only when the meta charset differs from the first guess is the text decoded
                    // again and the meta tag removed.
                    if (encMeta != null && encMeta.WebName != enc.WebName)
                    {
                        enc = encMeta;

                        memory.Seek(0, SeekOrigin.Begin);
                        text = new StreamReader(memory, enc).ReadToEnd();
                        text = Regex.Replace(text, pattern, "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    }
                }
                memory.Close();

                // Characters the module encoding cannot represent are replaced by its fallback
                // during this conversion.
                if (enc.WebName != SyteRelModule.Settings.Encoding.WebName)
                {
                    byte[] inbytes = enc.GetBytes(text);
                    byte[] outbytes = Encoding.Convert(enc, SyteRelModule.Settings.Encoding, inbytes);
                    text = SyteRelModule.Settings.Encoding.GetString(outbytes);
                }

                // The order matters: "a\r\nb\rc\n" becomes "a\nb\nc\n" after the first two steps
                // and "a\r\nb\r\nc\r\n" after the third; converting to CRLF first would double the
                // carriage returns.
                text = Regex.Replace(text, @"\r\n", "\n");
                text = Regex.Replace(text, @"\r", "\n");
                text = Regex.Replace(text, @"\n", "\r\n");

                return text;
            }
            finally
            {
                // the connection goes back to the pool also when reading fails
                resp.Close();
            }
        }

        /// <summary>
        /// Each pass rewrites only the captured url group and keeps the rest of the tag; the last
        /// pass matches both frame and iframe.
        /// </summary>
        private string MakeUrlsAbsolute(string text)
        {
            string output;
            MatchEvaluator eval = new MatchEvaluator(RegexFixUrl);

            // Links
            Regex re = new Regex(@"(?<pre><a\s*[^>]*\s+href\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
            output = re.Replace(text, eval);

            // Images
            re = new Regex(@"(?<pre><img\s*[^>]*\s+src\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
            output = re.Replace(output, eval);

            // Stylesheet etc
            re = new Regex(@"(?<pre><link\s*[^>]*\s+href\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
            output = re.Replace(output, eval);

            // Script
            re = new Regex(@"(?<pre><script\s*[^>]*\s+src\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
            output = re.Replace(output, eval);

            // Frame
            re = new Regex(@"(?<pre><(?:i)?frame\s*[^>]*\s+src\s*=\s*[""']*)(?<url>[^""' >]+)(?<post>[""']*\s*[^>]*>)", RegexOptions.IgnoreCase);
            output = re.Replace(output, eval);

            return output;
        }

        private string RegexFixUrl(Match m)
        {
            return m.Groups["pre"].Value + GetAbsoluteUrl(m.Groups["url"].Value) + m.Groups["post"].Value;
        }

        private string GetAbsoluteUrl(string url)
        {
            // Anything starting with a scheme, such as "http:" or "mailto:", is kept as is; "#top"
            // has no scheme, so it gets the base path prepended.
            if (new Regex("^\\w+:").IsMatch(url)) return url;

            // A protocol-relative URL such as "//host/a.gif" only takes the page's scheme.
            if (url.StartsWith("//")) return new Uri(m_url).Scheme + ":" + url;
            
            if (url.StartsWith("/"))
            {
                return GetServerPath(FixInputUrl(m_url)) + url;
            }
            else
            {
                return GetBasePath(FixInputUrl(m_url)) + url;
            }
        }

        private string FixInputUrl(string url)
        {
            Regex re = new Regex("^\\w+://[^/]+$", RegexOptions.IgnoreCase);
            if (re.IsMatch(url))
            {
                return url + "/";
            }
            return url;
        }

        private string GetServerPath(string url)
        {
            // Yields scheme and host without a trailing slash, or an empty string if the URL has
            // no scheme.
            Regex re = new Regex("^(\\w+://[^/]*)");
            Match m = re.Match(url);
            return m.Groups[1].Value;
        }

        private string GetBasePath(string url)
        {
            // Keeps everything before the last slash and adds one slash back.
            Regex re = new Regex("^(.*)/[^/]*$");
            Match m = re.Match(url);
            return m.Groups[1].Value + "/";
        }

        #region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent runs before base.OnInit, so Page_Load is attached before the Load
        /// event fires.
        /// </summary>
        override protected void OnInit(EventArgs e)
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
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion

        #region IMailSourceControl Members

        public string Title
        {
            get { return "EPiServer"; }
        }

        public string GetMailBody()
        {
            string content = null;
            try
            {
                // A non-numeric hidden value makes Convert.ToInt32 throw, which leads to the catch
                // block.
                PageReference page = new PageReference(Convert.ToInt32(this.hiddenPageUrl.Value));
                PageData data = EPiServer.DataFactory.Instance.GetPage(page);
                // The URL always uses http and the SERVER_NAME of the current request.
                UrlBuilder url = new UrlBuilder(UriSupport.Combine("http://" + Request.ServerVariables["SERVER_NAME"], data.StaticLinkURL));

                Global.UrlRewriteProvider.ConvertToExternal(url, data.PageLink, Encoding.UTF8);
                string targetUrl = url.ToString();

                content = this.GetHttpText(targetUrl);
                // m_url must be set before MakeUrlsAbsolute, which resolves every relative URL
                // against it.
                m_url = targetUrl;

                content = this.MakeUrlsAbsolute(content);
            }
            catch
            {
                // The method returns null if the download failed; if only the URL rewriting
                // failed, it returns the downloaded text unchanged.
                this.validatorPage.IsValid = false;
            }
            return content;
        }

        #endregion
    }
}
