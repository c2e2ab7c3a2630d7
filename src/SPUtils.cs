/*
 * Replaces a SharePoint rich text box with CKEditor and manages the editor's settings, activation,
 * licence text and version data. ReplaceRTE checks the site feature, the per-web status flag and
 * the activation state. It then turns the XML settings held in web or root-web property bags into
 * JavaScript object literals through GetEditorConfig and BuildConfigStringFromXml, and registers
 * client scripts that call CKEditorConvert. Every stored setting goes through the property-bag
 * helpers, and a per-web inherit flag decides whether the web's own key or the root web's
 * site-wide key is read. A nested Licence class forwards activation, trial and expiration queries
 * to SecurityUtilities through static wrappers. The version helpers compare a local Version.xml, a
 * release cached in the root web's property bag and a remote release feed, and store the newest
 * one back.
 */
using System;
using System.Web.UI.WebControls;

using System.Collections.Generic;
using System.Web.UI;
using System.Web;

using Microsoft.SharePoint;


using System.Xml;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

namespace CKEditorForSharePoint
{
    /// <summary>
    /// Every member is static apart from those of the nested Licence class, and many members read
    /// SPContext.Current, so they need a current SharePoint context.
    /// </summary>
    public class SPUtils
    {
        /// <summary>
        /// Replaces default SharePoint editor with CKEditor
        /// </summary>
        /// <param name="page"></param>
        /// <param name="ctrl"></param>
        /// <param name="ctrRichHTMLID"></param>
        /// <param name="editorMode"></param>
        /// <param name="editorWidth"></param>
        /// <param name="removeRichHelp"></param>
        internal static void ReplaceRTE(Page page, TextBox ctrl, string ctrRichHTMLID, string editorMode, int editorWidth, int removeRichHelp)
        {
            SPWeb web = SPContext.Current.Web;
            bool featureActive = false;
            // First check: the CKEditor feature must appear in the current site collection's
            // features, otherwise the method returns before the control or the page is touched.
            if (SPContext.Current.SiteFeatures[Constants.CKEDITOR_FEATURE_ID] != null)
                featureActive = true;
            if (featureActive == false)
                return;
            // The text box is made visible before the remaining checks, so it stays visible even
            // when a later check returns early without any editor script.
            ctrl.Visible = true;            
            string ClientID = ctrl.ClientID;

            // Second check: EditorActivatedOnWeb needs the feature on the web or its site, plus a
            // status flag that is either unset or true.
            bool editorActivatedOnWeb = EditorActivatedOnWeb(web);            
            if (editorActivatedOnWeb == false)
                return;

            // Third check: only the Expired state stops the editor; Trial, OK and any other state
            // go on.
            SecurityUtilities.ActivationState activationState = getActivationState();
            
            if (activationState == SecurityUtilities.ActivationState.Expired)
                return;

            string locale = web.Locale.TwoLetterISOLanguageName;
            // The link-browser page is addressed below the current web's URL and passed, together
            // with the width and the two-letter locale, into both config templates.
            string linkbrowserPath = Microsoft.SharePoint.Utilities.SPUrlUtility.CombineUrl(web.Url, "/_layouts/CKEditorForSharePoint/Structure.aspx");
            // Both templates take the same three arguments in the same order (width, locale,
            // link-browser path); editorMode chooses between the full and basic result later on.
            string configReplace = string.Format(Constants.CONFIG_FULL,editorWidth,locale,linkbrowserPath);
            string configReplaceBasic = string.Format(Constants.CONFIG_BASIC,editorWidth,locale,linkbrowserPath);

            // The XML editor settings come either from this web's own property-bag key or from the
            // root web's site-wide key, depending on the web's inherit flag.
            string configStr  = GetEditorConfig(web, Constants.PROPERTY_BAG_CONFIG, Constants.PROPERTY_BAG_CONFIG_SITE);
            
            // Ensures 'ajax' is listed in extraPlugins. 'ajax' is searched from the opening tag
            // onward, and if it is missing or appears only after the closing tag, 'ajax,' is
            // inserted right after the opening tag. Example: <extraPlugins
            // type="string">foo</extraPlugins> becomes <extraPlugins
            // type="string">ajax,foo</extraPlugins>, which BuildConfigStringFromXml later emits as
            // extraPlugins:'ajax,foo'. When there is no extraPlugins element, nothing is added.
            int pluginsIndex = configStr.IndexOf("<extraPlugins type=\"string\">");
            int ajaxIndex = pluginsIndex == -1 ? -1 : configStr.IndexOf("ajax", pluginsIndex);
            
            if (pluginsIndex != -1 && (ajaxIndex == -1 || ajaxIndex > configStr.IndexOf("</extraPlugins>")))
                configStr = configStr.Insert(configStr.IndexOf("<extraPlugins type=\"string\">") + "<extraPlugins type=\"string\">".Length, "ajax,");
                

            // The CKFinder settings are only tested for being non-empty further down; their
            // content is not parsed here.
            string configStrIU =  GetEditorConfig(web, Constants.PROPERTY_BAG_CKFINDER_CONFIG, Constants.PROPERTY_BAG_CKFINDER_CONFIG_SITE);
            // Appends the XML settings to both literals and wraps each in braces, so from here on
            // configReplace and configReplaceBasic both start with '{'.
            BuildConfigStringFromXml(configStr, ref configReplace, ref configReplaceBasic);
            // The text of the CKEditor/Config node is raw JavaScript and later becomes the body of
            // the generated getCustomCKEditorConfig function.
            string configUSERCode = GetCustomConfigStringFromXml(configStr);

            ClientScriptManager cs = page.ClientScript;

            if (editorActivatedOnWeb)
            {
                // The core editor script is registered only when neither a script block nor an
                // include exists under the key "ckeditor", so several editors on one page load it
                // once.
                if ((!cs.IsClientScriptBlockRegistered("ckeditor")) && (!cs.IsClientScriptIncludeRegistered("ckeditor")))
                {
                    // The debugger flag selects ckeditor_source.js instead of ckeditor.js. A
                    // missing or unparsable flag counts as false.
                    bool bDebuggerActivated=GetEditorDebuggerConfig(SPContext.Current.Web,Constants.PROPERTY_BAG_DEBUGGER);
                    if (bDebuggerActivated)
                        cs.RegisterClientScriptInclude("ckeditor", "/_layouts/ckeditor/ckeditor_source.js");
                    else
                        cs.RegisterClientScriptInclude("ckeditor", "/_layouts/ckeditor/ckeditor.js");
                }
                // This include is registered on every call. ClientScriptManager ignores a second
                // registration with the same key for the same page type.
                cs.RegisterClientScriptInclude("spckeditor", "/_layouts/CKEditorForSharePoint/spckeditor.js");
                // The trailing slash is trimmed so that appending "/_layouts" never doubles it:
                // "/sites/a/" becomes "/sites/a", and the root "/" becomes "", which gives
                // "/_layouts".
                string webURL = web.ServerRelativeUrl;
                if (webURL.EndsWith("/"))
                        webURL = webURL.Substring(0, webURL.Length - 1);

                
                // When CKFinder settings exist, the CKFinder option template, filled with this
                // web's _layouts path, is inserted at index 1, right after the opening brace. For
                // example "{ a:1 }" becomes "{X, a:1 }", where X is the formatted template. The
                // else branches build a one-entry literal when a config is empty.
                if (!string.IsNullOrEmpty(configStrIU))
                {
                    if (configReplace != null && configReplace != string.Empty)
                        configReplace = configReplace.Insert(1, string.Format(Constants.CONFIG_REPLACE_CKFINDER, webURL + "/_layouts") + ", ");
                    else
                        configReplace = "{ "+ string.Format(Constants.CONFIG_REPLACE_CKFINDER, webURL + "/_layouts") + " }";

                    if (configReplaceBasic != null && configReplaceBasic != string.Empty)
                        configReplaceBasic = configReplaceBasic.Insert(1, string.Format(Constants.CONFIG_REPLACE_CKFINDER, webURL + "/_layouts") + ", ");
                    else
                        configReplaceBasic = "{ "+ string.Format(Constants.CONFIG_REPLACE_CKFINDER, webURL + "/_layouts") + " }";
                }

                // On farm build major 14 both literals get the default content style sheets
                // prepended through AddDefaultCssStyle, before line breaks are stripped.
                if (SPFarm.Local.BuildVersion.Major == 14) // SP 2010
                {
                    configReplace = AddDefaultCssStyle(configReplace);
                    configReplaceBasic = AddDefaultCssStyle(configReplaceBasic);
                }

                // Line breaks are removed from all three pieces so each is emitted on a single
                // line inside the generated script.
                configReplace = (!string.IsNullOrEmpty(configReplace)) ? configReplace.Replace("\r", "").Replace("\n", "") : configReplace;
                configReplaceBasic = (!string.IsNullOrEmpty(configReplaceBasic)) ? configReplaceBasic.Replace("\r", "").Replace("\n", "") : configReplaceBasic;
                configUSERCode = (!string.IsNullOrEmpty(configUSERCode)) ? configUSERCode.Replace("\r", "").Replace("\n", "") : configUSERCode;

                string scriptnew = "";

                // The custom code runs inside getCustomCKEditorConfig, which starts from an empty
                // config object, lets the user code fill it and returns it; the doubled braces are
                // literal braces in the format string.
                scriptnew += string.Format(@"
function getCustomCKEditorConfig(type) {{
var config = {{}};
// Custom config START
{0}
// Custom config END
return config;
}}", configUSERCode);

                // Outside build 14, only the editor pages htmledit.aspx and RTE2PUEditor.aspx
                // assign the CKEditorConvert result to a global editorHTML. On build 14 the 'var
                // editorHTML = ' below does this on every page, which the later handlers need.
                if ((page.AppRelativeVirtualPath.Contains("htmledit.aspx") || page.AppRelativeVirtualPath.Contains("RTE2PUEditor.aspx")) && SPFarm.Local.BuildVersion.Major != 14)         
                    scriptnew += " editorHTML = ";

                // On build 14 the companion '<clientID>_inplacerte' element is widened to the list
                // editor width plus 20 pixels and loses its onfocus handler, with any script error
                // swallowed, and then editorHTML is declared.
                if (SPFarm.Local.BuildVersion.Major == 14)  // SP 2010
                    scriptnew += string.Format(@"
try{{
	var el = document.getElementById('{0}'+'_inplacerte');
	if(el!=null){{
		el.style.width = ({1} + 20) + 'px';
		el.onfocus = null;
	}}
}}
catch(e){{}}
var editorHTML = ",ClientID,Constants.EDITOR_WIDTH_LIST);
                
                // CKEditorConvert receives the web URL, the mode, the locale, the text box client
                // ID, the merged config and the removeRichHelp number. The basic literal is used
                // only when editorMode equals EDITOR_BASIC_NAME. Because CKEDITOR.tools.extend
                // does not overwrite existing keys by default, options set by the custom config
                // function take precedence over the same options in the generated literal.
                scriptnew += string.Format(@"
	CKEditorConvert('{0}','{1}','{2}','{3}', CKEDITOR.tools.extend(getCustomCKEditorConfig('{1}'),{4}),{5});", webURL, editorMode, locale, ClientID, editorMode == Constants.EDITOR_BASIC_NAME?configReplaceBasic : configReplace, removeRichHelp);

                // The build 14 script works on the elements named after ctrRichHTMLID
                // (_displayContent, _EmptyHtmlPanel, _hiddenStorage, _hiddenDisplay) and hides the
                // original display content as soon as the script runs.
                if (SPFarm.Local.BuildVersion.Major == 14) // SP 2010
                {
                    scriptnew += string.Format(@"
function resizeWindow(){{
	try{{
		var el = document.getElementsByTagName('textarea');
		for (var i = 0; i < el.length; i++) {{
			el[i].style.width = ({0} + 20) + 'px';
			el[i].onfocus = null;
		}}
	}}
	catch(e){{}}
}}
editorHTML.on('mode', function (e) {{ clearRibbonEvents(); }});
function clearRibbonEvents(){{
	try{{
		document.body._events = null;
	}}
	catch(e){{}}
}}

var elDC = document.getElementById('{2}' + '_displayContent');
	if(elDC != undefined && elDC != null){{
		elDC.style.visibility = 'hidden';
		elDC.style.display= 'none';
	}}
", Constants.EDITOR_WIDTH_LIST,ClientID,ctrRichHTMLID);
            
                    // This literal has no placeholders and only opens the instanceReady handler.
                    // The next block closes it with '}});', so the two strings must be appended
                    // together and in this order.
                    scriptnew += string.Format(@"
editorHTML.on('instanceReady', function (e) {{ ", webURL, editorMode, locale, ClientID, editorMode == Constants.EDITOR_BASIC_NAME ?configReplaceBasic : configReplace, removeRichHelp,ctrRichHTMLID);
               
                    // Once the editor is ready, it loads its content from _displayContent, hides
                    // the original panels, clears _hiddenStorage and hides two ribbon groups. It
                    // also rewires the page state button so onSubmitCKE copies the editor data
                    // back before the page action runs. onSubmitCKE also runs on every key press
                    // and on blur, writing getData() into _displayContent, _hiddenStorage and
                    // _hiddenDisplay, with the instance looked up in CKEDITOR.instances by the
                    // text box client ID.
                    scriptnew += string.Format(@"
	var elDC = document.getElementById('{2}' + '_displayContent');
	if(elDC != undefined && elDC != null){{
		this.setData(elDC.innerHTML);
		elDC.style.visibility = 'hidden';
		elDC.style.display= 'none';
	}}

	elDC = document.getElementById('{2}');
	if(elDC != undefined && elDC != null){{
		elDC.style.visibility = 'hidden';
		elDC.style.display= 'none';
	}}

	elDC = document.getElementById('{2}' + '_EmptyHtmlPanel');
	if(elDC != undefined && elDC != null){{
		elDC.style.visibility = 'hidden';
		elDC.style.display= 'none';
	}}

	elDC = $get('{2}' + '_hiddenStorage');
	if(elDC != undefined && elDC != null)
		elDC.value = '';
	setRibbonDisplay('none');
	$get('ctl00_PageStateActionButton').onclick = function(e){{
		onSubmitCKE();
		CoreInvoke('PageActionClick', this);return false;
	}}
	editorHTML.resize(editorHTML.element.$.parentNode.offsetWidth, editorHTML.element.$.parentNode.offsetHeight);
	editorHTML.focus();
	setRibbonDisplay('none');

	this.on('key', function(e){{
		onSubmitCKE();
	}});
 }});

function onSubmitCKE(e) {{
	var elDC = document.getElementById('{2}' + '_displayContent');
	var editorHTML =  CKEDITOR.instances['{1}'];
	if(elDC != undefined && elDC != null)
		elDC.innerHTML = editorHTML.getData();
	elDC = $get('{2}' + '_hiddenStorage');
	if(elDC != undefined && elDC != null)
		elDC.value = editorHTML.getData();
	elDC = $get('{2}' + '_hiddenDisplay');
	if(elDC != undefined && elDC != null)
		elDC.value = editorHTML.getData();
}};

clearRibbonEvents();

function setRibbonDisplay(display){{
	var control = document.getElementById('Ribbon.ListForm.Edit.Clipboard');
	if(control!=null) control.style.display = display;
	control = document.getElementById('Ribbon.ListForm.Edit.SpellCheck');
	if(control!=null) control.style.display = display;

}}
editorHTML.on(""focus"",function (evt) {{ setRibbonDisplay('none'); }}); 
editorHTML.on(""blur"",function (evt) {{ setRibbonDisplay('block'); onSubmitCKE(); }});

resizeWindow();
", Constants.EDITOR_WIDTH_LIST, ClientID, ctrRichHTMLID);
                }

            // The key joins a fixed prefix with the client ID's hash in hex, so each control gets
            // its own startup script, and a repeated call for the same control on one page
            // registers only once.
            cs.RegisterStartupScript(page.GetType(), "ckeditorconvert" + ClientID.GetHashCode().ToString("X"), scriptnew, true);
            }
        }

        /// <summary>
        /// Prepends COREV4.CSS for the web's language and sp2010fix.css to the contentsCss option.
        /// With 'contentsCss:[' they become the first array entries. With a plain 'contentsCss:'
        /// they are inserted right after the colon. Otherwise a new contentsCss array is inserted
        /// before 'language:', which must then be present or Insert throws on index -1. Example:
        /// web language 1033 gives '/_layouts/1033/STYLES/COREV4.CSS'.
        /// </summary>
        internal static string AddDefaultCssStyle(string configReplace)
        {
            if (configReplace.Contains("contentsCss:["))
                configReplace = configReplace.Insert(configReplace.IndexOf("contentsCss:[") + "contentsCss:[".Length, "'/_layouts/" + SPContext.Current.Web.Language.ToString() + "/STYLES/COREV4.CSS', '/_layouts/CKEditorForSharePoint/sp2010fix.css', ");
            else if (configReplace.Contains("contentsCss:"))
                configReplace = configReplace.Insert(configReplace.IndexOf("contentsCss:") + "contentsCss:".Length, "'/_layouts/" + SPContext.Current.Web.Language.ToString() + "/STYLES/COREV4.CSS', '/_layouts/CKEditorForSharePoint/sp2010fix.css', ");
            else
                configReplace = configReplace.Insert(configReplace.IndexOf("language:"), "contentsCss: ['/_layouts/" + SPContext.Current.Web.Language.ToString() + "/STYLES/COREV4.CSS', '/_layouts/CKEditorForSharePoint/sp2010fix.css'], ");
            
            return configReplace;            
        }

        /// <summary>
        /// Each query hands the current web and the same fixed GUID to a fresh SecurityUtilities
        /// instance. The outer static wrappers create a new Licence per call, so nothing is cached
        /// between calls.
        /// </summary>
        private class Licence
        {
            internal SecurityUtilities.ActivationState getActivationState()
            {
                SecurityUtilities securityUtilities = new SecurityUtilities();
                return securityUtilities.CheckActivationState(SPContext.Current.Web, new Guid("618D6E1E-1AD5-47b1-AE7B-9CA322425174"));
            }

            internal int getTrialInfo()
            {
                SecurityUtilities securityUtilities = new SecurityUtilities();
                return securityUtilities.GetTrialInfo(SPContext.Current.Web, new Guid("618D6E1E-1AD5-47b1-AE7B-9CA322425174"));
            }

            internal int getExpirationInfo()
            {
                SecurityUtilities securityUtilities = new SecurityUtilities();
                return securityUtilities.GetExpirationInfo(SPContext.Current.Web, new Guid("618D6E1E-1AD5-47b1-AE7B-9CA322425174"));
            }

            internal DateTime getExpirationDate()
            {
                SecurityUtilities securityUtilities = new SecurityUtilities();
                // A licence expiration date takes precedence. DateTime.MinValue means none is set,
                // and then the trial expiration date is returned, which can itself be MinValue.
                DateTime expirationDate = DateTime.MinValue;
                expirationDate = securityUtilities.GetExpirationDate(SPContext.Current.Web, new Guid("618D6E1E-1AD5-47b1-AE7B-9CA322425174"));
                if (expirationDate == DateTime.MinValue)
                {
                    expirationDate = securityUtilities.GetTrialExpirationDate(SPContext.Current.Web, new Guid("618D6E1E-1AD5-47b1-AE7B-9CA322425174"));
                }
                return expirationDate;
            }

            internal string getSerialNo()
            {
                SecurityUtilities securityUtilities = new SecurityUtilities();
                return securityUtilities.GetSerialNo(SPContext.Current.Web, new Guid("618D6E1E-1AD5-47b1-AE7B-9CA322425174"));
            }

            /// <summary>
            /// Builds a localized status line. Trial gives the trial text plus the remaining days,
            /// using a singular resource when exactly 1 day remains, and queries getTrialInfo again
            /// for the number. OK gives the text plus an expired or expiration notice with a
            /// yyyy-MM-dd date compared against local now, or only the text when no date is set.
            /// Expired uses the licence date if set, else the trial date, and with neither only the
            /// expired text. Any other state returns the enum member's name.
            /// </summary>
            internal String getLicenseInfo(SecurityUtilities.ActivationState activationState)
            {
                string result = Enum.GetName(typeof(SecurityUtilities.ActivationState), activationState);
                if (activationState == SecurityUtilities.ActivationState.Trial)
                {
                    result = SPUtils.GetResource(SPContext.Current.Web, "LicenseInfoTrial");
                    int trialRemainingDays = SPUtils.getTrialInfo();
                    if (trialRemainingDays == 1)
                        return result + " " + String.Format(SPUtils.GetResource(SPContext.Current.Web, "LicenseFormTrialInfo1day"), SPUtils.getTrialInfo());
                    else
                        return result + " " + String.Format(SPUtils.GetResource(SPContext.Current.Web, "LicenseFormTrialInfo"), SPUtils.getTrialInfo());
                }
                else if (activationState == SecurityUtilities.ActivationState.OK)
                {
                    result = SPUtils.GetResource(SPContext.Current.Web, "LinceseInfoOK");
                    DateTime expirationDate = SPUtils.getExpirationDate();
                    if (expirationDate != DateTime.MinValue)
                    {
                        if (expirationDate < DateTime.Now)
                            return result + " " + String.Format(SPUtils.GetResource(SPContext.Current.Web, "LicenseFormExpiredInfo"), expirationDate.ToString("yyyy-MM-dd"));
                        else
                            return result + " " + String.Format(SPUtils.GetResource(SPContext.Current.Web, "LicenseFormExpirationInfo"), expirationDate.ToString("yyyy-MM-dd"));
                    }
                }
                else if (activationState == SecurityUtilities.ActivationState.Expired)
                {
                    SecurityUtilities securityUtilities = new SecurityUtilities();
                    DateTime expirationDate = DateTime.MinValue;
                    expirationDate = securityUtilities.GetExpirationDate(SPContext.Current.Web, new Guid("618D6E1E-1AD5-47b1-AE7B-9CA322425174"));
                    if (expirationDate == DateTime.MinValue)
                    {

                        expirationDate = securityUtilities.GetTrialExpirationDate(SPContext.Current.Web, new Guid("618D6E1E-1AD5-47b1-AE7B-9CA322425174"));
                        result = SPUtils.GetResource(SPContext.Current.Web, "LicenseInfoExpired");
                        if (expirationDate != DateTime.MinValue)
                            return result + " " + String.Format(SPUtils.GetResource(SPContext.Current.Web, "LicenseFormTrialExpiredInfo"), expirationDate.ToString("yyyy-MM-dd"));
                    }
                    else
                    {
                        result = SPUtils.GetResource(SPContext.Current.Web, "LicenseInfoExpired");
                        return result + " " + String.Format(SPUtils.GetResource(SPContext.Current.Web, "LicenseFormExpiredInfo"), expirationDate.ToString("yyyy-MM-dd"));
                    }
                }
                return result;
            }

            internal System.Web.UI.Control generateTrialInfoPanel(bool stillActive)
            {
                // The ExpirationInfo resource is a format string whose placeholder receives either
                // the evaluation-version text or the expired-version text.
                System.Web.UI.LiteralControl hl = new LiteralControl
                {
                    Text = String.Format(SPUtils.GetResource(SPContext.Current.Web, "ExpirationInfo"), (stillActive ? SPUtils.GetResource(SPContext.Current.Web, "WebPartEvaluationVersion") : SPUtils.GetResource(SPContext.Current.Web, "WebPartVersionExpired")))
                };
                return hl;
            }

            internal bool getExtendTrialInfo()
            {
                SecurityUtilities securityUtilities = new SecurityUtilities();
                return securityUtilities.GetExtendTrialInfo(SPContext.Current.Web, new Guid("618D6E1E-1AD5-47b1-AE7B-9CA322425174"));
            }
        }

        public static string ReadConfugurationForCKEditro()
        {
            string tabConf = string.Empty;
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        // An SPSite opened inside the elevated delegate carries the elevated
                        // identity, and the using block disposes it.
                        using (SPSite elevatedSite = new SPSite(SPContext.Current.Site.ID))
                        {

                            if (elevatedSite.Features[Constants.CKEDITOR_FEATURE_ID] != null)
                            {
                                string confStr = elevatedSite.Url;
                                tabConf = confStr;
                                int bActivated=0;
                                    string locale = "";
                                    string linkbrowserPath ="";
                                    string configReplace = "";
                                    string configReplaceBasic = "";
                                    string configStr = "";
                                    string configStrIU="";
                                    string configUSERCode = "";

                                // AllWebs creates a new SPWeb object on each pass, which is
                                // disposed at the end of that pass.
                                foreach (SPWeb web in elevatedSite.AllWebs)
                                {
                                    bActivated = (EditorActivatedOnWeb(web) == false ? 0 : 1);
                                    locale = web.Locale.TwoLetterISOLanguageName;
                                    linkbrowserPath = Microsoft.SharePoint.Utilities.SPUrlUtility.CombineUrl(web.Url, "/_layouts/CKEditorForSharePoint/Structure.aspx");
                                    // This listing uses the CONFIG_FULL_CONTENT template, which
                                    // takes only locale and link-browser path and no width.
                                    configReplace = string.Format(Constants.CONFIG_FULL_CONTENT, locale, linkbrowserPath);
                                
                                    configStr = GetEditorConfig(web, Constants.PROPERTY_BAG_CONFIG, Constants.PROPERTY_BAG_CONFIG_SITE);
                                    configStrIU = GetEditorConfig(web, Constants.PROPERTY_BAG_CKFINDER_CONFIG, Constants.PROPERTY_BAG_CKFINDER_CONFIG_SITE);
                                    string webURL = web.ServerRelativeUrl;
                                    if (webURL.EndsWith("/"))
                                        webURL = webURL.Substring(0, webURL.Length - 1);
                                    BuildConfigStringFromXml(configStr, ref configReplace, ref configReplaceBasic);

                                    // Same CKFinder insertion as in ReplaceRTE, applied to the
                                    // full literal only.
                                    if (!string.IsNullOrEmpty(configStrIU))
                                        if (configReplace != null && configReplace != string.Empty)
                                            configReplace = configReplace.Insert(1, string.Format(Constants.CONFIG_REPLACE_CKFINDER, webURL + "/_layouts") + ", ");
                                        else
                                            configReplace = "{ " + string.Format(Constants.CONFIG_REPLACE_CKFINDER, webURL + "/_layouts") + " }";
                                    configUSERCode  = GetCustomConfigStringFromXml(configStr);

                                    configReplace = (!string.IsNullOrEmpty(configReplace)) ? configReplace.Replace("\r", "").Replace("\n", "") : configReplace;
                                    configReplaceBasic = (!string.IsNullOrEmpty(configReplaceBasic)) ? configReplaceBasic.Replace("\r", "").Replace("\n", "") : configReplaceBasic;
                                    configUSERCode = (!string.IsNullOrEmpty(configUSERCode)) ? configUSERCode.Replace("\r", "").Replace("\n", "") : configUSERCode;

                                    tabConf+="!"+bActivated.ToString()+"|"+confStr+"/"+web.Title+"|"+web.Url+"|"+configReplace+"|"+configUSERCode;
                                    web.Dispose();
                                }
                            }
                        }
                    });
            }
            //controlled exception that we shouldn't log in any way
            catch 
            {
            }
            return tabConf;
        }

        /// <summary>
        /// Returns string.Empty when the key is absent; a present key returns its stored value
        /// unchanged.
        /// </summary>
        internal static string GetPropertyBagValue(string strKey, SPWeb web)
        {
            string value = string.Empty;
            if (web.Properties.ContainsKey(strKey))
            {
                value = web.Properties[strKey];
            }
            return value;
        }

        /// <summary>
        /// Adds or overwrites the key, then persists the whole bag with Update.
        /// </summary>
        internal static void SetPropertyBagValue(SPWeb web, string strKey, string newValue)
        {
            if (web.Properties.ContainsKey(strKey))
            {
                web.Properties[strKey] = newValue;
            }
            else
            {
                web.Properties.Add(strKey, newValue);
            }
            web.Properties.Update();
        }

        /// <summary>
        /// An absent key is left alone and nothing is written; a present key is set to null and the
        /// bag persisted.
        /// </summary>
        internal static void DeletePropertyBagValue(SPWeb web, string strKey)
        {
            if (web.Properties.ContainsKey(strKey))
            {
                web.Properties[strKey] = null;
                web.Properties.Update();
            }
        }

        /// <summary>
        /// Reads PROPERTY_BAG_INHERIT + web GUID from the web, where absent or empty means inherit.
        /// When inheriting, it reads sitePropertyName + root web GUID from the root web; otherwise
        /// propertyName + web GUID from the web itself. A missing key gives string.Empty either
        /// way. Convert.ToBoolean throws FormatException for a flag that is not true or false in
        /// some letter case.
        /// </summary>
        public static string GetEditorConfig(SPWeb web, string propertyName, string sitePropertyName)
        {
            string key = Constants.PROPERTY_BAG_INHERIT + web.ID.ToString();
            bool inherit = true;
            string value = GetPropertyBagValue(key, web);
            if (!string.IsNullOrEmpty(value))
                inherit = Convert.ToBoolean(value);	
            string config = "";
            if (!inherit)
            {
                key = propertyName + web.ID.ToString();
                config = GetPropertyBagValue(key, web);
            }
            else
            {
                key = sitePropertyName + web.Site.RootWeb.ID.ToString();
                config = GetPropertyBagValue(key, web.Site.RootWeb);
            }
            return config;
        }

        /// <summary>
        /// Always reads the root web's site-wide key and ignores any inherit flag.
        /// </summary>
        internal static string GetEditorSiteConfig(SPSite site, string sitePropertyName)
        {
            string siteKey = sitePropertyName + site.RootWeb.ID.ToString();
            string configSite = GetPropertyBagValue(siteKey, site.RootWeb);
            return configSite;
        }

        /// <summary>
        /// Uses the same inherit lookup as GetEditorConfig, but one property name serves both the
        /// web key and the root web key. An empty or non-boolean value yields false through
        /// TryParse.
        /// </summary>
        internal static bool GetEditorDebuggerConfig(SPWeb web,string sitePropertyName )
        {
            string key = Constants.PROPERTY_BAG_INHERIT + web.ID.ToString();
            bool inherit = true;
            string value = GetPropertyBagValue(key, web);
            if (!string.IsNullOrEmpty(value))
                inherit = Convert.ToBoolean(value);
            
            string config = string.Empty;
            if (!inherit)
            {
                key = sitePropertyName + web.ID.ToString();
                config = GetPropertyBagValue(key, web);
            }
            else
            {
                key = sitePropertyName + web.Site.RootWeb.ID.ToString();
                config = GetPropertyBagValue(key, web.Site.RootWeb);
            }
            bool result = false;
            Boolean.TryParse(config, out result);
            return result;
        }

        /// <summary>
        /// Tells if the Editor is activated on the given web (enabled at top web and activated by feature 
        /// on the web)
        /// </summary>
        /// <param name="web"></param>
        /// <returns></returns>
        public static bool EditorActivatedOnWeb(SPWeb web)
        {
            // Returns false only when the feature is active on neither the web nor its site.
            // Otherwise the PROPERTY_BAG_STATUS + web GUID flag decides, defaulting to true when
            // unset. A present but non-boolean value makes Convert.ToBoolean throw.
            bool result = true;
            if (web.Features[Constants.CKEDITOR_FEATURE_ID] == null && web.Site.Features[Constants.CKEDITOR_FEATURE_ID] == null)
                return false;
            else
            {
                string key = Constants.PROPERTY_BAG_STATUS + web.ID.ToString();
                string value = GetPropertyBagValue(key, web);
                if (!string.IsNullOrEmpty(value))
                    result = Convert.ToBoolean(value);
            }
            return result;
        }

        /// <summary>
        /// Enables or disables the ribbon on the given web and optionally its subwebs
        /// </summary>
        /// <param name="web">Web on which /subwebs the Editor's activation is going to happen</param>
        /// <param name="newValue">Activation on (true)/Activation off (false)</param>
        /// <param name="inherit">Subwebs are inheriting the activation state yes/no</param>
        public static void EnableRibbon(SPWeb web, bool newValue, bool inherit)
        {
            // Any other farm build returns at once without touching this web or any subweb.
            if (SPFarm.Local.BuildVersion.Major != 14)    // SP 2010 only
            {
                return;
            }
            try
            {
                // The feature with this GUID is activated or deactivated, with force set, only
                // when its current state differs from newValue. Failures are swallowed so the
                // subweb recursion below still runs.
                SPFeature feature = web.Features[new Guid("6ae0c4f9-6f12-4769-8b96-b29f4c2152a9")];
                if (feature == null && newValue)
                    web.Features.Add(new Guid("6ae0c4f9-6f12-4769-8b96-b29f4c2152a9"), true);
                else if (feature != null && newValue == false)
                    web.Features.Remove(new Guid("6ae0c4f9-6f12-4769-8b96-b29f4c2152a9"), true);
            }
            catch (Exception ex)
            {
                //controlled exception that we shouldn't log in any way
            }
            if (inherit)
            {

                // The recursion walks the whole subtree depth first, and each subweb taken from
                // Webs is disposed after its own subtree is done.
                foreach (SPWeb subWeb in web.Webs)
                {
                    EnableRibbon(subWeb, newValue, inherit);
                    subWeb.Dispose();
                }
            }
        }

        /// <summary>
        /// Tells if the current web is enabled editor inherited or web specific
        /// </summary>
        /// <param name="web"></param>
        /// <returns>true or false</returns>
        internal static bool InheritingEnabled(SPWeb web)
        {
            // An absent or empty flag means inheriting (true); otherwise the stored text is
            // converted with Convert.ToBoolean, which throws on a non-boolean value.
            bool result = true;
            string key = Constants.PROPERTY_BAG_INHERIT + web.ID.ToString();
            string value = GetPropertyBagValue(key, web);
            if (!string.IsNullOrEmpty(value))
            {
                if (Convert.ToBoolean(value))
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Turns the XML settings into JavaScript object entries. Each child of the root except
        /// Config that has non-empty text becomes name:value, quoted in single quotes when its type
        /// attribute is 'string' and raw otherwise. All such children except toolbar_basic go to
        /// the full literal. skin, uiColor and toolbar_basic also go to the basic literal,
        /// toolbar_basic under the name toolbar. Malformed XML makes LoadXml throw XmlException to
        /// the caller.
        /// </summary>
        public static void BuildConfigStringFromXml(string userConfigStr, ref string configStr, ref string configStrBasic)
        {
            if (!string.IsNullOrEmpty(userConfigStr))
            {
                string addConfig = "";
                string addConfigBasic = "";
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(userConfigStr);
                XmlElement root = xdoc.DocumentElement;

                foreach (XmlNode member in root.ChildNodes)
                {
                    if ((member.Name != "Config") && (member.InnerText != null) && (member.InnerText != ""))
                    {
                        string type = "";
                        try
                        {
                            // For a child without a type attribute this throws on the null
                            // attribute; the catch leaves type empty, so the value is emitted raw.
                            type = member.Attributes["type"].Value;
                        }
                        catch (Exception e)
                        {
 
                        }
                        if (member.Name != "toolbar_basic")
                        {
                            if (!string.IsNullOrEmpty(addConfig))
                            {
                                addConfig += ",";
                            }
                            if (type == "string")
                                addConfig += string.Format("{0}:'{1}'", member.Name, member.InnerText);
                            else
                                addConfig += string.Format("{0}:{1}", member.Name, member.InnerText);
                        }

                        if ((member.Name == "skin") || (member.Name == "uiColor") || (member.Name == "toolbar_basic"))
                        {
                            string name = member.Name;
                            if (name == "toolbar_basic") name = "toolbar";
                            if (!string.IsNullOrEmpty(addConfigBasic))
                            {
                                addConfigBasic += ",";
                            }
                            if (type == "string")
                                addConfigBasic += string.Format("{0}:'{1}'", name, member.InnerText);
                            else
                                addConfigBasic += string.Format("{0}:{1}", name, member.InnerText);
                        }
                    }
                }

                // New entries follow the existing template text after a comma, and both results
                // are wrapped in braces even when the XML is empty. Example: configStr 'a:1' with
                // <skin type="string">kama</skin> then <height>300</height> gives '{
                // a:1,skin:'kama',height:300 }', and a basic 'a:1' gives '{ a:1,skin:'kama' }'.
                if (!string.IsNullOrEmpty(addConfig))
                    configStr = string.Format("{0},{1}", configStr, addConfig);

                if (!string.IsNullOrEmpty(addConfigBasic))
                    configStrBasic = string.Format("{0},{1}", configStrBasic, addConfigBasic);
            }
            configStr = string.Format("{{ {0} }}", configStr);
            configStrBasic = string.Format("{{ {0} }}", configStrBasic);
        }

        /// <summary>
        /// Empty settings return an empty string without parsing. Otherwise the text is parsed,
        /// which throws on malformed XML, and the path CKEditor/Config is handed to
        /// XmlUtil.GetNodeValue with an empty default.
        /// </summary>
        public static string GetCustomConfigStringFromXml(string userConfigStr)
        {
            string customConfigStr = "";
            if (!string.IsNullOrEmpty(userConfigStr))
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(userConfigStr);
                XmlElement root = xdoc.DocumentElement;

                customConfigStr = XmlUtil.GetNodeValue(xdoc, "CKEditor/Config", "");

            }
            return customConfigStr;
        }

        /// <summary>
        /// Keeps the name when it is free. Otherwise it appends 1, 2, 3 and so on before the
        /// extension until ContainsFile reports no match. Example: with 'a.txt' and 'a1.txt' taken,
        /// the result is 'a2.txt'. The loop has no upper bound.
        /// </summary>
        internal static string GetUniqueFileName(SPFolder folder, string fileName)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(fileName);
            string ext = System.IO.Path.GetExtension(fileName);
            if (ContainsFile(folder, fileName))
            {
                int i = 1;
                while (true)
                {
                    fileName = name + i + ext;
                    if (!ContainsFile(folder, fileName))
                    {
                        return fileName;
                    }
                    i++;
                }
            }
            return fileName;
        }

        /// <summary>
        /// Any exception from the lookup or the Exists check counts as the file being absent.
        /// </summary>
        internal static bool ContainsFile(SPFolder folder, string fileName)
        {
            try
            {
                SPFile file = folder.Files[fileName];
                if (file.Exists)
                    return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Looks up the name in the CKEditor resource file, for example
        /// '$Resources:CKEditor,LicenseInfoTrial', for the web's language.
        /// </summary>
        internal static string GetResource(SPWeb web, string resourceName)
        {
            return SPUtility.GetLocalizedString("$Resources:CKEditor," + resourceName, "CKEditor", web.Language);
        }

        /// <summary>
        /// Each licence wrapper from here on creates a new Licence and forwards to the member of
        /// the same name.
        /// </summary>
        internal static SecurityUtilities.ActivationState getActivationState()
        {
            Licence licence = new Licence();
            return licence.getActivationState();
        }

        internal static int getTrialInfo()
        {
            Licence licence = new Licence();
            return licence.getTrialInfo();
        }

        internal static int getExpirationInfo()
       {
            Licence licence = new Licence();
            return licence.getExpirationInfo();
        }

        internal static DateTime getExpirationDate()
        {
            Licence licence = new Licence();
            return licence.getExpirationDate();
        }

        internal static string getSerialNo()
        {
            Licence licence = new Licence();
            return licence.getSerialNo();
        }

        internal static string getLicenseInfo(SecurityUtilities.ActivationState activationState)
        {
            Licence licence = new Licence();
            return licence.getLicenseInfo(activationState);
        }

        internal static bool getExtendTrialInfo()
        {
            Licence licence = new Licence();
            return licence.getExtendTrialInfo();
        }

        internal static System.Web.UI.Control generateTrialInfoPanel(bool stillActive)
        {
            Licence licence = new Licence();
            return licence.generateTrialInfoPanel(stillActive);
        }

        internal static ProductVersion GetVersionFromXmlNode(XmlNode node)
        {
            // Missing children fall back to an empty name and link, 'stable' for the extra,
            // DateTime.MinValue for the timestamp and 0 for each version part. version_patch maps
            // to Version.Build, matching GetVersionReleaseNode. A non-numeric part or an
            // unparsable timestamp makes the Convert calls throw.
            ProductVersion release = new ProductVersion();
            release.VersionName = XmlUtil.GetNodeValue(node, "name", "");
            release.VersionExtra = XmlUtil.GetNodeValue(node, "version_extra", "stable");
            release.DownloadLink = XmlUtil.GetNodeValue(node, "download_link", "");
            // The MinValue default is written with ToString and parsed back with
            // Convert.ToDateTime, both under the current culture.
            release.Timestamp = Convert.ToDateTime(XmlUtil.GetNodeValue(node, "timestamp", DateTime.MinValue.ToString()));
            release.Version = new Version(Convert.ToInt32(XmlUtil.GetNodeValue(node, "version_major", "0")), Convert.ToInt32(XmlUtil.GetNodeValue(node, "version_minor", "0")), Convert.ToInt32(XmlUtil.GetNodeValue(node, "version_patch", "0")));
            return release;
        }

        internal static XmlNode GetVersionReleaseNode(ProductVersion version)
        {
            // Inverse of GetVersionFromXmlNode: writes the same element names into a new release
            // element, with the timestamp as current-culture text.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<release></release>");
            XmlNode node = doc.DocumentElement;
            XmlUtil.AppendElement(node, "name", version.VersionName);
            XmlUtil.AppendElement(node, "version_major", version.Version.Major.ToString());
            XmlUtil.AppendElement(node, "version_minor", version.Version.Minor.ToString());
            XmlUtil.AppendElement(node, "version_patch", version.Version.Build.ToString());
            XmlUtil.AppendElement(node, "version_extra", version.VersionExtra);
            XmlUtil.AppendElement(node, "download_link", version.DownloadLink);
            XmlUtil.AppendElement(node, "timestamp", version.Timestamp.ToString());
            return node;
        }

        internal static ProductVersion GetCurrentVersion()
        {
            ProductVersion release = null;
            try
            {
                // Downloads Version.xml from the current web's _layouts folder with the default
                // credentials of the running context. XmlResolver is null, so the document
                // resolves no external resources. Any failure returns null.
                WebClient wc = new WebClient();
                wc.Credentials = CredentialCache.DefaultCredentials;
                Stream versionStream = wc.OpenRead(Microsoft.SharePoint.Utilities.SPUrlUtility.CombineUrl(SPContext.Current.Web.Url, "/_layouts/CKEditorForSharePoint/Version.xml"));
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(versionStream);
                versionStream.Close();
                wc.Dispose();
                XmlElement root = doc.DocumentElement;
                release = GetVersionFromXmlNode(root);
            }
            catch
           {
           }
            return release;
        }

        internal static ProductVersion GetVersionFromPropertyBag()
        {
            // Reads the cached release XML from the elevated root web's PROPERTY_BAG_VERSION key.
            // A missing value or a parse failure leaves an empty ProductVersion rather than null.
            ProductVersion release = new ProductVersion();
            using (SPSite webSite = SpSecurityHelper.GetElevatedSite(SPContext.Current.Site))
            {
                using (SPWeb web = webSite.RootWeb)
                {
                    try
                    {
                        string stringVersion = SPUtils.GetPropertyBagValue(Constants.PROPERTY_BAG_VERSION, web);
                        if (!String.IsNullOrEmpty(stringVersion))
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(stringVersion);
                            XmlNode node = doc.DocumentElement;
                            release = GetVersionFromXmlNode(node);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return release;
        }

        internal static ProductVersion CheckForNewVersion()
        {
            // Picks the newest of three sources using CompareTo: the installed Version.xml, the
            // cached property-bag release and the remote release feed for farm builds 12 and 14;
            // other builds read no feed. Feed entries are scanned in order, and the scan stops at
            // the first entry that compares equal to or greater than the best so far; a greater
            // entry replaces it. For example, if the first entry compares lower and the second
            // higher, the second is returned.
            ProductVersion CurrentRelease = GetCurrentVersion();
            ProductVersion PropertyBagRelease = GetVersionFromPropertyBag();
            ProductVersion LastRelease = CurrentRelease;
            if (PropertyBagRelease.CompareTo(LastRelease) > 0)
                LastRelease = PropertyBagRelease;
            try
            {
                WebClient wc = new WebClient();
                Stream xmlStream = null;
                try
                {
                    if (SPFarm.Local.BuildVersion.Major == 12)
                        xmlStream = wc.OpenRead(Constants.VERSION_URL_SP2007);
                    else if (SPFarm.Local.BuildVersion.Major == 14)
                        xmlStream = wc.OpenRead(Constants.VERSION_URL_SP2010);
                }
                catch 
                {
                }

                if (xmlStream != null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(xmlStream);
                    xmlStream.Close();
                    // Only direct 'release' children of the 'releases' node under the document
                    // root are considered.
                    XmlNode node = doc.DocumentElement.SelectSingleNode("releases");
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        if (childNode.Name == "release")
                        {
                            ProductVersion version = GetVersionFromXmlNode(childNode);
                            if (version.CompareTo(LastRelease) == 0)
                            {
                                // this is last release, no need to check anything else
                                break;
                            }
                            else if (version.CompareTo(LastRelease) > 0)
                            {
                                // this is new last release, not checking anything else
                                LastRelease = version;
                                break;
                            }
                            // otherwise (version.CompareTo(lastRelease) < 0) we're checking next version
                        }
                    }
                }
                wc.Dispose();

                using (SPSite webSite = SpSecurityHelper.GetElevatedSite(SPContext.Current.Site))
                {
                    using (SPWeb web = webSite.RootWeb)
                    {
                        // AllowUnsafeUpdates lets the property-bag update go through on this
                        // request. Timestamp is set on the returned object itself, so callers see
                        // the time of this check.
                        web.AllowUnsafeUpdates = true;
                        LastRelease.Timestamp = DateTime.Now;
                        XmlNode node = SPUtils.GetVersionReleaseNode(LastRelease);
                        SPUtils.SetPropertyBagValue(web, Constants.PROPERTY_BAG_VERSION, node.OuterXml);
                    }
                }
            }
            catch
            {
            }
            return LastRelease;
        }
    }
}
