/*
 * Presents a multi-tab form for composing a mail message and sending it either to every recipient
 * in a chosen container or, as a preview, to one address. On init, user controls found in a mail
 * source directory are added as extra tabs to the HTML and text body tab strips. On the first
 * load, the source, site, recipient and schedule lists are filled and every tab after the first is
 * disabled. The send handlers check administrate rights and page validity, then BuildMessage
 * assembles both bodies from the editor, a fetched URL or a mail source control. The result is
 * stored in m_message for SendMessage, and m_url keeps the fetched page address so relative links
 * can be rewritten against it.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ComponentArt.Web.UI;
using StarSuite.Core;
using StarSuite.Core.Globalization;
using StarSuite.Core.Modules.Security;
using StarSuite.Core.Modules;
using StarSuite.Security;
using Telerik.WebControls;



namespace SyteRel.Core.Web
{
  /// <summary>
  /// The ComposeMailControl provides the user interface for composing and
  /// sending new Messages
  /// </summary>
  public class ComposeMailControl : UserControl
  {
    #region Controls

    protected Button buttonSend;
    protected Button buttonSendPreview;
    protected DropDownList dropDownListSources;
    protected DropDownList dropDownListRecipients;
    protected DropDownList dropDownListSite;
    protected CheckBox checkBoxSchedule;
    protected PlaceHolder placeHolderCalendar;
    protected CheckBox checkBoxSpamFilterOptimize;
    protected CheckBox checkBoxRemoveScriptTags;
    protected DropDownList dropDownListScheduleHour;
    protected DropDownList dropDownListScheduleMinute;
    protected System.Web.UI.WebControls.Calendar calendarScheduleDate;
    protected CustomValidator validatorHtmlUrl;
    protected CustomValidator validatorTextUrl;
    /// <summary>
    /// When this holds a non-empty address, SendMessage sends only to that address;
    /// ButtonSend_Click clears it so a full send never goes to the preview address.
    /// </summary>
    protected HtmlInputHidden hiddenPreviewAddress;
    protected Panel panelMessageSent;
    protected Label labelSuccess;
    protected Panel panelMessageNotSent;
    protected Label labelFailure;
    protected TextBox textBoxSenderName;
    protected TextBox textBoxSenderAddress;
    protected TextBox textBoxSubject;
    protected TextBox textBoxHtmlUrl;
    protected TextBox textBoxTextUrl;
    protected TextBox textBoxTextBody;
    protected RadEditor radEditorHTML;
    /// <summary>
    /// Page_Load enables the send buttons only while the tab at index 3 of this strip is selected.
    /// </summary>
    protected ComponentArt.Web.UI.TabStrip tabStripTabs;
    protected ComponentArt.Web.UI.MultiPage multiPageTabs;
    /// <summary>
    /// Tab 0 is the editor, tab 1 is URL import, and tabs from index 2 on are mail sources added by
    /// LoadMailSources; BuildMessage switches on this index.
    /// </summary>
    protected ComponentArt.Web.UI.TabStrip tabStripHtmlBody;
    protected ComponentArt.Web.UI.MultiPage multiPageHtmlBody;
    protected ComponentArt.Web.UI.TabStrip tabStripTextBody;
    protected ComponentArt.Web.UI.MultiPage multiPageTextBody;
    
    #endregion


    #region Private Attributes

    /// <summary>
    /// Set by BuildMessage inside a click handler and read by SendMessage in the same request; it
    /// is null when building failed.
    /// </summary>
    private Message m_message;
    /// <summary>
    /// Base address of the imported HTML page; it must be set before MakeUrlsAbsolute runs, because
    /// GetAbsoluteUrl and its helpers resolve against it.
    /// </summary>
    private string m_url;
    
    #endregion


    #region Event Handling


    /// <summary>
    /// Fills lists and labels on the first request only, and on every request decides the final
    /// state of the send buttons, overriding what CheckAccess set.
    /// </summary>
    private void Page_Load(object sender, EventArgs e)
    {
      // Check access rights
      CheckAccess();
      // The lists are bound only once; on postbacks their items and selections come back from view
      // state.
      if(!IsPostBack)
      {
        dropDownListSources.DataTextField = "Name";
        dropDownListSources.DataValueField = "ID";
        dropDownListSources.DataSource = SyteRelModule.Sources;
        dropDownListSources.DataBind();

        // The global entry carries the value -1, which BindRecipientContainers passes to
        // SiteHandler.GetSite like any site ID.
        dropDownListSite.Items.Add(new System.Web.UI.WebControls.ListItem(GlobalizationHandler.GetTranslation("syterel_globalSite"), "-1"));
        Site mySite;
        foreach(StarSuite.Core.Modules.ISite site in StarSuite.Core.SiteHandler.GetSiteList())
        {
          mySite=(Site)site;
          // Only sites on which the current user has administrate rights are offered.
          if(Settings.DefaultSecurity.CurrentUser.GetTotalSiteAccessRights(mySite).Administrate)
          {
            dropDownListSite.Items.Add(new System.Web.UI.WebControls.ListItem(mySite.Name, mySite.ID.ToString()));
          }
        }

        // Must come after both the source and site lists are filled, because it reads their
        // selected values.
        BindRecipientContainers();

        FillSchedulerTime();
        radEditorHTML.Language = "en-US";

        textBoxSenderAddress.Text = SyteRelModule.Settings.DefaultFromAddress;
        textBoxSenderName.Text = SyteRelModule.Settings.DefaultFromName;

        checkBoxSpamFilterOptimize.Text = GlobalizationHandler.GetTranslation("syterel_labelSpamfilterOptmize");
        checkBoxRemoveScriptTags.Text = GlobalizationHandler.GetTranslation("syterel_labelRemoveScriptTags");
        // Script stripping is on by default.
        checkBoxRemoveScriptTags.Checked = true;
        checkBoxSchedule.Text = GlobalizationHandler.GetTranslation("syterel_labelScheduling");
        buttonSend.Text = GlobalizationHandler.GetTranslation("syterel_buttonSend");
        buttonSendPreview.Text = GlobalizationHandler.GetTranslation("syterel_buttonSendPreview");

        tabStripTabs.Tabs[0].Text = GlobalizationHandler.GetTranslation("syterel_tabSettings")+" (1/4)";
        tabStripTabs.Tabs[1].Text = GlobalizationHandler.GetTranslation("syterel_tabHtmlBody")+" (2/4)";
        tabStripTabs.Tabs[2].Text = GlobalizationHandler.GetTranslation("syterel_tabTextBody")+" (3/4)";
        tabStripTabs.Tabs[3].Text = GlobalizationHandler.GetTranslation("syterel_tabAdvancedSettings")+" (4/4)";

        // Only the settings tab starts enabled.
        tabStripTabs.Tabs[1].Enabled = false;
        tabStripTabs.Tabs[2].Enabled = false;
        tabStripTabs.Tabs[3].Enabled = false;


      }
      // Runs on every request after CheckAccess: the buttons are usable only on the fourth tab,
      // and only for module administrators.
      if(tabStripTabs.SelectedTab!=tabStripTabs.Tabs[3])
      {
        buttonSend.Enabled=false;
        buttonSendPreview.Enabled=false;
      }
      else
      {
        bool canAdministrate = HasAdministrateAccess();
        buttonSend.Enabled=canAdministrate;
        buttonSendPreview.Enabled=canAdministrate;
      }

      // Hidden on each load; the click handlers run after Load and show it again after a
      // successful send.
      panelMessageSent.Visible = false;
    }

    /// <summary>
    /// Throws AccessDeniedException when the user lacks read rights on the module; the button
    /// states it sets are replaced later in Page_Load.
    /// </summary>
    private void CheckAccess()
    {
      IUser loggedinuser=Settings.DefaultSecurity.CurrentUser;
      IModuleAccessRights accessrights=loggedinuser.GetTotalModuleAccessRights(SyteRelModule.Instance.UniqueName);
      if(accessrights.Read==false)
        throw new AccessDeniedException();
      this.buttonSend.Enabled= accessrights.Administrate;
      this.buttonSendPreview.Enabled= accessrights.Administrate;
    }

    /// <summary>
    /// Re-reads the module rights on each call; used by Page_Load and both send handlers.
    /// </summary>
    private bool HasAdministrateAccess()
    {
      IUser loggedinuser=Settings.DefaultSecurity.CurrentUser;
      IModuleAccessRights accessrights=loggedinuser.GetTotalModuleAccessRights(SyteRelModule.Instance.UniqueName);
      return accessrights.Administrate;
    }

    /// <summary>
    /// Called from OnInit on every request, so the dynamically loaded controls exist before view
    /// state and posted data are applied. Each .ascx file is loaded twice, because a single control
    /// instance can have only one parent.
    /// </summary>
    private void LoadMailSources()
    {
      // Add mail source tabs
      string sourceDirectory = "~/torletia/syterel/mailsources/";
      
      // Save predefined pages manually
      TabStripTab htmlTab1 = tabStripHtmlBody.Tabs[1];
      // The editor and URL import tabs are kept and re-added in their original order, so indexes 0
      // and 1 still match the cases in BuildMessage.
      TabStripTab htmlTab0 = tabStripHtmlBody.Tabs[0];
      TabStripTab textTab1 = tabStripTextBody.Tabs[1];
      TabStripTab textTab0 = tabStripTextBody.Tabs[0];

      // Clear tabs
      tabStripHtmlBody.Tabs.Clear();
      tabStripHtmlBody.Tabs.Add(htmlTab0);
      tabStripHtmlBody.Tabs.Add(htmlTab1);

      tabStripTextBody.Tabs.Clear();
      tabStripTextBody.Tabs.Add(textTab0);
      tabStripTextBody.Tabs.Add(textTab1);

      DirectoryInfo dir = new DirectoryInfo(Server.MapPath(sourceDirectory));

      // A file becomes a tab only if it implements IMailSourceControl and carries the matching
      // attribute, so one file may appear in both strips, in one, or in neither.
      foreach(FileInfo file in dir.GetFiles("*.ascx"))
      {
        Control htmlMailSource = LoadControl(sourceDirectory+file.Name);
        Control textMailSource = LoadControl(sourceDirectory+file.Name);

        if((htmlMailSource is IMailSourceControl) && HasAttribute(htmlMailSource, typeof(HtmlMailSourceAttribute)))
        {
          // Add a tab
          TabStripTab tab = new TabStripTab();
          tab.Text = ((IMailSourceControl)htmlMailSource).Title;
          tabStripHtmlBody.Tabs.Add(tab);
          
          // Add control to PageView
          PageView pv = new PageView();
          pv.Controls.Add(htmlMailSource);
          multiPageHtmlBody.PageViews.Add(pv);
        }
      
        if((textMailSource is IMailSourceControl) && HasAttribute(textMailSource, typeof(TextMailSourceAttribute)))
        {
          // Add a tab
          TabStripTab tab = new TabStripTab();
          tab.Text = ((IMailSourceControl)textMailSource).Title;
          tabStripTextBody.Tabs.Add(tab);
          
          // Add control to PageView
          PageView pv = new PageView();
          pv.Controls.Add(textMailSource);
          multiPageTextBody.PageViews.Add(pv);
        }
      }
    }

    /// <summary>
    /// Returns null when a URL fetch fails, after marking the matching validator invalid, or when a
    /// mail source yields null. Otherwise it returns a Message holding the subject, both bodies,
    /// the recipient container, the sender and an optional scheduled time.
    /// </summary>
    private Message BuildMessage(RecipientContainer rc)
    {

      int htmlSourceIndex = tabStripHtmlBody.SelectedTab.GetCurrentIndex();
      int textSourceIndex = tabStripTextBody.SelectedTab.GetCurrentIndex();
      string htmlBody = "";
      string textBody = "";

      switch(htmlSourceIndex)
      {
        case 1: // URL import
          try
          {
            // Any exception from the fetch is reported through the validator; the caller then
            // re-checks Page.IsValid.
            htmlBody = GetHttpText(textBoxHtmlUrl.Text);
          } 
          catch
          {
            // Set Validator to invalid
            validatorHtmlUrl.IsValid=false;
            return null;
          }

          // Save the URL, so we can turn relative URLs to absolute URLs
          m_url = textBoxHtmlUrl.Text;

          htmlBody = MakeUrlsAbsolute(htmlBody);

          break;

        case 0: // Editor
          // Turns the numeric character reference &#167; in the editor output back into the
          // section sign itself.
          htmlBody = radEditorHTML.Html.Replace("&#167;","§");
          break;

        default: // MailSource
          // The PageView is picked by the MultiPage's selected index, not by the tab index.
          htmlBody = GetMailSourceBody((PageView)multiPageHtmlBody.PageViews[multiPageHtmlBody.SelectedIndex]);
          if(htmlBody==null)
          {
            return null;
          }
          break;
      }

      // Applied to the HTML body whatever its source. The pattern on\w+ removes event attributes
      // such as onclick, and form tags are removed while their content is kept.
      if(checkBoxRemoveScriptTags.Checked)
      {
        htmlBody = SyteRelHandler.StripTag(htmlBody, "script");
        htmlBody = SyteRelHandler.StripAttribute(htmlBody, "on\\w+");
        htmlBody = SyteRelHandler.StripTag(htmlBody, "object");
        htmlBody = SyteRelHandler.StripTag(htmlBody, "embed");
        htmlBody = SyteRelHandler.StripTag(htmlBody, "applet");
        htmlBody = Regex.Replace(htmlBody, "</?form[^>]*>", "", RegexOptions.IgnoreCase|RegexOptions.Singleline);
      }

      // Same tab indexes as the HTML body, but a text body fetched from a URL gets no link
      // rewriting and no stripping.
      switch(textSourceIndex)
      {
        case 1: // URL-Import
          try
          {
            textBody = GetHttpText(textBoxTextUrl.Text);
          }
          catch
          {
            // Set Validator to invalid
            validatorTextUrl.IsValid = false;
            return null;
          }
          break;

        case 0: // Editor
          textBody = textBoxTextBody.Text;
          break;

        default: // MailSource
          textBody = GetMailSourceBody((PageView)multiPageTextBody.PageViews[multiPageTextBody.SelectedIndex]);
          if(textBody==null)
          {
            return null;
          }
          break;
      }

      Message returnValue;

      if(checkBoxSchedule.Checked)
      {
        // The calendar date is midnight of the chosen day; for example, hour "14" and minute "05"
        // give that day at 14:05.
        DateTime date = calendarScheduleDate.SelectedDate;
        DateTime scheduledTime = date.AddHours(Convert.ToDouble(dropDownListScheduleHour.SelectedValue)).AddMinutes(Convert.ToDouble(dropDownListScheduleMinute.SelectedValue));
        returnValue = new Message(textBoxSubject.Text, textBody, htmlBody, rc, textBoxSenderAddress.Text, textBoxSenderName.Text, scheduledTime);
      }
      else
      {
        returnValue = new Message(textBoxSubject.Text, textBody, htmlBody, rc, textBoxSenderAddress.Text, textBoxSenderName.Text);
      }
      return returnValue;
    }

    
    /// <summary>
    /// Exceptions from the request propagate to BuildMessage; the finally block closes the response
    /// either way.
    /// </summary>
    private string GetHttpText(string url)
    {
      HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
      HttpWebResponse httpResponse = (HttpWebResponse)webRequest.GetResponse();
      try
      {
        // Get the encoding
        string encodingName = httpResponse.ContentType;
        // For "text/html; charset=utf-8" this captures "utf-8"; without a charset, the module's
        // configured encoding is used.
        Match m = Regex.Match(encodingName, @";\s*charset\s*=\s*(\S+)",RegexOptions.IgnoreCase);
        if(m.Success && m.Groups.Count>=1)
        {
          encodingName = m.Groups[1].Value;
        }
        else
        {
          encodingName = SyteRelModule.Settings.Encoding.WebName;
        }
      
        Encoding sourceEncoding = System.Text.Encoding.GetEncoding(encodingName);

        Stream webResponse = httpResponse.GetResponseStream();
        MemoryStream memStream = new MemoryStream();

        int Length = 1;
        byte[] buffer;

        // Reads 1024-byte chunks until Read returns 0; the whole body is kept in memory so it can
        // be decoded a second time.
        while(Length>0)
        {
          buffer = new byte[1024];
          Length = webResponse.Read(buffer, 0, buffer.Length);
          memStream.Write(buffer, 0, Length);
        }

        webResponse.Close();
        memStream.Seek(0, SeekOrigin.Begin);

        string text = new StreamReader(memStream, sourceEncoding).ReadToEnd();

        // check for meta encoding tag
        string metaEncodingPattern = @"<meta\s+(?:[^>]*\s)?http-equiv\s*=\s*""content-type""\s+content\s*=\s*"".*?;\s*charset\s*=\s*(.*?)\s*"".*?>";
        Match metaMatch = Regex.Match(text, metaEncodingPattern, RegexOptions.Singleline|RegexOptions.IgnoreCase);
        if(metaMatch.Success)
        {
          Encoding newEncoding = Encoding.GetEncoding(metaMatch.Groups[1].Value);
          if(newEncoding!=null)
          {
            // The body is decoded again only when the meta charset differs from the header
            // charset; the matched meta tag is then removed from the text.
            if(newEncoding.WebName!=sourceEncoding.WebName)
            {
              // We have found a different & valid encoding!

              // change sourceEncoding
              sourceEncoding = newEncoding;

              // get text again
              memStream.Seek(0, SeekOrigin.Begin);
              text = new StreamReader(memStream, sourceEncoding).ReadToEnd();
              // remove meta encoding from text
              text = Regex.Replace(text, metaEncodingPattern, "", RegexOptions.Singleline|RegexOptions.IgnoreCase);
            }
          }
        }


        memStream.Close();

        // Convert the text from the webpage encoding to torletia default encoding if default encoding != page encoding

        if(sourceEncoding.WebName!=SyteRelModule.Settings.Encoding.WebName)
        {
          byte[] sourceBytes = sourceEncoding.GetBytes(text);
          byte[] destBytes = System.Text.Encoding.Convert(sourceEncoding, SyteRelModule.Settings.Encoding, sourceBytes);
          text = SyteRelModule.Settings.Encoding.GetString(destBytes);
        }
      
        // Convert newlines
        text = Regex.Replace(text, @"\r\n", "\n");
        text = Regex.Replace(text, @"\r", "\n");
        text = Regex.Replace(text, @"\n", "\r\n");

        return text;
      }
      finally
      {
        // the connection goes back to the pool also when reading fails
        httpResponse.Close();
      }
    }

    
    /// <summary>
    /// Item texts are zero-padded, so the current time must be formatted the same way to select
    /// them; at 9:07 the selections are "09" and "07".
    /// </summary>
    private void FillSchedulerTime()
    {
      int hour, minute;
      DateTime now = DateTime.Now;
      hour = now.Hour;
      minute = DateTime.Now.Minute;
      for(int i=0; i<=23; i++)
      {
        dropDownListScheduleHour.Items.Add(i.ToString("00"));
      }
      for(int i=0; i<=59; i++)
      {
        dropDownListScheduleMinute.Items.Add(i.ToString("00"));
      }
      dropDownListScheduleHour.SelectedValue=hour.ToString("00");
      dropDownListScheduleMinute.SelectedValue=minute.ToString("00");
    }

    /// <summary>
    /// Called on the first load and whenever the source or site selection changes; the recipient
    /// list always reflects the current pair.
    /// </summary>
    private void BindRecipientContainers()
    {
      Site site = StarSuite.Core.SiteHandler.GetSite(Convert.ToInt32(dropDownListSite.SelectedValue));
      IRecipientSource source = SyteRelModule.GetRecipientSource(new Guid(dropDownListSources.SelectedValue));
      this.dropDownListRecipients.DataTextField="Name";
      this.dropDownListRecipients.DataValueField="ID";
      this.dropDownListRecipients.DataSource=source.GetRecipientContainers(site);
      this.dropDownListRecipients.DataBind();
    }

    /// <summary>
    /// Returns the body of the first IMailSourceControl in the page view, which may be null; throws
    /// ApplicationException if the page view holds none.
    /// </summary>
    private string GetMailSourceBody(PageView pv)
    {
      foreach(Control control in pv.Controls)
      {
        if(control is IMailSourceControl)
        {
          return ((IMailSourceControl)control).GetMailBody();
        }
      }
      throw new ApplicationException("No Mail Source was found in tab");
    }

    /// <summary>
    /// Passing true also finds attributes declared on base classes, which covers the class
    /// generated from an .ascx file that derives from its code-behind class.
    /// </summary>
    private bool HasAttribute(object o, Type attribute)
    {
      return o.GetType().GetCustomAttributes(attribute, true).Length>0;
    }

    /// <summary>
    /// Expects m_message to be built already; a non-empty preview address selects the
    /// single-address overload.
    /// </summary>
    private void SendMessage()
    {
      if(hiddenPreviewAddress.Value!="")
      {
        // This Message should be sent as a preview
        SyteRelHandler.Send(m_message, hiddenPreviewAddress.Value, checkBoxSpamFilterOptimize.Checked);
      }
      else
      {
        SyteRelHandler.Send(m_message, checkBoxSpamFilterOptimize.Checked);
      }
    }
    
    private string MakeUrlsAbsolute(string text)
    {
      string returnValue;

      MatchEvaluator me = new MatchEvaluator(RegexFixUrl);

      // Fix Links
      Regex rx = new Regex("(?<pre><a\\s*[^>]*\\s+href\\s*=\\s*[\"']*)(?<url>[^\"' >]+)(?<post>[\"']*\\s*[^>]*>)", RegexOptions.IgnoreCase);
      returnValue = rx.Replace(text, me);
      
      // Fix Images
      rx = new Regex("(?<pre><img\\s*[^>]*\\s+src\\s*=\\s*[\"']*)(?<url>[^\"' >]+)(?<post>[\"']*\\s*[^>]*>)", RegexOptions.IgnoreCase);
      returnValue = rx.Replace(returnValue, me);
      
      // Fix CSS
      rx = new Regex("(?<pre><link\\s*[^>]*\\s+href\\s*=\\s*[\"']*)(?<url>[^\"' >]+)(?<post>[\"']*\\s*[^>]*>)", RegexOptions.IgnoreCase);
      returnValue = rx.Replace(returnValue, me);
      
      // Fix JavaScript
      rx = new Regex("(?<pre><script\\s*[^>]*\\s+src\\s*=\\s*[\"']*)(?<url>[^\"' >]+)(?<post>[\"']*\\s*[^>]*>)", RegexOptions.IgnoreCase);
      returnValue = rx.Replace(returnValue, me);
      
      // Fix Frames Nad IFrames
      rx = new Regex("(?<pre><(?:i)?frame\\s*[^>]*\\s+src\\s*=\\s*[\"']*)(?<url>[^\"' >]+)(?<post>[\"']*\\s*[^>]*>)", RegexOptions.IgnoreCase);
      returnValue = rx.Replace(returnValue, me);
      
      return returnValue;
    }

    /// <summary>
    /// Rebuilds the matched tag, replacing only the url group.
    /// </summary>
    private string RegexFixUrl(Match m)
    {
      return m.Groups["pre"].Value + GetAbsoluteUrl(m.Groups["url"].Value) + m.Groups["post"].Value;
    }
    
    private string GetAbsoluteUrl(string url)
    {
      // Check if URL is already absolute
      Regex rx = new Regex("^\\w+:");
      
      if(rx.IsMatch(url))
      {
        return url;
      }

      if(url.StartsWith("//"))
      {
        // Protocol-relative URL: only the page's scheme is missing
        return new Uri(m_url).Scheme + ":" + url;
      }

      if(url.StartsWith("/"))
      {
        // Absolute Path without server
        return GetServerPath(FixInputUrl(m_url)) + url;
      }

      return GetBasePath(FixInputUrl(m_url)) + url;
    }

    private string FixInputUrl(string url)
    {
      Regex rx = new Regex(@"^\w+://[^/]+$", RegexOptions.IgnoreCase);
      if(rx.IsMatch(url))
      {
        return url+"/";
      }
      return url;
    }

    private string GetServerPath(string url)
    {
      Regex rx = new Regex(@"^(\w+://[^/]*)");
      Match m = rx.Match(url);
      return m.Groups[1].Value;
    }

    private string GetBasePath(string url)
    {
      Regex rx = new Regex(@"^(.*)/[^/]*$");
      Match m = rx.Match(url);
      return m.Groups[1].Value+"/";
    }

    #endregion


    #region Event Handling


    /// <summary>
    /// LoadMailSources runs here on every request, so the mail source tabs exist before postback
    /// data is processed.
    /// </summary>
    protected override void OnInit(EventArgs e)
    {
      //
      // CODEGEN: This call is required by the ASP.NET Web Form Designer.
      //
      InitializeComponent();
      LoadMailSources();
      base.OnInit(e);
    }
		
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {    
      this.Load += new System.EventHandler(this.Page_Load);
      this.checkBoxSchedule.CheckedChanged+=new EventHandler(CheckBoxSchedule_CheckedChanged);
      this.buttonSend.Click+=new EventHandler(ButtonSend_Click);
      this.buttonSendPreview.Click+=new EventHandler(ButtonSendPreview_Click);
      this.dropDownListSources.SelectedIndexChanged+=new EventHandler(DropDownListSources_SelectedIndexChanged);
      this.dropDownListSite.SelectedIndexChanged+=new EventHandler(DropDownListSite_SelectedIndexChanged);
    }


    /// <summary>
    /// Defaults the date to today when scheduling is switched on, and shows the calendar only while
    /// the box is checked.
    /// </summary>
    private void CheckBoxSchedule_CheckedChanged(object sender, EventArgs e)
    {
      if(checkBoxSchedule.Checked)
      {
        calendarScheduleDate.SelectedDate = DateTime.Today;
      }

      placeHolderCalendar.Visible = checkBoxSchedule.Checked;
    }

    /// <summary>
    /// Clears the preview address so the message goes to the whole container. BuildMessage can mark
    /// the URL validators invalid, which is why validity is checked a second time after it.
    /// </summary>
    private void ButtonSend_Click(object sender, EventArgs e)
    {
      if(!HasAdministrateAccess())
        throw new AccessDeniedException();
	
	  hiddenPreviewAddress.Value="";	// Reset preview address

      // Validate email addresses etc.
      if(!this.Page.IsValid)
      {
        panelMessageNotSent.Visible = true;
        labelFailure.Text = GlobalizationHandler.GetTranslation("syterel_labelFailure");
        return;
      }
      else
      {
        panelMessageNotSent.Visible = false;
      }

      IRecipientSource rs = SyteRelModule.GetRecipientSource(new Guid(dropDownListSources.SelectedValue));
      // Both lookups parse the dropdown values as GUIDs.
      RecipientContainer rc = rs.GetRecipientContainer(new Guid(dropDownListRecipients.SelectedValue));
      
      m_message = BuildMessage(rc);
      // Validate again to be sure...
      if(!this.Page.IsValid)
      {
        return;
      }
      if(m_message != null)
      {
        SendMessage();
        panelMessageSent.Visible = true;
        // The success text is formatted with the container's recipient count.
        labelSuccess.Text = string.Format(GlobalizationHandler.GetTranslation("syterel_labelSendSuccess"), rc.NumOfRecipients);
      }
    }

    /// <summary>
    /// Keeps the preview address posted from the page; nothing is sent when it is empty.
    /// </summary>
    private void ButtonSendPreview_Click(object sender, EventArgs e)
    {
      if(!HasAdministrateAccess())
        throw new AccessDeniedException();

      if(!this.Page.IsValid)
      {
        panelMessageNotSent.Visible = true;
        labelFailure.Text = GlobalizationHandler.GetTranslation("syterel_labelFailure");
        return;
      }
      else
      {
        panelMessageNotSent.Visible = false;
      }

      IRecipientSource rs = SyteRelModule.GetRecipientSource(new Guid(dropDownListSources.SelectedValue));
      RecipientContainer rc = rs.GetRecipientContainer(new Guid(dropDownListRecipients.SelectedValue));
      
      m_message = BuildMessage(rc);
      // Validate again to be sure...
      if(!this.Page.IsValid)
      {
        return;
      }
      
      // With an empty preview address, the handler ends without sending or showing any message.
      if(m_message != null && hiddenPreviewAddress.Value!="")
      {
        SendMessage();
        panelMessageSent.Visible = true;
        labelSuccess.Text = string.Format(GlobalizationHandler.GetTranslation("syterel_labelSendPreviewSuccess"), hiddenPreviewAddress.Value);
      }
    }

    private void DropDownListSources_SelectedIndexChanged(object sender, EventArgs e)
    {
      BindRecipientContainers();
    }

    private void DropDownListSite_SelectedIndexChanged(object sender, EventArgs e)
    {
      BindRecipientContainers();
    }
    #endregion
  }
}
