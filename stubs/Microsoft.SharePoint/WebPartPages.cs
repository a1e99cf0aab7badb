// Stand-in for SharePoint's web part pages (Microsoft.SharePoint.WebPartPages), which can't be
// had here: a web part that offers tool parts, and a plain tool pane that shows and applies them.
// SharePoint keeps applied settings; this tool pane keeps them in the user's session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public virtual ToolPart[] GetToolParts()
        {
            return new ToolPart[0];
        }

        /// <summary>
        /// SharePoint's pages always carry the postback fields. Mono takes a post that has neither
        /// __VIEWSTATE nor __EVENTTARGET for no postback, and so for no callback either.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.GetPostBackEventReference(this, string.Empty);
        }

        /// <summary>
        /// Renders the contents alone: Panel's tag would read Direction, which Mono's WebPart
        /// does not implement.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            RenderContents(writer);
        }
    }

    public class ToolPart : Control
    {
        public string Title { get; set; }

        public ToolPane ParentToolPane { get; set; }

        public virtual void ApplyChanges()
        {
        }

        public virtual void SyncChanges()
        {
        }

        public virtual void CancelChanges()
        {
        }

        /// <summary>The child controls exist before postback data is loaded.</summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EnsureChildControls();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            RenderToolPart(writer);
        }

        protected virtual void RenderToolPart(HtmlTextWriter output)
        {
            RenderChildren(output);
        }
    }

    public class WebPartToolPart : ToolPart
    {
    }

    public class CustomPropertyToolPart : ToolPart
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class HtmlDesignerAttribute : Attribute
    {
        public HtmlDesignerAttribute(string builderUrl)
        {
        }

        public string HtmlEditorBuilderType { get; set; }
    }

    /// <summary>
    /// Shows the tool parts of the web part whose ID is WebPartID, each under its title, with an
    /// Apply button. The part's applied Personalizable values are kept in the user's session and
    /// put back on the part in every later request, callbacks included.
    /// </summary>
    public class ToolPane : Control
    {
        private ToolPart[] _ToolParts;

        public string WebPartID { get; set; }

        public WebPart SelectedWebPart { get; private set; }

        private string SessionKey
        {
            get { return "ToolPane:" + Page.Request.Path + ":" + WebPartID; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SelectedWebPart = (WebPart)NamingContainer.FindControl(WebPartID);
            Dictionary<string, object> stored = Page.Session[SessionKey] as Dictionary<string, object>;
            if (stored != null)
            {
                foreach (KeyValuePair<string, object> value in stored)
                {
                    SelectedWebPart.GetType().GetProperty(value.Key).SetValue(SelectedWebPart, value.Value, null);
                }
            }

            _ToolParts = SelectedWebPart.GetToolParts();
            foreach (ToolPart toolPart in _ToolParts)
            {
                toolPart.ParentToolPane = this;
                Controls.Add(toolPart);
            }
            Button apply = new Button();
            apply.ID = "uiBtnApply";
            apply.Text = "Apply";
            apply.Click += Apply;
            Controls.Add(apply);
        }

        private void Apply(object sender, EventArgs e)
        {
            foreach (ToolPart toolPart in _ToolParts)
            {
                toolPart.ApplyChanges();
            }
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (PropertyInfo property in SelectedWebPart.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (property.IsDefined(typeof(PersonalizableAttribute), true))
                {
                    values[property.Name] = property.GetValue(SelectedWebPart, null);
                }
            }
            Page.Session[SessionKey] = values;
            Page.Response.Redirect(Page.Request.RawUrl);
        }

        /// <summary>
        /// Renders without indenting: Mono's TextBox writes a line break after its textarea tag, and
        /// an indent after it would be posted back as part of the box's text.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            StringWriter html = new StringWriter();
            HtmlTextWriter toolPaneWriter = new HtmlTextWriter(html, string.Empty);
            foreach (Control control in Controls)
            {
                ToolPart toolPart = control as ToolPart;
                if (toolPart != null && !string.IsNullOrEmpty(toolPart.Title))
                {
                    toolPaneWriter.Write("<h3 class=\"ms-ToolPartTitle\">" + HttpUtility.HtmlEncode(toolPart.Title) + "</h3>");
                }
                control.RenderControl(toolPaneWriter);
            }
            writer.Write("<div class=\"ms-ToolPaneBody\">" + html + "</div>");
        }
    }
}
