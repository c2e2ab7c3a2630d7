/*
 * Supplies the editing pane for a CKEditorWebPart by rendering a multi-line text box and a script
 * that turns it into a CKEditor instance configured from the web's stored settings.
 * CreateChildControls builds that configuration from a format constant, from the editor and
 * CKFinder settings read through SPUtils, and, on farm build 14, from a ribbon handler, then emits
 * it in one script block after the text box. SyncChanges copies the part's DisplayText into the
 * text box and ApplyChanges copies it back; both call EnsureChildControls first so tbContent
 * exists. OnPreRender registers the CKEditor library once per page.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;


namespace CKEditorForSharePoint
{
    public class CKEditorToolPart : EditorPart
    {
        /// <summary>
        /// The web part's id is appended so each edited part gets its own editor part id, and with
        /// it a distinct client id for the text box the script replaces.
        /// </summary>
        public CKEditorToolPart(string idWebPart)
        {
            this.ID = "CKEditorPart" + idWebPart;
        }

        public TextBox tbContent;

        protected override void CreateChildControls()
        {
            // The web's two-letter locale language and an absolute link-browser address under the
            // current web fill {0} and {1} of CONFIG_FULL_WEBPART.
            string language = SPContext.Current.Web.Locale.TwoLetterISOLanguageName;
            string urlLinkBrowser = SPUrlUtility.CombineUrl(SPContext.Current.Web.Url, "/_layouts/CKEditorForSharePoint/Structure.aspx");

            string baseConfig = String.Format(Constants.CONFIG_FULL_WEBPART, language, urlLinkBrowser);
            string application = "";

            string wholeConfigXml = SPUtils.GetEditorConfig(SPContext.Current.Web, Constants.PROPERTY_BAG_CONFIG, Constants.PROPERTY_BAG_CONFIG_SITE);
            // Makes sure ajax is listed in extraPlugins: when the opening tag exists and 'ajax' is
            // absent or found only after the closing tag, 'ajax,' goes right after the opening
            // tag, so linkbrowser between the tags becomes ajax,linkbrowser. Without the tag
            // nothing changes.
            int iplugins = wholeConfigXml.IndexOf("<extraPlugins type=\"string\">");
            int iajax = iplugins == -1 ? -1 : wholeConfigXml.IndexOf("ajax", iplugins);
            if (iplugins != -1 && (iajax == -1 || iajax > wholeConfigXml.IndexOf("</extraPlugins>")))
                wholeConfigXml = wholeConfigXml.Insert(wholeConfigXml.IndexOf("<extraPlugins type=\"string\">") + "<extraPlugins type=\"string\">".Length, "ajax,");
            string ckFinderConfigXml = SPUtils.GetEditorConfig(SPContext.Current.Web, Constants.PROPERTY_BAG_CKFINDER_CONFIG, Constants.PROPERTY_BAG_CKFINDER_CONFIG_SITE);
            SPUtils.BuildConfigStringFromXml(wholeConfigXml, ref baseConfig, ref application);
            string additionalConfigScript = SPUtils.GetCustomConfigStringFromXml(wholeConfigXml);

            tbContent = new TextBox();
            tbContent.TextMode = TextBoxMode.MultiLine;
            tbContent.Width = Unit.Percentage(100);
            tbContent.Height = 500;
            tbContent.ID = "tbContent";

            Label labelSep = new Label();
            labelSep.Width = 500;
            labelSep.Text = "";
            labelSep.ID = "tbSep";

            this.Controls.Add(tbContent);
            this.Controls.Add(labelSep);

            // The trailing slash is dropped so appending '/_layouts' gives no double slash; a root
            // web '/' becomes '' and yields '/_layouts/ckfinder/ckfinder.html'.
            string url = SPContext.Current.Web.ServerRelativeUrl;
            if (url.EndsWith("/")) url = url.Substring(0, url.Length - 1);

            // The file-browser setting is added only when a CKFinder configuration is stored.
            // baseConfig is passed below to CKEDITOR.tools.extend as an object literal, so index 1
            // is just inside its opening brace; an empty baseConfig is replaced by a literal
            // holding only this setting.
            if (!string.IsNullOrEmpty(ckFinderConfigXml))
                if (baseConfig != null && baseConfig != string.Empty) baseConfig = baseConfig.Insert(1, string.Format(Constants.CONFIG_REPLACE_CKFINDER, url + "/_layouts") + ", ");
                else baseConfig = "{ " + string.Format(Constants.CONFIG_REPLACE_CKFINDER, url + "/_layouts") + " }";

            String setRibbonFunctionSP2010 = String.Empty;
            if (SPFarm.Local.BuildVersion.Major == 14)
            {
                baseConfig = SPUtils.AddDefaultCssStyle(baseConfig);

                setRibbonFunctionSP2010 = @"
function setRibbonDisplay(display){
	var control = document.getElementById('Ribbon.EditingTools.CPEditTab-title');
	if(control!=null && control.childNodes[0]!=null && typeof control.childNodes[0].click != ""undefined"") control.childNodes[0].click();
	control = document.getElementById('Ribbon.EditingTools.CPInsert');
	if(control!=null) control.style.display = display;
	control = document.getElementById('Ribbon.EditingTools.CPInsert-title');
	if(control!=null) control.style.display = display;
}
ckeditor.on(""instanceReady"",function (evt) { setRibbonDisplay('none'); }); ckeditor.on(""focus"",function (evt) { setRibbonDisplay('none'); }); ckeditor.on(""blur"",function (evt) { setRibbonDisplay('block'); });";
            }

            // Braces are doubled because the script is a format string. getCustomCKEditorConfig
            // widens the tool pane, ignoring any error, then runs the custom script from the
            // configuration XML, which sets members of the local config object, and returns it.
            // The ribbon handler {4} follows CKEDITOR.replace because it attaches events to the
            // global ckeditor that replace returns.
            string initFunction = String.Format(@"
<script type=""text/javascript"">
function getCustomCKEditorConfig(type) {{
try{{
var el = document.getElementById('MSOTlPn_Parts');
if(el!=null && el.childNodes[0]!=null) {{el.childNodes[0].style.overflow = ''; el.childNodes[0].style.overflowY = 'auto';}}
el = document.getElementById('MSOTlPn_WebPartPageDiv');
if(el!=null && el.parentElement!=null) el.parentElement.style.width = '50%';
el = document.getElementById('MSOTlPn_MainTD');
if(el!=null) {{ el.style.width = '100%';}}
el = document.getElementById('MSOTlPn_Tbl') 
if(el!=null) {{ el.style.width = '100%'; el.onresize=function () 
	{{ 
		if(document.forms[MSOWebPartPageFormName].MSOTlPn_Maximized.value == 'True' && el.style.width != '100%')
		{{ 
			var elp = document.getElementById('MSOTlPn_WebPartPageDiv');
			if(elp != null && elp.parentElement != null && elp.parentElement.style.width != '40%') 
				elp.parentElement.style.width = '40%';
			el.style.width = '100%'; 
		}}
		else if(document.forms[MSOWebPartPageFormName].MSOTlPn_Maximized.value == 'False' && el.style.width != '100%')
		{{ 
			var elp = document.getElementById('MSOTlPn_WebPartPageDiv');
			if(elp != null && elp.parentElement != null && elp.parentElement.style.width != '50%') elp.parentElement.style.width = '50%';
			el.style.width = '100%'; 
		}}
	}}; 
}}
}}
catch(e){{}}
var config = {{}};
// Custom config START
{0}
// Custom config END
return config;
}}
var ckeditor = CKEDITOR.replace('{2}',CKEDITOR.tools.extend(getCustomCKEditorConfig('{1}'),{3})); 
{4}
</script>", additionalConfigScript, Constants.EDITOR_FULL_NAME, tbContent.ClientID, baseConfig, setRibbonFunctionSP2010);

            this.Controls.Add(new System.Web.UI.LiteralControl(initFunction));

        }

        /// <summary>
        /// Returns false, leaving the part unchanged, when the edited part is not a
        /// CKEditorWebPart; otherwise the posted text box content becomes DisplayText.
        /// </summary>
        public override bool ApplyChanges()
        {
            this.EnsureChildControls();

            CKEditorWebPart webPart = WebPartToEdit as CKEditorWebPart;
            if (webPart != null)
            {
                webPart.DisplayText = tbContent.Text;
            }
            else
            {
                return false;
            }
            return true;
        }

        public override void SyncChanges()
        {
            this.EnsureChildControls();

            CKEditorWebPart webPart = WebPartToEdit as CKEditorWebPart;

            if (webPart != null)
            {
                tbContent.Text = webPart.DisplayText;
            }
        }
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            ClientScriptManager script = this.Page.ClientScript;
            // Checking the shared 'ckeditor' key as both block and include means the library loads
            // once however many editors the page holds; the debugger setting picks
            // ckeditor_source.js over ckeditor.js.
            if (!script.IsClientScriptBlockRegistered("ckeditor") && !script.IsClientScriptIncludeRegistered("ckeditor"))
            {
		        if (SPUtils.GetEditorDebuggerConfig(SPContext.Current.Web, Constants.PROPERTY_BAG_DEBUGGER))
                    script.RegisterClientScriptInclude("ckeditor", "/_layouts/ckeditor/ckeditor_source.js");
		        else
                    script.RegisterClientScriptInclude("ckeditor", "/_layouts/ckeditor/ckeditor.js");
            }
        }
    }
}
