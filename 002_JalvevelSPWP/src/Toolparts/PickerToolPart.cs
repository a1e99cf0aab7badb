/*
 * Builds a SharePoint tool pane part where an editor chooses an RSS feed, either an external URL
 * typed in by hand or an internal one filled in from a site or list tree dialog, and saves the
 * choice on the selected web part. OnLoad registers the client picker functions.
 * CreateChildControls reads the web part's "PEE_LinkRelativeURL" flag and "PA_RssFeedUrl" value
 * through reflection to preset two radio buttons and two text boxes. RenderToolPart writes those
 * controls out once for each entry in Items, and ApplyChanges reads the posted form fields back
 * into the web part. With an empty Items list nothing is rendered and nothing is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace Jalvevel.SP.WP.Toolparts
{
    public class PickerToolPart : ToolPart, INamingContainer
    {
        #region Child Controls

        /// <summary>
        /// These controls are created in CreateChildControls and written out by RenderToolPart; the
        /// radio buttons and text boxes get fixed IDs, which the inline onclick script and the
        /// picker button call use to find them.
        /// </summary>
        private Label uiLblExtSource;
        private Label uiLblIntSource;
        private RadioButton uiRbRssInternal;
        private RadioButton uiRbRssExternal;
        private TextBox uiTxtRssInternal;
        private TextBox uiTxtRssExternal;

        #endregion

        /// <summary>
        /// Chooses which client function the "..." button calls: Site opens the picker limited to
        /// webs, and List opens the one limited to lists.
        /// </summary>
        public enum PickerType
        {
            Site,
            List
        }

        /// <summary>
        /// Describes one picker row: its section heading, the name of the web part property that
        /// receives the feed URL, and the kind of dialog to open. The values can only be set
        /// through the constructor.
        /// </summary>
        public class PickerItem
        {
            #region Public Properties

            /// <summary>
            ///  Gets/sets your display title
            /// </summary>
            public string Title { get; private set; }

            /// <summary>
            /// Gets/sets the property name of the web part
            /// </summary>
            public string PropertyName { get; private set; }

            /// <summary>
            /// Gets/sets whether it's a page picker or site picker
            /// </summary>
            public PickerType PickerType { get; private set; }
            #endregion

            /// <summary>
            /// Construtor
            /// </summary>
            /// <param name="title">The picker title</param>
            /// <param name="propertyName">The property of the web part you're exposing</param>
            /// <param name="pickerType">The type of picker (Page or Site)</param>
            #region Construtor

            public PickerItem(string title, string propertyName, PickerType pickerType)
            {
                Title = title;
                PropertyName = propertyName;
                PickerType = pickerType;
            }
            #endregion
        }

        /// <summary>
        /// Callers must fill this list before rendering or applying changes, because both
        /// RenderToolPart and ApplyChanges loop over it.
        /// </summary>
        public List<PickerItem> Items { get; set; }

        public PickerToolPart()
        {
           Items = new List<PickerItem>();
        }

        /// <summary>
        /// Emits two global JavaScript functions, cust_launchPickerSite and cust_launchPickerList.
        /// Each takes the client ID of a text box, opens LaunchPickerTreeDialog rooted at the
        /// current web, and writes the selected value into that text box.
        /// </summary>
        private void RegisterPopupScript()
        {
            #region Register Site Picker Script
            StringBuilder builder = new StringBuilder();
            builder.Append("function cust_launchPickerSite(inputID)\r\n {\r\n  if (!document.getElementById) return;");
            builder.Append("var targetTextBox = document.getElementById(");
            // "inputID" is written here as a bare name, so the generated script passes the
            // function's own parameter to getElementById and does not insert a fixed ID.
            builder.Append("inputID");
            builder.Append(@");");

            builder.Append("if (targetTextBox == null) return;");

            builder.Append(@"var serverUrl = '");
            // The current web's server-relative URL is written inside single quotes and becomes
            // the root from which the dialog opens.
            builder.Append(SPContext.Current.Web.ServerRelativeUrl);
            builder.Append("';");
            // The site callback does nothing when the dialog is cancelled (null results) or gives
            // no second entry; otherwise results[1] becomes the text box value.
            builder.Append(
                        "var callbackSite = function(results){if (results == null || results[1] == null) return;targetTextBox.value = results[1];};\r\n");
            builder.Append(
                        @"LaunchPickerTreeDialog('CbqPickerSelectSiteTitle','CbqPickerSelectSiteText','websOnly','',serverUrl, '','','','/_layouts/images/smt_icon.gif','', callbackSite);}");
            // ClientScriptManager keys the block by type and name, so a second registration under
            // "PickerSite" on the same page is ignored.
            Page.ClientScript.RegisterClientScriptBlock(typeof(PickerToolPart), "PickerSite",builder.ToString(),true);
            #endregion

            #region Register Pages Picker Script
            builder = new StringBuilder();
            builder.Append("function cust_launchPickerList(inputID) {\r\n");
            builder.Append("    if (!document.getElementById) return;");
            builder.Append("    var targetTextBox = document.getElementById(");
            builder.Append("inputID");
            builder.Append(");");
            
            builder.Append("    if (targetTextBox == null) return;");

            builder.Append("    var serverUrl = '");
            builder.Append(SPContext.Current.Web.ServerRelativeUrl);
            builder.Append("';");
            builder.Append("    var callbackList = function(results){");
            builder.Append("        if (results == null || results[1] == null || results[2] == null)");
            builder.Append("            return;");
            builder.Append("        targetTextBox.value = '/_layouts/listfeed.aspx?List=' + ");
            // This takes the part of results[0] between "SPList:" and the first '?'. For example,
            // "SPList:abc?x=1" splits on '?' to "SPList:abc", then on "SPList:" to "abc", and the
            // text box receives "/_layouts/listfeed.aspx?List=abc".
            builder.Append("        results[0].split('?')[0].split('SPList:')[1]");
            builder.Append("    };\r\n");
            builder.Append("    LaunchPickerTreeDialog('CbqPickerSelectListTitle','CbqPickerSelectListText','listsOnly','',serverUrl, '','','','/_layouts/images/smt_icon.gif','', callbackList);");
            builder.Append("}");
            Page.ClientScript.RegisterClientScriptBlock(typeof(PickerToolPart), "PickerList", builder.ToString(), true);

            #endregion

            // The include supplies LaunchPickerTreeDialog, which both generated functions call
            // when the button is clicked.
            Page.ClientScript.RegisterClientScriptInclude("PickerTreeDialog", "/_layouts/1033/PickerTreeDialog.js");
        }
       
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The scripts are registered during load, before rendering, so they are on the page
            // whenever RenderToolPart writes buttons that call them.
            RegisterPopupScript();
        }

        /// <summary>
        /// Reads a public property by name through reflection. If anything throws, including a
        /// missing property or a null target, it returns the string "##error##" instead of the
        /// property's value.
        /// </summary>
        private object GetPropertyValue(object target, string name)
        {
            try
            {
                PropertyInfo pr = target.GetType().GetProperty(name);
                return pr.GetValue(target, null);
            }
            catch
            {
                return "##error##";
            }
        }

        /// <summary>
        /// Writes a public property by name through reflection. Unlike GetPropertyValue it catches
        /// nothing, so a missing property or a value of the wrong type raises an exception to the
        /// caller.
        /// </summary>
        private void SetPropertyValue(object target, string name, object value)
        {
            PropertyInfo pr = target.GetType().GetProperty(name);
            pr.SetValue(target, value, null);
            
        }

        

        protected override void CreateChildControls()
        {
            // The tool pane's selected web part is the object whose "PEE_LinkRelativeURL" and
            // "PA_RssFeedUrl" properties preset the controls below.
            WebPart selectedWebPart = this.ParentToolPane.SelectedWebPart;


            uiLblExtSource = new Label();
            uiLblExtSource.Text = "External RSS Source:";
            uiLblExtSource.Attributes.Add("style", "margin-left:10px;");
            this.Controls.Add(uiLblExtSource);

            uiTxtRssInternal = new TextBox();
            uiTxtRssExternal = new TextBox();

            uiRbRssExternal = new RadioButton();
            uiRbRssExternal.ID = "uiRbRssExternal";
            uiRbRssExternal.Attributes.Add("name", "uiRbRssExternal");
            // Clicking the external radio button unchecks and disables the internal pair and
            // enables the external pair, through SetDisabled and SetEnabled, which RenderToolPart
            // defines.
            uiRbRssExternal.Attributes.Add("onclick", "SetDisabled('uiRbRssInternal', 'uiTxtRssInternal');SetEnabled('uiRbRssExternal', 'uiTxtRssExternal');");

            // A false flag means the stored URL is external. The external button starts checked,
            // the internal box starts disabled, and the stored URL goes into the external box.
            if ((bool)GetPropertyValue(selectedWebPart, "PEE_LinkRelativeURL") == false)
            {
                uiRbRssExternal.Checked = true;
                uiTxtRssInternal.Attributes["disabled"] = "true";
            
            }

            if ((bool)GetPropertyValue(selectedWebPart, "PEE_LinkRelativeURL") == false)
            {
                uiTxtRssExternal.Text = (string)GetPropertyValue(selectedWebPart, "PA_RssFeedUrl");
            
            }

            uiTxtRssExternal.Attributes.Add("ms-tlpnwiden", "true");
            uiTxtRssExternal.Attributes.Add("onclick", "SetDisabled('uiRbRssInternal', 'uiTxtRssInternal');SetEnabled('uiRbRssExternal', 'uiTxtRssExternal');");
            uiTxtRssExternal.Style.Add(HtmlTextWriterStyle.Width, "176px");
            uiTxtRssExternal.ID = "uiTxtRssExternal";

            uiLblIntSource = new Label();
            uiLblIntSource.Text = "Internal RSS Source:";
            uiLblIntSource.Attributes.Add("style", "margin-left:10px;");
            this.Controls.Add(uiLblIntSource);

            uiRbRssInternal = new RadioButton();
            uiRbRssInternal.ID = "uiRbRssInternal";
            uiRbRssInternal.Attributes.Add("name", "uiRbRssInternal");
            uiRbRssInternal.Attributes.Add("onclick", "SetEnabled('uiRbRssInternal', 'uiTxtRssInternal');SetDisabled('uiRbRssExternal', 'uiTxtRssExternal');");

            // A true flag is the mirror case. The internal button is checked, the external box is
            // disabled, and the stored URL goes into the internal box, so only one box is ever
            // prefilled.
            if ((bool)GetPropertyValue(selectedWebPart, "PEE_LinkRelativeURL") == true)
            {
                uiRbRssInternal.Checked = true;
                uiTxtRssExternal.Attributes["disabled"] = "true"; 
            }

            if ((bool)GetPropertyValue(selectedWebPart, "PEE_LinkRelativeURL") == true)
            {
                uiTxtRssInternal.Text = (string)GetPropertyValue(selectedWebPart, "PA_RssFeedUrl");
            }

            uiTxtRssInternal.Attributes.Add("ms-tlpnwiden", "true");
            uiTxtRssInternal.Attributes.Add("onclick", "SetEnabled('uiRbRssInternal', 'uiTxtRssInternal');SetDisabled('uiRbRssExternal', 'uiTxtRssExternal');");
            uiTxtRssInternal.Style.Add(HtmlTextWriterStyle.Width, "176px");
            uiTxtRssInternal.ID = "uiTxtRssInternal";
            
            base.CreateChildControls();
        }
        
        protected override void RenderToolPart(HtmlTextWriter output)
        {
            // SetEnabled and SetDisabled use $ selectors by ID, so a $ function must exist on the
            // page. They are written only when there is at least one item.
            if (Items.Count > 0)
            {
                output.Write("<script type='text/javascript'>");
                output.Write("function SetEnabled(rbID, txtBoxID){\r\n                                   $('#' + txtBoxID + '').attr('disabled', false);\r\n                                   $('#' + rbID + '').attr('checked', true);\r\n                                }");
                output.Write("function SetDisabled(rbID, txtBoxID){\r\n                                   $('#' + txtBoxID + '').attr('disabled', true);\r\n                                   $('#' + rbID + '').attr('checked', false);\r\n                                }");
                output.Write("</script>");
                output.Write("<table cellspacing=\"0\" border=\"0\" style=\"border-width:0px;width:100%;border-collapse:collapse;\">");

                #region Foreach Item
                // Every item renders the same four controls, with the same IDs. The external
                // section has a fixed heading, and the internal section is headed by the item's
                // Title.
                foreach (PickerItem item in Items)
                {
                    output.Write("<tr><td>");
                    output.Write("<div class=\"UserSectionHead\">");
                    output.Write("External RSS Source");
                    output.Write("</div>");
                    output.Write("<div class=\"UserControlGroup\"><nobr>");
                    uiRbRssExternal.RenderControl(output);
                    uiTxtRssExternal.RenderControl(output);
                    output.Write("</nobr></div>");
                    output.Write("</td></tr>");
                    output.Write("<tr><td>");
                    output.Write("<div class=\"UserSectionHead\">");
                    output.Write(item.Title);
                    output.Write("</div>");
                    output.Write("<div class=\"UserControlGroup\"><nobr>");
                    uiRbRssInternal.RenderControl(output);
                    uiTxtRssInternal.RenderControl(output);
                    // The button first switches to the internal option, then calls the site or
                    // list picker for 'uiTxtRssInternal'. "return false" stops the click from
                    // posting the form.
                    output.Write("<input type=\"button\" onclick=\"SetEnabled('uiRbRssInternal', 'uiTxtRssInternal');SetDisabled('uiRbRssExternal', 'uiTxtRssExternal');" + ((item.PickerType == PickerType.Site) ? "cust_launchPickerSite" : "cust_launchPickerList"));
                    output.Write("('uiTxtRssInternal'); return false;\" value=\"...\"/>");
                    output.Write("</nobr></div>");
                    output.Write("</td></tr>");
                }
                #endregion

                output.Write("</table>");
            }
        }

        public override void ApplyChanges()
        {
            // The same selected web part that CreateChildControls read from receives the values
            // written back here.
            WebPart webPart = ParentToolPane.SelectedWebPart;
            #region foreach WebPart
            if (Items.Count > 0)
            {
                foreach (PickerItem item in Items)
                {
                    // A non-empty posted value under "uiRbRssInternal" selects the internal
                    // branch. Any other case, including no value at all, falls to the external
                    // branch.
                    if (!string.IsNullOrEmpty(Page.Request.Form["uiRbRssInternal"]))
                    {
                        // The internal text goes into the item's own property, and
                        // "PEE_LinkRelativeURL" is set to true, so CreateChildControls presets the
                        // internal option next time.
                        SetPropertyValue(webPart, item.PropertyName, Page.Request.Form["uiTxtRssInternal"]);
                        SetPropertyValue(webPart, "PEE_LinkRelativeURL", true);
                    }
                    else
                    {
                        // The external text is stored and the flag is set to false. Every item
                        // reads the same two form fields, so all of them receive the same URL.
                        SetPropertyValue(webPart, item.PropertyName, Page.Request.Form["uiTxtRssExternal"]);
                        SetPropertyValue(webPart, "PEE_LinkRelativeURL", false);
                    }
                }
            }
            #endregion
            
        }
        

    }
}
