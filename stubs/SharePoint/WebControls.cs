// Plain stand-in for the SharePoint host (Microsoft.SharePoint.WebControls and .WebPartPages): SharePoint cannot be had here.
using System.Web;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>An application page under /_layouts/, in the context of the web it is opened below.</summary>
    public class LayoutsPageBase : Page
    {
        public SPWeb Web { get { return SPContext.Current.Web; } }
        public new SPSite Site { get { return SPContext.Current.Site; } }
    }

    /// <summary>A section of an input form: its title and description, then the controls declared inside it.</summary>
    public class InputFormSection : Control
    {
        public string Title { get; set; }
        public string Description { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<fieldset class=\"ms-inputformsection\"><legend>" + HttpUtility.HtmlEncode(Title) + "</legend><div>" + HttpUtility.HtmlEncode(Description) + "</div>");
            RenderChildren(writer);
            writer.Write("</fieldset>");
        }
    }

    /// <summary>A labelled control of an input form section: its label, then the controls declared inside it.</summary>
    public class InputFormControl : Control
    {
        public string LabelText { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-inputformcontrols\"><label>" + HttpUtility.HtmlEncode(LabelText) + "</label> ");
            RenderChildren(writer);
            writer.Write("</div>");
        }
    }

    /// <summary>Holds what a control of a list form knows of its field.</summary>
    public class FieldMetadata : Control, INamingContainer
    {
        public SPField Field { get; set; }
    }

    /// <summary>A list form's field control; the controls declared inside it render as they are.</summary>
    public class BaseFieldControl : FieldMetadata { }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public abstract class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>Mono's WebPart leaves Direction unimplemented while its rendering reads it: a plain value here.</summary>
        public override System.Web.UI.WebControls.ContentDirection Direction { get; set; }
    }
}
