/*
 * Gives the tool pane a text box where an editor enters custom XSL for the selected web part, and
 * a collapsible area for raw XML. CreateChildControls builds the XSL box, prefilled from the web
 * part's "Xsl" property, and a raw XML panel that starts hidden. RenderToolPart reloads the box
 * from that property, writes a script that shows or hides the panel, and renders both panels.
 * ApplyChanges copies the box text back into "Xsl". All web part property access goes through
 * reflection helpers that look up a property by name.
 */
using System;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace Jalvevel.SP.WP.Toolparts
{
    public class XslToolPart : ToolPart
    {
        #region Private Members

        private Panel uiPnlTools;
        private Label uiLblXsl;
        private TextBox uiTxtXsl;
        /// <summary>
        /// This literal is created with the field and sits between the opening and closing textarea
        /// literals, so whatever its Text holds becomes the textarea's content. It starts as
        /// "Loading...".
        /// </summary>
        protected internal Literal uiLitRawXml = new Literal();
        private Literal uiLitNewLine;
        private Literal uiLitAreaRawXmlOpen, uiLitAreaRawXmlClose;

        protected Panel uiDivRawXml;
        protected Label uiLblRawXml;
        #endregion

        public XslToolPart()
        {
            Title = "Custom Xsl";
            #region Master Components
            
            // The Init handler wired here has an empty body, so subscribing has no effect.
            this.Init += new System.EventHandler(this.XslToolPart_Init);
            #endregion
        }
        public override void ApplyChanges()
        {
            WebPart webPart = ParentToolPane.SelectedWebPart;
            // The typed XSL is written to the web part's "Xsl" property. A missing property
            // throws, because SetPropertyValue catches nothing.
            SetPropertyValue(webPart, "Xsl",uiTxtXsl.Text);
        }

        public override void SyncChanges()
        {
        }

        public override void CancelChanges()
        {
        }
        /// <summary>
        /// Renders markup into the HTML page
        /// </summary>
        protected override void RenderToolPart(HtmlTextWriter output)
        {
            WebPart selectedWebPart = this.ParentToolPane.SelectedWebPart;
            // The box is reloaded from "Xsl" on every render, so it shows the stored value rather
            // than whatever text was last posted.
            uiTxtXsl.Text = (string)GetPropertyValue(selectedWebPart, "Xsl");
            // On document ready the script hides the raw XML panel. ToggleRawXML checks the
            // panel's display style, shows or hides it, and swaps the link text between "Show" and
            // "Hide".
            output.Write("<script type='text/javascript'>\r\n\r\n                                $(document).ready(function(){$('#uiDivRawXml').hide();});                                \r\n\r\n                                function ToggleRawXML(){\r\n                                    if($('#uiDivRawXml').css('display') == 'none'){\r\n                                        $('#uiDivRawXml').show('normal');\r\n                                        $('#uiLnkShowRawXml').html('Hide Raw Xml');\r\n                                    }else{\r\n                                        $('#uiDivRawXml').hide('normal');\r\n                                        $('#uiLnkShowRawXml').html('Show Raw Xml');\r\n                                    }\r\n                                    return false;\r\n                                }\r\n                        </script>");
            uiPnlTools.RenderControl(output);
            output.Write("<div class='ms-ToolPartSpacing'></div>");
            output.Write("<a id='uiLnkShowRawXml' style='padding:0 10px 0 10px;' onclick='ToggleRawXML();return false;' href='javascript:void();'>Show Raw XML</a>");
            output.Write("<div class='ms-ToolPartSpacing'></div>");
            // The panel's ID "uiDivRawXml" is the one that the toggle script selects by '#' ID.
            uiDivRawXml.RenderControl(output);
        }

        protected override void CreateChildControls()
        {
            WebPart selectedWebPart = ParentToolPane.SelectedWebPart;

            uiPnlTools = new Panel();
            uiPnlTools.Attributes.Add("style", "padding:10px;");

            uiLblXsl = new Label();
            uiLblXsl.Text = "Enter your custom XSL here:";
            uiPnlTools.Controls.Add(uiLblXsl);

            uiLitNewLine = new Literal();
            uiLitNewLine.Text = "<br />";
            uiPnlTools.Controls.Add(uiLitNewLine);
            
            uiTxtXsl = new TextBox();
            uiTxtXsl.TextMode = TextBoxMode.MultiLine;
            uiTxtXsl.Rows = 8;
            uiTxtXsl.Text = (string)GetPropertyValue(selectedWebPart, "Xsl");
            uiTxtXsl.Attributes.Add("ms-tlpnwiden", "true");
            uiTxtXsl.Style.Add(HtmlTextWriterStyle.Width, "176px");
            uiPnlTools.Controls.Add(uiTxtXsl);

            #region Raw XML

            uiDivRawXml = new Panel();
            uiDivRawXml.ID = "uiDivRawXml";
            // The inline display:none keeps the panel hidden before the ready handler runs, so it
            // never flashes open when the page loads.
            uiDivRawXml.Attributes.Add("style", "padding:0 10px 0 10px;display:none;");
            
            uiLblRawXml = new Label();
            uiLblRawXml.Text = "Raw XML:";
            uiDivRawXml.Controls.Add(uiLblRawXml);

            // The textarea markup is split into an opening and a closing literal so that the child
            // literal added between them supplies its text.
            uiLitAreaRawXmlOpen = new Literal();
            uiLitAreaRawXmlOpen.Text = "<br/><textarea id='uiLitRawXml' rows='8' ms-tlpnwiden='true' style='width:176px;'>";
            uiDivRawXml.Controls.Add(uiLitAreaRawXmlOpen);
            
            uiLitRawXml.Text = "Loading...";
            uiDivRawXml.Controls.Add(uiLitRawXml);

            uiLitAreaRawXmlClose = new Literal();
            uiLitAreaRawXmlClose.Text = "</textarea>";
            uiDivRawXml.Controls.Add(uiLitAreaRawXmlClose);
            #endregion
            
            Controls.Add(uiPnlTools);
            
            base.CreateChildControls();
        }

        /// <summary>
        /// Returns the web part's "Xml" property cast to string. If the read fails, the cast
        /// succeeds on the "##error##" marker, so the caller receives that marker.
        /// </summary>
        private string GetRawXml()
        {
            WebPart selectedWebPart = this.ParentToolPane.SelectedWebPart;
            return (string)GetPropertyValue(selectedWebPart, "Xml");
            
        }

        /// <summary>
        /// There is no catch here, so failures propagate to the caller, as they do in ApplyChanges.
        /// </summary>
        private void SetPropertyValue(object target, string name, object value)
        {
            PropertyInfo pr = target.GetType().GetProperty(name);
            pr.SetValue(target, value, null);

        }

        /// <summary>
        /// Any exception during lookup or read, such as a missing property or a null target, is
        /// turned into the string "##error##".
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
        
        private void XslToolPart_Init(object sender, System.EventArgs e)
        {
        }
    }
}
