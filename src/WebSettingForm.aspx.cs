/*
 * Edits the editor and file-browser settings of a SharePoint site collection or of a single web,
 * chosen by the Scope query value. OnLoad localises the form. On the first request it reads the
 * stored XML settings from the property bag into text boxes, dropdowns and dynamically built table
 * rows. On postback it rebuilds those rows from row counters kept in ViewState, so their posted
 * values and button events survive. CmdOK_OnClick serialises the form back to XML and writes it
 * under property-bag keys suffixed with a web ID, then redirects to the settings page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Xml;
using System.ComponentModel;

namespace CKEditorForSharePoint
{
    /// <summary>
    /// ASP.NET assigns each protected control field the page control whose ID equals the field
    /// name, so a field and its control ID must stay equal. SetVisibility also looks up add buttons
    /// by the name pattern "btnAdd" plus table ID, as in btnAddtblFontNames.
    /// </summary>
    public class WebSettingsForm : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        #region Controls

        /// <summary>
        /// Reaches this class only as a field; no handler for it is attached in this class.
        /// </summary>
        protected Button btnCancel;
        protected Button btnOK;
        protected Button btnResetSettings;
        protected Button btnLoadSettings;
        
		protected RadioButton radEnableFunctionYes;
        protected RadioButton radEnableFunctionNo;

        protected RadioButton radInheritYes;
        protected RadioButton radInheritNo;

        protected TextBox tbConfig;
        protected TextBox tbFontSizes;
        protected TextBox tbFormats;
        protected TextBox tbUIColor;
        protected TextBox tbToolbar;
        protected RegularExpressionValidator tbToolbarValidator;
        protected Button btnToolbarDelete;
        protected TextBox tbToolbarBasic;
        protected RegularExpressionValidator tbToolbarBasicValidator;
        protected Button btnToolbarBasicDelete;
        protected CheckBox cbPlainText;
        protected DropDownList ddlSkin;
        /// <summary>
        /// The three add buttons follow the "btnAdd" + table ID naming that SetVisibility searches
        /// for when it shows or hides the add button of a dynamic table.
        /// </summary>
        protected Button btnAddtblContentsCss;
        protected Button btnAddtblExtraPlugins;
        protected Button btnAddtblFontNames;

        protected Label lblLicenseStatus;
        protected Label lblVersionInfo;
        protected Label lblNewVersionInfo;

        protected InputFormSection ifsEditorEnabled;
        protected InputFormControl ifcEditorEnabled;

        protected InputFormSection ifsEditorInherit;
        protected InputFormControl ifcEditorInherit;

        protected InputFormSection ifsEditorConfig;
        protected InputFormControl ifcToolbar;
        protected InputFormControl ifcToolbarBasic;
        protected InputFormControl ifcContentsCss;
        protected InputFormControl ifcExtraPlugins;
        protected InputFormControl ifcFonts;
        protected InputFormControl ifcFontSizes;
        protected InputFormControl ifcFormats;
        protected InputFormControl ifcStyles;
        protected InputFormControl ifcPlainText;
        protected InputFormControl ifcUIColor;
        protected InputFormControl ifcSkin;
        protected InputFormControl ifcTemplateFiles;
        protected InputFormControl ifcConfig;
        
        /// <summary>
        /// The five tables hold rows that are created in code. Their IDs are the keys of the three
        /// control dictionaries below, and they are prefixes of every generated row, textbox and
        /// button ID.
        /// </summary>
        protected Table tblFontNames;
        protected Table tblExtraPlugins;
        protected Table tblContentsCss;
        protected Table tblTemplateFiles;
        protected Table tblStyles;

        protected InputFormSection ifsFinderEnabled;
        protected InputFormControl ifcFinderEnabled;
        protected RadioButton radEnableCKFinderYes;
        protected RadioButton radEnableCKFinderNo;

        protected InputFormSection ifsFinderSettings;
        protected InputFormControl ifcCKFinderWebUrl;
        protected InputFormControl ifcCKFinderListUrl;

        /// <summary>
        /// Web dropdown values are server-relative web URLs. List dropdown values are
        /// picture-library root folder URLs. Each is filled in GetFinderConfig, and the list
        /// dropdown is also refilled in ddlFinderWebUrl_SelectedIndexChanged.
        /// </summary>
        protected DropDownList ddlFinderWebUrl;
        protected DropDownList ddlFinderListUrl;
        protected RequiredFieldValidator ddlFinderWebUrlValidator;
        protected RequiredFieldValidator ddlFinderListUrlValidator;

        protected InputFormSection ifsDebugger;
        protected InputFormControl ifcDebugger;
        protected CheckBox cbDebugger;

        protected InputFormSection ifsLicense;
        protected InputFormControl ifcLicense;

        protected InputFormSection ifsVersion;
        protected InputFormControl ifcVersion;

        #endregion

        /// <summary>
        /// Set in OnLoad from a resource that depends on the scope. For List scope neither branch
        /// runs, so PageTitle and PageTitleInArea stay empty.
        /// </summary>
        protected string PageTitle = "";
        protected string PageTitleInArea = "";
        protected string PageDescription = "";
        protected string LicenseStatus = "";

        protected bool webFeatureEnabled = false;
        protected bool listFeatureEnabled = false;

        /// <summary>
        /// Defaults of true only matter for Site scope. OnLoad overwrites both flags from the web
        /// only when the scope is not Site, and only on the first request.
        /// </summary>
        protected bool editorEnabled = true;
        protected bool inheritingEnabled = true;

        /// <summary>
        /// Set by GetFinderConfig: true when a non-empty finder XML string parsed, false when the
        /// string was empty. A parse failure leaves the previous value in place.
        /// </summary>
        protected bool finderEnabled = false;

        /// <summary>
        /// Maps a table ID to the ViewState key that counts its rows. These tables hold plain rows
        /// (textbox and delete button). The counter is the index the next added row gets, so
        /// deleted rows, which are only hidden, still count.
        /// </summary>
        private Dictionary<string, string> controlsDictionary;
        /// <summary>
        /// Same mapping for tables whose rows carry an upload button next to the delete button. The
        /// ViewState key string is used exactly as written, so any other reader must use the same
        /// spelling.
        /// </summary>
        private Dictionary<string, string> fileDicControlsDictionary;
        /// <summary>
        /// Same mapping for tables that always hold a single row with a textbox and an upload
        /// button. Their counter is set to 1 on first load and never changes, so that row always
        /// has index 1.
        /// </summary>
        private Dictionary<string, string> fileControlsDictionary;

        /// <summary>
        /// Holds the current web's ID as a string. It is appended to per-web property-bag keys in
        /// CmdOK_OnClick and inserted into the listedit.aspx redirect URL for List scope.
        /// </summary>
        private string currentID = "";
        /// <summary>
        /// True only when the editor is switched on and not inherited. OnLoad computes it, and
        /// OnPreRender uses it to lock or unlock the dynamic tables in Web scope.
        /// </summary>
        private bool fieldsEnabled = false;
        /// <summary>
        /// Defaults to Site when the Scope query value is absent. The value drives which
        /// property-bag store is read and written and which sections are shown.
        /// </summary>
        protected SettingsScope settingsScope = SettingsScope.Site;

        #region Base Events

        protected override void OnLoad(EventArgs ea)
        {
            // Enum.Parse is case-insensitive here, so "web" or "WEB" both give SettingsScope.Web.
            // A value that names no member throws, and nothing in this method catches it.
            if (this.Page.Request.QueryString["Scope"] != null)
            {
                settingsScope = (SettingsScope)System.Enum.Parse(settingsScope.GetType(), this.Page.Request.QueryString["Scope"].ToString(), true);
            }

            if (settingsScope == SettingsScope.Web)
                PageTitle = SPUtils.GetResource(SPContext.Current.Web, "WebSettingsFormTitleSite");
            else if (settingsScope == SettingsScope.Site)
                PageTitle = SPUtils.GetResource(SPContext.Current.Web, "WebSettingsFormTitleSiteCollection");

            #region Events

            // Each confirm text comes from a resource and is placed inside a JavaScript string. If
            // the user cancels the dialog, the handler returns false and the postback for that
            // button is suppressed.
            this.btnToolbarDelete.Attributes.Add("onclick", "javascript:if(confirm('" + SPUtils.GetResource(this.Web, "SettingsFormResetToolbarConfirmQuestion") +" ')== false) return false;");
            this.btnToolbarBasicDelete.Attributes.Add("onclick", "javascript:if(confirm('" + SPUtils.GetResource(this.Web, "SettingsFormResetToolbarConfirmQuestion") + " ')== false) return false;");
            this.btnResetSettings.Attributes.Add("onclick", "javascript:if(confirm('" + SPUtils.GetResource(this.Web, "SettingsFormResetAllSettingsConfirmQuestion") + "')== false) return false;");
            this.btnLoadSettings.Attributes.Add("onclick", "javascript:if(confirm('" + SPUtils.GetResource(this.Web, "SettingsFormLeadSettingsConfirmQuestion") + "')== false) return false;");
            // Handlers are attached during Load on every request. ASP.NET raises change events
            // after Load, so handlers added here still fire for the current postback.
            this.ddlFinderWebUrl.SelectedIndexChanged += new EventHandler(this.ddlFinderWebUrl_SelectedIndexChanged);
            this.radEnableFunctionYes.CheckedChanged += new EventHandler(this.radEnableFunctionYes_CheckedChanged);
            this.radInheritYes.CheckedChanged += new EventHandler(this.radInheritYes_CheckedChanged);
            this.radInheritNo.CheckedChanged += new EventHandler(this.radInheritNo_CheckedChanged);
            this.radEnableCKFinderYes.CheckedChanged += new EventHandler(this.radEnableCKFinderYes_CheckedChanged);
            this.radEnableCKFinderNo.CheckedChanged += new EventHandler(this.radEnableCKFinderNo_CheckedChanged);

            #endregion

            // Accepts an outer bracketed list of items. Each item is either an inner bracketed
            // list of quoted word tokens or "-", or a quoted "/". The closing quote must match the
            // opening one through the back-reference, and commas are optional. For example,
            // "[['Bold','Italic','-','Link'],'/',['Source']]" passes, while "[Bold]" fails because
            // the token is not quoted.
            this.tbToolbarValidator.ValidationExpression = "^\\s*\\[(?:\\s*(?:\\[(?:\\s*(['\"])(?:\\w+|-)\\1\\s*[,]?\\s*)+\\]|(['\"])\\/\\2)\\s*[,]?\\s*)+\\]\\s*$";
            this.tbToolbarBasicValidator.ValidationExpression = "^\\s*\\[(?:\\s*(?:\\[(?:\\s*(['\"])(?:\\w+|-)\\1\\s*[,]?\\s*)+\\]|(['\"])\\/\\2)\\s*[,]?\\s*)+\\]\\s*$";

            //Labels setzen
            #region Labels

            PageTitleInArea = PageTitle;
            // Every label, title and button text below is looked up by resource key on the current
            // web, so the form shows no fixed UI strings besides these keys.
            PageDescription = "";

            this.ifsEditorEnabled.Title = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormEditorEnabledTitle"); 
            this.ifsEditorEnabled.Description = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormEditorEnabledDescription");
            this.ifcEditorEnabled.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormEditorEnabledLabelText");
            this.radEnableFunctionYes.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonYes");
            this.radEnableFunctionNo.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonNo");

            this.ifsEditorInherit.Title = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormEditorInheritTitle");
            this.ifsEditorInherit.Description = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormEditorInheritDescription");
            this.ifcEditorInherit.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormEditorInheritLabelText");
            this.radInheritYes.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonYes");
            this.radInheritNo.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonNo"); ;

            this.ifsEditorConfig.Title = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormEditorConfigTitle");
            this.ifsEditorConfig.Description = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormEditorConfigDescription");

            this.ifcToolbar.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormToolbarLabelText");
            this.tbToolbarValidator.ErrorMessage = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormToolbarValidator");
            this.btnToolbarDelete.Text = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormToolbarResetButton");

            this.ifcToolbarBasic.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormToolbarBasicLabelText");
            this.tbToolbarBasicValidator.ErrorMessage = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormToolbarBasicValidator");
            this.btnToolbarBasicDelete.Text = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormToolbarBasicResetButton");

            this.ifcContentsCss.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormContentsCssLabelText");
            this.btnAddtblContentsCss.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonAdd");

            this.ifcExtraPlugins.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormExtraPluginsLabelText");
            this.btnAddtblExtraPlugins.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonAdd");

            this.ifcFonts.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFontsLabelText");
            this.btnAddtblFontNames.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonAdd");

            this.ifcFontSizes.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFontSizesLabelText");
            this.ifcFormats.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFormatsLabelText");
            this.ifcStyles.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormStylesLabelText");
            this.ifcPlainText.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormPlainTextLabelText");
            this.ifcUIColor.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormUIColorLabelText");
            this.ifcSkin.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormSkinLabelText");
            this.ifcTemplateFiles.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormTemplateFilesLabelText");
            this.ifcConfig.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormCustomConfigLabelText");

            this.ifsFinderEnabled.Title = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFinderEnabledTitle");
            this.ifsFinderEnabled.Description = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFinderEnabledDescription");
            this.ifcFinderEnabled.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFinderEnabledLabelText");
            this.radEnableCKFinderYes.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonYes");
            this.radEnableCKFinderNo.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonNo");

            this.ifsFinderSettings.Title = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFinderSettingsTitle");
            this.ifsFinderSettings.Description = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFinderSettingsDescription");
            this.ifcCKFinderWebUrl.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFinderWebUrl");
            this.ddlFinderWebUrlValidator.ErrorMessage = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFinderWebUrlRequiredValidator");
            this.ddlFinderListUrlValidator.ErrorMessage = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFinderListUrlRequiredValidator");
            this.ifcCKFinderListUrl.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormFinderListUrl");

            this.ifsVersion.Title = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormVersionTitle");
            
            this.ifsDebugger.Title = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormDebuggerTitle");
            this.ifcDebugger.LabelText = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormDebuggerLabel");

            this.ifsLicense.Title = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormLicenseTitle");

            this.btnResetSettings.Text = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormButtonResetAllSettings");
            this.btnLoadSettings.Text = SPUtils.GetResource(SPContext.Current.Web, "SettingsFormButtonLoadSettings");
            this.btnOK.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonOK");
            this.btnCancel.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonCancel");

            #endregion

            // Alle Control-ID's der Tables mit den jeweiligen ViewState-Eigenschaften
            this.controlsDictionary = new Dictionary<string, string>();
            // The key is the table's control ID, which FindControlRecursive searches for later.
            // The value is the ViewState key of that table's row counter.
            this.controlsDictionary.Add(this.tblFontNames.ID, "NumControlsFontNames");
            this.controlsDictionary.Add(this.tblExtraPlugins.ID, "NumControlsExtraPlugins");

            // The content CSS table is kept apart from the plain dictionaries because its rows are
            // built with CreateFileDicControl, which adds an upload button.
            this.fileDicControlsDictionary = new Dictionary<string, string>();
            this.fileDicControlsDictionary.Add(this.tblContentsCss.ID, "NumContolsContentsCss");

            // Template files and styles hold exactly one file row each.
            // RecreateControlsAfterPostBack and CreateFileTable therefore never loop over a count
            // for them.
            this.fileControlsDictionary = new Dictionary<string, string>();
            this.fileControlsDictionary.Add(this.tblTemplateFiles.ID, "NumControlsTemplateFiles");
            this.fileControlsDictionary.Add(this.tblStyles.ID, "NumControlsStyles");

            // Aktuelle Instanz holen - Web, List, ...
            this.currentID = SPContext.Current.Web.ID.ToString();

            #region Initialisieren

            // Aufrufe beim ersten Laden
            if (!this.Page.IsPostBack)
            {
                // Alle ViewState-Eigenschaften auf 0 setzen - Anzahl der enthaltenden Control
                foreach (string ctrlViewState in this.controlsDictionary.Values)
                {
                    // On first load the dictionary tables start empty. Their counters only grow
                    // when GetEditorConfig fills rows or an add button is clicked.
                    this.ViewState[ctrlViewState] = 0;
                }
                foreach (string ctrlViewState in this.fileDicControlsDictionary.Values)
                {
                    this.ViewState[ctrlViewState] = 0;
                }

                // Alle ViewState-Eigenschaften auf 1 setzen - Anzahl der enthaltenden Control
                foreach (string ctrlViewState in this.fileControlsDictionary.Values)
                {
                    // Set to 1, not 0, because CreateFileTable always builds exactly one row and
                    // reads this counter as that row's index.
                    this.ViewState[ctrlViewState] = 1;
                }

                // Versuchen die Activation-Summary Daten zu laden
                try
                {
                    // Any failure reading the activation or licence state is swallowed, and the
                    // licence label keeps its default text.
                    SecurityUtilities.ActivationState state = SPUtils.getActivationState();
                    this.lblLicenseStatus.Text = SPUtils.getLicenseInfo(state);
                }
                catch { }

                // Version und Update Info füllen
                try
                {
                    ProductVersion current = SPUtils.GetCurrentVersion();
                    this.lblVersionInfo.Text = current.VersionName;

                    // The property bag caches the last known release information with a timestamp.
                    ProductVersion propBagVersion = SPUtils.GetVersionFromPropertyBag();

                    ProductVersion newVersion = new ProductVersion();
                    // The cached data counts as fresh for one hour. For example, a timestamp of
                    // 10:00 means a remote check is made only after 11:00. Otherwise newVersion
                    // stays a default ProductVersion.
                    if (propBagVersion.Timestamp.AddHours(1) < DateTime.Now)
                    {
                        newVersion = SPUtils.CheckForNewVersion();
                    }

                    // Wenn die Werte in der PropertyBag neuer sind, als die ermittelten Informationen
                    if (propBagVersion.CompareTo(newVersion) > 0)
                        newVersion = propBagVersion;

                    // Whichever of the cached and checked versions CompareTo ranks higher is used.
                    // The notice appears only when that version ranks above the installed one. Any
                    // exception on this path hides the notice silently.
                    if (newVersion.CompareTo(current) > 0)
                    {
                        // Builds a link with a blank target from the version's download link and
                        // name. The notice is only set on the first request, so it is not re-added
                        // on postbacks.
                        this.lblNewVersionInfo.Text = String.Format(@"({0} <a href=""{1}"" target=""_blank"">{2}</a>)", SPUtils.GetResource(SPContext.Current.Web, "SettingsFormNewVersionInfo"), newVersion.DownloadLink, newVersion.VersionName);
                    }
                }
                catch { }
            }
            // Aufrufe bei einem Postback
            else
            {
                // Posted values of the radio buttons are already loaded at this point, so Checked
                // reflects the user's choice. A web that was not yet active but now posts Yes
                // reloads the dynamic tables from the stored configuration. Every other case
                // rebuilds them from the ViewState counters.
                if (!(SPUtils.EditorActivatedOnWeb(SPContext.Current.Web)))
                {
                    // ReFillControlsAfterPostBack clears each table and re-creates its rows from
                    // the stored XML. Unsaved edits in those rows are therefore replaced by stored
                    // values.
                    if (this.radEnableFunctionYes.Checked == true)
                        this.ReFillControlsAfterPostBack();
                    else
                        this.RecreateControlsAfterPostBack();
                }
                else
                {
                    // ControlCollection aus dem ViewState generieren
                    this.RecreateControlsAfterPostBack();
                }
            }

            #endregion

            #region Neu Initialisieren

            // Wenn nicht beim ersten Laden
            if (!(this.Page.IsPostBack))
            {
                // Wenn Scope nicht Site
                if (!(settingsScope == SettingsScope.Site))
                {
                    // Daten holen
                    this.editorEnabled = SPUtils.EditorActivatedOnWeb(SPContext.Current.Web);
                    // Both flags come from the web's stored state and are mirrored into the Yes/No
                    // radio pairs. Exactly one button of each pair ends up checked.
                    this.inheritingEnabled = SPUtils.InheritingEnabled(SPContext.Current.Web);

                    // Daten einsetzen
                    if (this.editorEnabled == true)
                    {
                        this.radEnableFunctionYes.Checked = true;
                        this.radEnableFunctionNo.Checked = false;
                    }
                    else
                    {
                        this.radEnableFunctionNo.Checked = true;
                        this.radEnableFunctionYes.Checked = false;
                    }

                    if (this.inheritingEnabled == true)
                    {
                        this.radInheritYes.Checked = true;
                        this.radInheritNo.Checked = false;
                    }
                    else
                    {
                        this.radInheritNo.Checked = true;
                        this.radInheritYes.Checked = false;
                    }
                }

                // Daten des Editors holen
                string editorConfigString = "";
                string finderConfigString = "";
                // Declared but never assigned or read in this method.
                string editorInfoConfigString = string.Empty;

                // Site scope reads only the site-collection keys. Other scopes pass both the web
                // key and the site key to GetEditorConfig, which uses them as a web value and a
                // site value.
                if (settingsScope == SettingsScope.Site)
                {
                    // The debugger flag for Site scope is read from the root web, matching where
                    // CmdOK_OnClick writes it for that scope.
                    editorConfigString = SPUtils.GetEditorSiteConfig(SPContext.Current.Site, Constants.PROPERTY_BAG_CONFIG_SITE);
                    finderConfigString = SPUtils.GetEditorSiteConfig(SPContext.Current.Site, Constants.PROPERTY_BAG_CKFINDER_CONFIG_SITE);
                    this.cbDebugger.Checked = SPUtils.GetEditorDebuggerConfig(SPContext.Current.Site.RootWeb, Constants.PROPERTY_BAG_DEBUGGER);
                }
                else
                {
                    editorConfigString = SPUtils.GetEditorConfig(SPContext.Current.Web, Constants.PROPERTY_BAG_CONFIG, Constants.PROPERTY_BAG_CONFIG_SITE);
                    finderConfigString = SPUtils.GetEditorConfig(SPContext.Current.Web, Constants.PROPERTY_BAG_CKFINDER_CONFIG, Constants.PROPERTY_BAG_CKFINDER_CONFIG_SITE);
                    this.cbDebugger.Checked = SPUtils.GetEditorDebuggerConfig(SPContext.Current.Web, Constants.PROPERTY_BAG_DEBUGGER);
                }

                // Daten des Editors einsetzen
                GetEditorConfig(editorConfigString);

                // Daten des Finders holen
                GetFinderConfig(finderConfigString);
            }

            // Wenn die Funktion für diese Web oder Liste aktiv ist
            if (this.radEnableFunctionYes.Checked == true)
            {
                // The inherit, config and finder sections are visible only while the editor is
                // switched on. The finder settings section additionally requires the finder Yes
                // radio.
                this.ifsEditorInherit.Visible = true;
                this.ifsEditorConfig.Visible = true;
                this.ifsFinderEnabled.Visible = true;
                if (this.radEnableCKFinderYes.Checked == true)
                    this.ifsFinderSettings.Visible = true;
                else
                    this.ifsFinderSettings.Visible = false;
            }
            else
            {
                this.ifsEditorInherit.Visible = false;
                this.ifsEditorConfig.Visible = false;
                this.ifsFinderEnabled.Visible = false;
                this.ifsFinderSettings.Visible = false;
            }

            // Wenn die Felder editierbar sein müssen
            this.fieldsEnabled = false;
            // Example: editor Yes and inherit No make the fields editable. Editor Yes with inherit
            // Yes, or editor No, leave them read-only and show the inherited or default values.
            if (this.radEnableFunctionYes.Checked == true && (this.radInheritYes.Checked == false))
            {
                this.fieldsEnabled = true;
            }

            //Controls setzen
            this.tbFontSizes.Enabled = this.fieldsEnabled;
            // Every static input, the finder radios and both bulk buttons follow fieldsEnabled.
            // The dynamic table rows are handled separately in OnPreRender.
            this.tbFormats.Enabled = this.fieldsEnabled;
            this.tbToolbar.Enabled = this.fieldsEnabled;
            this.tbToolbarBasic.Enabled = this.fieldsEnabled;
            this.btnToolbarDelete.Enabled = this.fieldsEnabled;
            this.btnToolbarBasicDelete.Enabled = this.fieldsEnabled;
            this.cbPlainText.Enabled = this.fieldsEnabled;
            this.tbUIColor.Enabled = this.fieldsEnabled;
            this.ddlSkin.Enabled = this.fieldsEnabled;
            this.tbConfig.Enabled = this.fieldsEnabled;
            this.ddlFinderWebUrl.Enabled = this.fieldsEnabled;
            this.ddlFinderListUrl.Enabled = this.fieldsEnabled;
            this.radEnableCKFinderYes.Enabled = this.fieldsEnabled;
            this.radEnableCKFinderNo.Enabled = this.fieldsEnabled;
            this.cbDebugger.Enabled = this.fieldsEnabled;

            this.btnLoadSettings.Enabled = this.fieldsEnabled;
            this.btnResetSettings.Enabled = this.fieldsEnabled;

            // Wenn Scope Site
            if (settingsScope == SettingsScope.Site)
            {
                // Controls setzen
                this.ifsEditorEnabled.Visible = false;
                // Site scope has no parent to inherit from. It hides the enable and inherit
                // sections and the load-from-site button. It then unlocks every field below
                // regardless of fieldsEnabled, which was computed from radio buttons that are
                // hidden here.
                this.ifsEditorInherit.Visible = false;
                this.btnLoadSettings.Visible = false;
                this.ifsEditorConfig.Visible = true;

                this.ifsFinderEnabled.Visible = true;
                if (this.radEnableCKFinderYes.Checked == true)
                    this.ifsFinderSettings.Visible = true;

                // Einstellungen setzen
                this.tbConfig.Enabled = true;

                // The reset button is re-enabled but the load button stays hidden, because loading
                // site settings into the site form itself would do nothing.
                this.radEnableCKFinderYes.Enabled = true;
                this.radEnableCKFinderNo.Enabled = true;
                this.ddlFinderWebUrl.Enabled = true;
                this.ddlFinderListUrl.Enabled = true;

                this.tbFontSizes.Enabled = true;
                this.tbFormats.Enabled = true;
                this.tbToolbar.Enabled = true;
                this.btnToolbarDelete.Enabled = true;
                this.tbToolbarBasic.Enabled = true;
                this.btnToolbarBasicDelete.Enabled = true;
                this.tbUIColor.Enabled = true;
                this.ddlSkin.Enabled = true;
                this.cbPlainText.Enabled = true;

                this.btnResetSettings.Enabled = true;

                // After this block every static input is editable in Site scope. OnPreRender
                // leaves the dynamic tables unlocked too, because it only locks them in Web scope.
                this.cbDebugger.Enabled = true;
            }

            #endregion
        }

		
        /// <summary>
        /// Adds nothing to the base behaviour. The dynamic rows are rebuilt in OnLoad, not here.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        /// <summary>
        /// Runs after all postback events, so the rows added or re-created by event handlers are
        /// included. Only Web scope locks the tables. Site and other scopes leave the rows as
        /// created.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (settingsScope == SettingsScope.Web)
            {
                // Alle Dynamischen Controls locken
                foreach (string tableName in this.controlsDictionary.Keys)
                {
                    // The table IDs are keys of the dictionary. The cast assumes the lookup finds
                    // a Table; a null result would fail inside SetVisibility.
                    Table tbl = (Table)this.FindControlRecursive(this.Page, tableName);
                    SetVisibility(tbl, fieldsEnabled);
                }

                // Alle Dynamischen Finder Controls locken
                foreach (string tableName in this.fileDicControlsDictionary.Keys)
                {
                    Table tbl = (Table)this.FindControlRecursive(this.Page, tableName);
                    SetVisibility(tbl, fieldsEnabled);
                }

                // Alle Dynamischen File Controls locken
                foreach (string tableName in this.fileControlsDictionary.Keys)
                {
                    Table tbl = (Table)this.FindControlRecursive(this.Page, tableName);
                    SetVisibility(tbl, fieldsEnabled);
                }
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Erstellt das XML für die Einstellungen des Editors
        /// </summary>
        /// <returns>Erzeugter XML-String</returns>
        private string CreateEditorConfigXml()
        {
            // Builds the root element, then one child per setting in a fixed order. Each child
            // except Config gets a type attribute of array, string or boolean. GetEditorConfig
            // reads the same element paths back.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8"" ?><CKEditor></CKEditor>");
            XmlNode ckeditor = doc.DocumentElement;
            
            // contentsCss
            XmlNode node = XmlUtil.AppendElement(ckeditor, "contentsCss", CreateConfigString(this.tblContentsCss, true, "", null));
            // Content CSS is quoted and bracketed, for example "['/a.css','/b.css']".
            // CreateFileDicTable strips the brackets and quotes again on load.
            XmlAttribute xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "array";
            node.Attributes.Append(xmlAttr);

            // extraPlugins
            node = XmlUtil.AppendElement(ckeditor, "extraPlugins", CreateConfigString(this.tblExtraPlugins, false, ",", null));
            // Example: plugins "a" and "b" become "a,b", the same separator CreateDicTable splits
            // on.
            xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "string";
            node.Attributes.Append(xmlAttr);

            // font_names
            node = XmlUtil.AppendElement(ckeditor, "font_names", CreateConfigString(this.tblFontNames, false, ";", new string[] { "'", "\"", ";" }));
            // Quotes and semicolons are removed from each font name before joining with ";". A
            // name can then never add an extra entry when CreateDicTable splits on ";" later.
            xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "string";
            node.Attributes.Append(xmlAttr);

            // stylesSet
            string styles = CreateConfigString(this.tblStyles, false, "", null);
            // The "default:" prefix is added only when a styles value exists, so an empty table
            // stores an empty element. CreateFileTable removes the prefix again when loading.
            if (!string.IsNullOrEmpty(styles))
                styles = "default:" + styles;
            node = XmlUtil.AppendElement(ckeditor, "stylesSet", styles);
            xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "string";
            node.Attributes.Append(xmlAttr);

            // fontSize_sizes
            node = XmlUtil.AppendElement(ckeditor, "fontSize_sizes", this.tbFontSizes.Text.Replace("<", "").Replace(">", "").Replace("'", "").Replace("\"", ""));
            // Angle brackets and both quote styles are stripped from the free text. Semicolons
            // stay, because font sizes are usually semicolon-separated lists.
            xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "string";
            node.Attributes.Append(xmlAttr);

            // format_tags
            node = XmlUtil.AppendElement(ckeditor, "format_tags", this.tbFormats.Text.Replace("<", "").Replace(">", "").Replace("'", "").Replace("\"", ""));
            xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "string";
            node.Attributes.Append(xmlAttr);

            // toolbar
            node = XmlUtil.AppendElement(ckeditor, "toolbar", this.tbToolbar.Text.Replace("<", "").Replace(">", ""));
            // Only angle brackets are removed, because the toolbar value relies on quotes and
            // brackets. The regular-expression validators check that shape on the client.
            xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "array";
            node.Attributes.Append(xmlAttr);

            // toolbar_basic
            node = XmlUtil.AppendElement(ckeditor, "toolbar_basic", this.tbToolbarBasic.Text.Replace("<", "").Replace(">", ""));
            xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "array";
            node.Attributes.Append(xmlAttr);

            // forcePasteAsPlainText
            if (this.cbPlainText.Checked == true)
            {
                // The element is written only when the box is checked. On load a missing element
                // falls back to "false", so unchecking is stored as absence.
                node = XmlUtil.AppendElement(ckeditor, "forcePasteAsPlainText", "true");
                xmlAttr = doc.CreateAttribute("type");
                xmlAttr.Value = "boolean";
                node.Attributes.Append(xmlAttr);
            }

            // uiColor
            node = XmlUtil.AppendElement(ckeditor, "uiColor", this.tbUIColor.Text.Replace("<", "").Replace(">", "").Replace("'", "").Replace("\"","").Replace(";",""));
            // UI colour loses semicolons too, unlike the font sizes and formats fields.
            xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "string";
            node.Attributes.Append(xmlAttr);

            // skin
            node = XmlUtil.AppendElement(ckeditor, "skin", this.ddlSkin.SelectedValue);
            // Stores the dropdown's selected value as is. GetEditorConfig assigns it back through
            // SelectedValue, which throws for an unknown value; that exception is caught there and
            // the previous selection is kept.
            xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "string";
            node.Attributes.Append(xmlAttr);

            // templates_files
            node = XmlUtil.AppendElement(ckeditor, "templates_files", CreateConfigString(this.tblTemplateFiles, true, "", null));
            // Template files use array quoting like content CSS, but the table holds a single row,
            // so the result is either empty or a single-element array like "['/t.js']". The Config
            // element after it has no type attribute and keeps everything but angle brackets.
            xmlAttr = doc.CreateAttribute("type");
            xmlAttr.Value = "array";
            node.Attributes.Append(xmlAttr);

            // config
            node = XmlUtil.AppendElement(ckeditor, "Config", this.tbConfig.Text.Replace("<", "").Replace(">", ""));

            // Rückgabe des XML-Strings
            return doc.OuterXml;
        }

        /// <summary>
        /// Erstellt das XML für die Einstellungen des Finders
        /// </summary>
        /// <returns>Erzeugter XML-String</returns>
        private string CreateFinderConfigXml()
        {
            XmlDocument doc = new XmlDocument();
            // The finder XML holds only the two selected dropdown values. Empty selections are
            // stored as empty elements, although CmdOK_OnClick writes this XML only when the
            // finder is enabled.
            doc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8"" ?><CKFinder></CKFinder>");
            XmlNode ckfinder = doc.DocumentElement;

            // WebUrl
            XmlNode node = XmlUtil.AppendElement(ckfinder, "WebUrl", this.ddlFinderWebUrl.SelectedValue);

            // ListUrl
            node = XmlUtil.AppendElement(ckfinder, "ListUrl", this.ddlFinderListUrl.SelectedValue);

            // Rückgabe des XML-Strings
            return doc.OuterXml;
        }

        /// <summary>
        /// Füllt die Einstellungsfelder mit Daten aus einem XML-String (Editor-Konfiguration)
        /// </summary>
        /// <param name="configStr">XML-String</param>
        private void GetEditorConfig(string configStr)
        {
            // An empty or null string leaves every field as it is. A string that is not
            // well-formed XML is dropped by the outer catch without touching any control.
            if (!string.IsNullOrEmpty(configStr))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(configStr);

                    #region Filemode

                    // contentsCss
                    try
                    {
                        // Each setting is loaded in its own try block, so one bad or missing value
                        // does not stop the rest. The counter key is looked up by table ID, the
                        // same key that RecreateControlsAfterPostBack reads.
                        CreateFileDicTable(this.tblContentsCss, XmlUtil.GetNodeValue(doc, "CKEditor/contentsCss", ""), this.fileDicControlsDictionary[this.tblContentsCss.ID], "");
                    }
                    catch { }

                    // extraPlugins
                    try
                    {
                        // Extra plugins are split on "," to match how CreateEditorConfigXml joins
                        // them.
                        CreateDicTable(this.tblExtraPlugins, XmlUtil.GetNodeValue(doc, "CKEditor/extraPlugins", ""), this.controlsDictionary[this.tblExtraPlugins.ID], ",");
                    }
                    catch { }

                    // fontSize_sizes
                    try
                    {
                        this.tbFontSizes.Text = XmlUtil.GetNodeValue(doc, "CKEditor/fontSize_sizes", "");
                    }
                    catch { }

                    // format_tags
                    try
                    {
                        this.tbFormats.Text = XmlUtil.GetNodeValue(doc, "CKEditor/format_tags", "");
                    }
                    catch { }

                    // stylesSet
                    try
                    {
                        // Removes the "default:" prefix that CreateEditorConfigXml adds, so the
                        // single styles row shows only the stored value.
                        CreateFileTable(this.tblStyles, XmlUtil.GetNodeValue(doc, "CKEditor/stylesSet", ""), this.fileControlsDictionary[this.tblStyles.ID], "default:");
					}
                    catch { }

                    // font_names
                    try
                    {
                        CreateDicTable(this.tblFontNames, XmlUtil.GetNodeValue(doc, "CKEditor/font_names", ""), this.controlsDictionary[this.tblFontNames.ID], ";");
                    }
                    catch { }

                    // toolbar
                    try
                    {
                        this.tbToolbar.Text = XmlUtil.GetNodeValue(doc, "CKEditor/toolbar", "");
                    }
                    catch { }

                    // toolbar_basic
                    try
                    {
                        this.tbToolbarBasic.Text = XmlUtil.GetNodeValue(doc, "CKEditor/toolbar_basic", "");
                    }
                    catch { }

                    // forcePasteAsPlainText
                    try
                    {
                        // Convert.ToBoolean accepts "True" or "false" in any case. Any other text
                        // throws, and the catch leaves the checkbox unchanged.
                        this.cbPlainText.Checked = Convert.ToBoolean(XmlUtil.GetNodeValue(doc, "CKEditor/forcePasteAsPlainText", "false"));
                    }
                    catch { }

                    // uiColor
                    try
                    {
                        this.tbUIColor.Text = XmlUtil.GetNodeValue(doc, "CKEditor/uiColor", "");
                    }
                    catch { }

                    // skin
                    try
                    {
                        // Assigning a value that is not in the dropdown throws, so an unknown
                        // stored skin keeps the current selection.
                        this.ddlSkin.SelectedValue = XmlUtil.GetNodeValue(doc, "CKEditor/skin", "");
                    }
                    catch { }

                    // templates_files
                    try
                    {
                        // No prefix is removed for template files; only brackets and quotes are
                        // stripped inside CreateFileTable.
                        CreateFileTable(this.tblTemplateFiles, XmlUtil.GetNodeValue(doc, "CKEditor/templates_files", ""), this.fileControlsDictionary[this.tblTemplateFiles.ID], "");
                    }
                    catch { }

                    #endregion

                    #region Config

                    // config
                    try
                    {
                        this.tbConfig.Text = XmlUtil.GetNodeValue(doc, "CKEditor/Config", "");
                    }
                    catch { }

                    #endregion
                }
                catch { }
            }
        }

        /// <summary>
        /// Füllt die Einstellungsfelder mit Daten aus der Property-Bag (für PostBack-Events) (Editor-Konfiguration)
        /// </summary>
        private void ReFillControlsAfterPostBack()
        {
            // Runs on a postback in OnLoad. It reloads only the table-based settings and the
            // custom config box from storage. The other text boxes keep their posted values.
            string editorConfigString = "";

            if (settingsScope == SettingsScope.Site)
                editorConfigString = SPUtils.GetEditorSiteConfig(SPContext.Current.Site, Constants.PROPERTY_BAG_CONFIG_SITE);
            else
                editorConfigString = SPUtils.GetEditorConfig(SPContext.Current.Web, Constants.PROPERTY_BAG_CONFIG, Constants.PROPERTY_BAG_CONFIG_SITE);

            // Mirrors the table part of GetEditorConfig, with the same per-setting try blocks and
            // the same separators. Any change to one method's splitting rules has to be repeated
            // in the other.
            if (!string.IsNullOrEmpty(editorConfigString))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(editorConfigString);

                    #region Filemode

                    // contentsCss
                    try
                    {
                        CreateFileDicTable(this.tblContentsCss, XmlUtil.GetNodeValue(doc, "CKEditor/contentsCss", ""), this.fileDicControlsDictionary[this.tblContentsCss.ID], "");
                    }
                    catch { }

                    // extraPlugins
                    try
                    {
                        CreateDicTable(this.tblExtraPlugins, XmlUtil.GetNodeValue(doc, "CKEditor/extraPlugins", ""), this.controlsDictionary[this.tblExtraPlugins.ID], ",");
                    }
                    catch { }

                    // stylesSet
                    try
                    {
                        CreateFileTable(this.tblStyles, XmlUtil.GetNodeValue(doc, "CKEditor/stylesSet", ""), this.fileControlsDictionary[this.tblStyles.ID], "default:");
                    }
                    catch { }

                    // font_names
                    try
                    {
                        CreateDicTable(this.tblFontNames, XmlUtil.GetNodeValue(doc, "CKEditor/font_names", ""), this.controlsDictionary[this.tblFontNames.ID], ";");
                    }
                    catch { }

                    // templates_files
                    try
                    {
                        CreateFileTable(this.tblTemplateFiles, XmlUtil.GetNodeValue(doc, "CKEditor/templates_files", ""), this.fileControlsDictionary[this.tblTemplateFiles.ID], "");
                    }
                    catch { }

                    #endregion

                    #region Config

                    // config
                    try
                    {
                        this.tbConfig.Text = XmlUtil.GetNodeValue(doc, "CKEditor/Config", "");
                    }
                    catch { }

                    #endregion
                }
                catch { }
            }
        }

        /// <summary>
        /// Füllt die Einstellungsfelder mit Daten aus einem XML-String (Finder-Konfiguration)
        /// </summary>
        /// <param name="configStr">XML-String</param>
        private void GetFinderConfig(string configStr)
        {
            // Both URLs stay empty unless a finder config string is present and parses. The
            // dropdowns are still rebuilt afterwards in every case.
            string finderWebUrl = "";
            string finderListUrl = "";
                
            // Wenn für diese Installation / Site bereits ein Eintrag existiert, die Daten holen
            if (!string.IsNullOrEmpty(configStr))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(configStr);

                    #region Werte holen

                    finderWebUrl = XmlUtil.GetNodeValue(doc, "CKFinder/WebUrl", "");
                    finderListUrl = XmlUtil.GetNodeValue(doc, "CKFinder/ListUrl", "");

                    // Presence of any stored finder XML counts as enabled. CmdOK_OnClick deletes
                    // the key when the finder is switched off, which makes that presence the
                    // on/off state.
                    this.finderEnabled = true;

                    #endregion
                }
                catch
                {
                }

            }
            else
            {
                this.finderEnabled = false;
            }

            // A blank first item gives the required-field validator a "nothing chosen" value. It
            // is also what stays selected when the stored URL is not in the list.
            this.ddlFinderWebUrl.Items.Clear();
            this.ddlFinderWebUrl.Items.Add("");

            // Alle Webs in der DropDown holen
            try
            {
                // Lists every web of the site collection by server-relative URL. Each SPWeb from
                // AllWebs is disposed right after use. An enumeration failure leaves only the
                // items added so far.
                foreach (SPWeb tmpWeb in SPContext.Current.Site.AllWebs)
                {
                    this.ddlFinderWebUrl.Items.Add(new ListItem(tmpWeb.ServerRelativeUrl, tmpWeb.ServerRelativeUrl));
                    tmpWeb.Dispose();
                }
            }
            catch { }
            try
            {
                // A stored web that no longer exists leaves the blank item selected.
                this.ddlFinderWebUrl.SelectedValue = finderWebUrl;
            }
            catch { }

            // Falls vorhanden die PictureLibraries zur selektierten WebUrl holen
            this.ddlFinderListUrl.Items.Clear();
            // The list dropdown is cleared before the web check, so no picture libraries are
            // offered without a selected web.
            this.ddlFinderListUrl.Items.Add("");

            if (this.ddlFinderWebUrl.SelectedValue != "")
            {
                // OpenWeb takes the server-relative URL stored as the item value. The using block
                // disposes the opened web once its lists have been read.
                using (SPWeb tmpWeb = SPContext.Current.Site.OpenWeb(this.ddlFinderWebUrl.SelectedValue))
                {
                    foreach (SPList tmpList in tmpWeb.Lists)
                    {
                        // Only picture libraries are offered. The item text is the library title
                        // and the value is its root folder URL, which is what
                        // CreateFinderConfigXml stores.
                        if (tmpList is SPPictureLibrary)
                            this.ddlFinderListUrl.Items.Add(new ListItem(tmpList.Title, tmpList.RootFolder.Url));
                    }

                    // Werte setzen
                    try
                    {
                        // A stored library that is no longer in the selected web throws here and
                        // leaves the blank item selected.
                        this.ddlFinderListUrl.SelectedValue = finderListUrl;
                    }
                    catch { }
                }
            }

            // Checkbox setzen
            this.radEnableCKFinderYes.Checked = this.finderEnabled;
            // The two radio buttons and the finder settings section follow finderEnabled together,
            // so this call decides the finder's visible on/off state.
            this.radEnableCKFinderNo.Checked = !this.finderEnabled;
            this.ifsFinderSettings.Visible = this.finderEnabled;
        }

        /// <summary>
        /// Erzeugt einen String aus den Werten aller in der Tabelle enthaltenen Textboxen
        /// </summary>
        /// <param name="tbl">Tabelle mit TextBoxen</param>
        /// <param name="isArray">Ist dieser Array-Config ?</param>
        /// <param name="separator">Separator zwischen den Werten</param>
        /// <param name="stringsToRemove">Strings die aus der Textbox-Zelle entfernt werden sollen</param>
        /// <returns>String</returns>
        private string CreateConfigString(Table tbl, bool isArray, string separator, string[] stringsToRemove)
        {

            // Walks every visible row, cell and TextBox in order, skipping empty boxes. Rows
            // hidden by btnDeleteDicValue_Click are left out this way.
            string tmpStr = "";

            foreach (TableRow tmpRow in tbl.Rows)
            {
                if (tmpRow.Visible == true)
                {
                    foreach (TableCell tmpCell in tmpRow.Cells)
                    {
                        foreach( Control tmpControl in tmpCell.Controls)
                        {
                            if(tmpControl is TextBox)
                            {
                                // Non-TextBox controls such as the delete and upload buttons are
                                // skipped, so each row contributes at most the text of its box.
                                string tmpTextBoxText = ((TextBox)tmpControl).Text;
                                if (!string.IsNullOrEmpty(tmpTextBoxText))
                                {
                                    // A separator is written only between two non-empty values.
                                    // Array mode always uses "," and ignores the separator
                                    // argument.
                                    if (!string.IsNullOrEmpty(tmpStr))
                                    {
                                        if (isArray) 
                                            tmpStr += ",";
                                        else
                                            tmpStr += separator;
                                    }
                                    // Angle brackets are removed from every value, then each extra
                                    // string in stringsToRemove, applied in the given order.
                                    tmpTextBoxText = tmpTextBoxText.Replace("<", "").Replace(">","");
                                    if (stringsToRemove != null)
                                    {
                                        foreach (string tmp in stringsToRemove)
                                            tmpTextBoxText = tmpTextBoxText.Replace(tmp, "");
                                    }
                                    // Array mode wraps each value in single quotes. A quote inside
                                    // the value is not escaped here.
                                    if (isArray) 
                                        tmpStr += "'" + tmpTextBoxText + "'";
                                    else
                                        tmpStr += tmpTextBoxText;
                                }
                            }
                        }
                    }
                }
            }

            // Brackets are added only in array mode and only when at least one value exists.
            // Example: "a.css" and "b.css" give "['a.css','b.css']", and an empty table gives "".
            if (!(string.IsNullOrEmpty(tmpStr) || (isArray == false)))
                tmpStr = "[" + tmpStr + "]";

            return tmpStr;
        }

        /// <summary>
        /// Erzeugt die Dictionary-Tabelle aus den Config-Werten
        /// </summary>
        /// <param name="table">Zieltabelle</param>
        /// <param name="configStr">String der die Werte enthält</param>
        /// <param name="viewStateProperty">ViewState-Eigenschaft aus der die Anzahl der Werte in der Tabelle gelesen werden kann</param>
        /// <param name="separator">Separator zwischen den Werten</param>
        private void CreateDicTable(Table table, string configStr, string viewStateProperty, string separator)
        {
            // Tabelle leeren
            table.Rows.Clear();
            // The counter is reset with the table, then raised once per created row. For input
            // "Arial;;Verdana" with separator ";", RemoveEmptyEntries yields two values, rows 0
            // and 1 are built, and the counter ends at 2.
            this.ViewState[viewStateProperty] = 0;

            // Wenn Wert vorhanden ist
            if (!string.IsNullOrEmpty(configStr))
            {
                // In einzelne Werte zerlegen
                string[] values = configStr.Split(new string[] { separator }, System.StringSplitOptions.RemoveEmptyEntries);

                // Zeilen in die Table einfügen
                for (int i = 0; i < values.Length; i++)
                {
                    // The current counter is the new row's index, so row IDs run 0..n-1 exactly as
                    // RecreateControlsAfterPostBack will rebuild them on the next postback.
                    CreateDicControl(table, (int)this.ViewState[viewStateProperty], values[i]);
                    this.ViewState[viewStateProperty] = ((int)this.ViewState[viewStateProperty] + 1);
                }
            }
        }

        /// <summary>
        /// Erzeugt die Dictionary-Tabelle aus den Config-Werten
        /// </summary>
        /// <param name="table">Zieltabelle</param>
        /// <param name="configStr">String der die Werte enthält</param>
        /// <param name="viewStateProperty">ViewState-Eigenschaft aus der die Anzahl der Werte in der Tabelle gelesen werden kann</param>
        /// <param name="stringToRemove">String der aus den Werten entfernt werden soll</param>
        private void CreateFileDicTable(Table table, string configStr, string viewStateProperty, string stringToRemove)
        {
            // Tabelle leeren
            table.Rows.Clear();
            // Resets the counter like CreateDicTable, but the input here is an array string.
            this.ViewState[viewStateProperty] = 0;

            // Wenn Wert vorhanden ist
            if (!string.IsNullOrEmpty(configStr))
            {
                // Zeichen entfernen
                configStr = configStr.Replace("[", "").Replace("]", "");
                // In einzelne Werte zerlegen
                string[] values = configStr.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);

                // Zeilen in die Table einfügen
                for (int i = 0; i < values.Length; i++)
                {
                    // Example: "['/a.css','/b.css']" loses its brackets, splits on "," into
                    // "'/a.css'" and "'/b.css'", and the quote removal leaves "/a.css" and
                    // "/b.css".
                    string val = values[i].Replace("'", "");
                    if (!string.IsNullOrEmpty(stringToRemove))
                        val = val.Replace(stringToRemove, "");

                    CreateFileDicControl(table, (int)this.ViewState[viewStateProperty], val);
                    this.ViewState[viewStateProperty] = ((int)this.ViewState[viewStateProperty] + 1);
                }
            }
        }

        /// <summary>
        /// Erzeugt die Tabelle aus einem String
        /// </summary>
        /// <param name="table">Zieltabelle</param>
        /// <param name="configStr">String der die Werte enthält</param>
        /// <param name="viewStateProperty">ViewState-Eigenschaft aus der die Anzahl der Werte in der Tabelle gelesen werden kann</param>
        /// <param name="stringToRemove">String der aus den Werten entfernt werden soll</param>
        private void CreateFileTable(Table table, string configStr, string viewStateProperty, string stringToRemove)
        {
            // Tabelle leeren
            table.Rows.Clear();

            // Wert einsetzen
            string val = "";
            // Brackets and quotes are stripped from the whole string, which is then used as one
            // value. An empty or null input still produces one row with an empty box.
            if (!string.IsNullOrEmpty(configStr))
            {
                // Zeichen entfernen
                configStr = configStr.Replace("[", "").Replace("]", "");
                
                // In einzelne Werte zerlegen
                val = configStr.Replace("'", "");
                if (!string.IsNullOrEmpty(stringToRemove))
                    val = val.Replace(stringToRemove, "");
            }
            // Uses the stored counter as index. Because that counter stays 1, the row ID always
            // ends in 1, matching the fixed index in RecreateControlsAfterPostBack.
            CreateFileControl(table, (int)this.ViewState[viewStateProperty], val);
        }

        /// <summary>
        /// Erstellt ein Dictionary Control (Label, Textbox, Delete-Button)
        /// </summary>
        /// <param name="table">Tabelle in die das Control geladen werden soll</param>
        /// <param name="ctrlIndex">Aktuelle Anzahl an Controls in der Tabelle</param>
        /// <param name="value">Value</param>
        private void CreateDicControl(Table table, int ctrlIndex, string value)
        {

            // Zeile erstellen und benennen
            TableRow tblRow = new TableRow();
            // IDs join a fixed prefix, the table ID and the index, for example
            // "rowDicValuetblFontNames0". Including the table ID keeps rows of different tables
            // distinct, and the same scheme on every postback lets ASP.NET match posted values and
            // clicks.
            tblRow.ID = "rowDicValue" + table.ID + ctrlIndex;

            // Textbox erzeugen
            TextBox tb = new TextBox();
            tb.ID = "tbDicValue" + table.ID + ctrlIndex;
            tb.Width = 385;
            if (!string.IsNullOrEmpty(value))
                tb.Text = value;

            // Button zum Löschen erzeugen
            Button btnDelete = new Button();
            btnDelete.ID = "btnDeleteDicValue" + table.ID + ctrlIndex;
            btnDelete.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonDelete");
            // The delete button carries its own row's ID, so the click handler can find and hide
            // exactly that row.
            btnDelete.CommandArgument = tblRow.ID;
            btnDelete.CssClass = "ms-ButtonHeightWidth";
            // The handler has to be attached each time the row is built, including in the postback
            // rebuild, or the delete click on that postback would not be raised.
            btnDelete.Click += new EventHandler(this.btnDeleteDicValue_Click);
            btnDelete.Width = 100;

            // Zell-Objekte erzeugen
            TableCell tblCell1 = new TableCell();
            tblCell1.Controls.Add(tb);

            TableCell tblCell2 = new TableCell();
            tblCell2.HorizontalAlign = HorizontalAlign.Right;

            tblCell2.Controls.Add(btnDelete);

            // Zellen zur Zeile hinzufügen
            tblRow.Cells.Add(tblCell1);
            tblRow.Cells.Add(tblCell2);

            // Zeile zur Tabelle hinzufügen
            table.Rows.Add(tblRow);
        }

        /// <summary>
        /// Erstellt ein Filedictionary Control (Label, Textbox, Delete-Button, Select-Button)
        /// </summary>
        /// <param name="table">Tabelle in die das Control geladen werden soll</param>
        /// <param name="ctrlIndex">Aktuelle Anzahl an Controls in der Tabelle</param>
        /// <param name="value">Value</param>
        private void CreateFileDicControl(Table table, int ctrlIndex, string value)
        {
            // Zeile erstellen und benennen
            TableRow tblRow = new TableRow();
            // Uses the same row and textbox ID prefixes as CreateDicControl. The two kinds differ
            // only by the extra upload button and a narrower textbox.
            tblRow.ID = "rowDicValue" + table.ID + ctrlIndex;

            // Textbox erzeugen
            TextBox tb = new TextBox();
            tb.ID = "tbDicValue" + table.ID + ctrlIndex;
            tb.Width = 270;
            if (!string.IsNullOrEmpty(value))
                tb.Text = value;

            // Button zum Hochladen erzeugen
            Button btnAdd = new Button();
            // The upload button does not post back. Its OnClientClick, set below, opens a popup
            // and returns false.
            btnAdd.ID = "btnUpload" + table.ID + ctrlIndex;
            btnAdd.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonUpload");
            btnAdd.CommandArgument = tblRow.ID;
            btnAdd.CssClass = "ms-ButtonHeightWidth";
            btnAdd.Width = 100;

            // Button zum Löschen erzeugen
            Button btnDelete = new Button();
            btnDelete.ID = "btnDeleteDicValue" + table.ID + ctrlIndex;
            btnDelete.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonDelete");
            btnDelete.CommandArgument = tblRow.ID;
            btnDelete.CssClass = "ms-ButtonHeightWidth";
            // Only the delete button posts back. It hides the row through btnDeleteDicValue_Click,
            // just like a plain dictionary row.
            btnDelete.Click += new EventHandler(this.btnDeleteDicValue_Click);
            btnDelete.Width = 100;

            // Zell-Objekte erzeugen
            TableCell tblCell1 = new TableCell();
            tblCell1.Controls.Add(tb);

            TableCell tblCell2 = new TableCell();
            tblCell2.HorizontalAlign = HorizontalAlign.Right;

            tblCell2.Controls.Add(btnAdd);
            tblCell2.Controls.Add(new LiteralControl(@"&nbsp;&nbsp;"));
            tblCell2.Controls.Add(btnDelete);

            // Zellen zur Zeile hinzufügen
            tblRow.Cells.Add(tblCell1);
            // The row is attached to the table before OnClientClick is built. The textbox ClientID
            // used in the popup URL then includes its naming-container chain, so the popup's GUID
            // parameter names the right field. The window is centred by subtracting the 500×120
            // window size from the screen size and halving the result.
            tblRow.Cells.Add(tblCell2);

            // Zeile zur Tabelle hinzufügen
            table.Rows.Add(tblRow);

            // OnClick-Aktion dem Hochladen-Button zuweisen
            btnAdd.OnClientClick = "var winl =(screen.width-500)/2; var wint=(screen.height-120)/2;" +
            @"javascript:window.open(""" + SPContext.Current.Web.Url + @"/_layouts/CKEditorForSharePoint/FileUpload.aspx?GUID=" + tb.ClientID + @""", ""FileUpload"", ""menubar=no, status=no, width=500, height=120, top=""+wint+"", left=""+winl+"", scrollbars=1, resizable=1 "");" +
            @"return false;";
        }

        /// <summary>
        /// Erstellt ein File Control (Label, Textbox, Select-Button)
        /// </summary>
        /// <param name="table">Tabelle in die das Control geladen werden soll</param>
        /// <param name="ctrlIndex">Aktuelle Anzahl an Controls in der Tabelle</param>
        /// <param name="value">Value</param>
        private void CreateFileControl(Table table, int ctrlIndex, string value)
        {
            // Zeile erstellen und benennen
            TableRow tblRow = new TableRow();
            // A single-row variant without a delete button, so the row can be emptied but never
            // removed.
            tblRow.ID = "rowDicValue" + table.ID + ctrlIndex;

            // Textbox erzeugen
            TextBox tb = new TextBox();
            tb.ID = "tbDicValue" + table.ID + ctrlIndex;
            tb.Width = 385;
            if (!string.IsNullOrEmpty(value))
                tb.Text = value;

            // Button zum Hochladen erzeugen
            Button btnAdd = new Button();
            btnAdd.ID = "btnUpload" + table.ID + ctrlIndex;
            btnAdd.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonUpload");
            btnAdd.CommandArgument = tblRow.ID;
            btnAdd.CssClass = "ms-ButtonHeightWidth";
            btnAdd.Width = 100;

            // Zell-Objekte erzeugen
            TableCell tblCell1 = new TableCell();
            tblCell1.Controls.Add(tb);

            TableCell tblCell2 = new TableCell();
            tblCell2.HorizontalAlign = HorizontalAlign.Right;
            tblCell2.Controls.Add(btnAdd);

            // Zellen zur Zeile hinzufügen
            tblRow.Cells.Add(tblCell1);
            // As in CreateFileDicControl, the upload script is built after the row joins the
            // table, because it embeds the textbox ClientID.
            tblRow.Cells.Add(tblCell2);

            // Zeile zur Tabelle hinzufügen
            table.Rows.Add(tblRow);

            // OnClick-Aktion dem Hochladen-Button zuweisen
            btnAdd.OnClientClick = "var winl =(screen.width-500)/2; var wint=(screen.height-120)/2;" +
            @"javascript:window.open(""" + SPContext.Current.Web.Url + @"/_layouts/CKEditorForSharePoint/FileUpload.aspx?GUID=" + tb.ClientID + @""", ""FileUpload"", ""menubar=no, status=no, width=500, height=120, top=""+wint+"", left=""+winl+"", scrollbars=1, resizable=1 "");" +
            @"return false;";
        }

        /// <summary>
        /// Setzt die Sichtbarkeit der Tabellen-Controls
        /// </summary>
        /// <param name="tbl">Tabelle</param>
        /// <param name="visible">Sichtbarkeit</param>
        private void SetVisibility(Table tbl, bool visible)
        {
            // Alle Textboxen locken / aktivieren
            foreach (TableRow tr in tbl.Rows)
            {
                // Despite the parameter name, text boxes are never hidden. They become read-only
                // and grey, or get those settings removed. A read-only box still sends its value
                // with the form, unlike a disabled one.
                foreach (TableCell tc in tr.Cells)
                {
                    foreach (Control c in tc.Controls)
                    {
                        // The TextBox branch comes first because TextBox is itself a WebControl.
                        // Without this order every box would simply be disabled.
                        if (c is TextBox)
                        {
                            TextBox tb = c as TextBox;
                            if (visible)
                            {
                                try
                                {
                                    // Style.Clear removes every inline style, not only the grey
                                    // colour set in the other branch.
                                    tb.Attributes.Remove("readonly");
                                    tb.Style.Clear();
                                }
                                catch { }
                            }
                            else
                            {
                                // The read-only attribute is applied on the client. Server code
                                // can still change the value, for example through the reset
                                // handlers.
                                tb.Attributes.Add("readonly", "readonly");
                                tb.Style.Add(HtmlTextWriterStyle.Color, "#848284");
                            }
                        }
                        else if (c is WebControl)
                        {
                            ((WebControl)c).Enabled = visible;
                        }
                    }
                }
            }

            // Den Zugehörigen Add-Button auch Locken / aktiveren
            try
            {
                // Looks up a button named "btnAdd" plus the table ID, for example
                // "btnAddtblFontNames". When no such control exists, the lookup returns null and
                // the assignment throws, which the catch absorbs.
                Button btn = (Button)this.FindControlRecursive(this.Page, "btnAdd" + tbl.ID);
                btn.Visible = visible;
            }
            catch { }
        }

        /// <summary>
        /// Rekursive Suche nach Control anhand des Namen
        /// </summary>
        /// <param name="container">Control oder Page oder andere Elternelemente)</param>
        /// <param name="name">Name des gesuchten Control</param>
        /// <returns>Gefundenes Control</returns>
        public Control FindControlRecursive(Control container, string name)
        {
            // Compares the server ID only, not ClientID. The search is depth-first in child order,
            // so the first matching control returns. Duplicate IDs in different naming containers
            // resolve to whichever comes first.
            if (container.ID == name)
                return container;
            foreach (Control ctrl in container.Controls)
            {
                Control foundCtrl = FindControlRecursive(ctrl, name);
                if (foundCtrl != null)
                    return foundCtrl;
            }
            // Null means no control in the subtree had that ID. Callers that cast the result then
            // fail on first use.
            return null;
        }

        /// <summary>
        /// Erzeugt die ControlCollection nach einem PostBack neu, um die Eingaben nicht zu verlieren
        /// </summary>
        private void RecreateControlsAfterPostBack()
        {                        
            // Must run during Load of every postback that keeps these tables. ASP.NET restores the
            // posted values of the rebuilt textboxes and raises their button events only when
            // controls with the same IDs exist again.
            int viewStateValue, ctrlIndex;

            // Controls
            foreach (string tblKey in this.controlsDictionary.Keys)
            {
                viewStateValue = (int)this.ViewState[this.controlsDictionary[tblKey]];
                for (ctrlIndex = 0; ctrlIndex < viewStateValue; ctrlIndex++)
                {
                    // Rows are rebuilt empty. Their text comes back from the posted form data, and
                    // a counter of 3 recreates indexes 0, 1 and 2 to match the IDs from earlier
                    // requests.
                    CreateDicControl((Table)this.FindControlRecursive(this.Page, tblKey), ctrlIndex, "");
                }
            }

            // Finder Controls
            foreach (string tblKey in this.fileDicControlsDictionary.Keys)
            {
                viewStateValue = (int)this.ViewState[this.fileDicControlsDictionary[tblKey]];
                for (ctrlIndex = 0; ctrlIndex < viewStateValue; ctrlIndex++)
                {
                    CreateFileDicControl((Table)this.FindControlRecursive(this.Page, tblKey), ctrlIndex, "");
                }
            }

            // File Controls
            foreach (string tblKey in this.fileControlsDictionary.Keys)
            {
                viewStateValue = (int)this.ViewState[this.fileControlsDictionary[tblKey]];
                // The index is fixed at 1 to match the row that CreateFileTable created from the
                // counter value of 1. The counter read on the line before is not used for the
                // index.
                CreateFileControl((Table)this.FindControlRecursive(this.Page, tblKey), 1, "");
            }
        }

        #endregion

        #region Events

        #region GUI

        /// <summary>
        /// Event wenn Radiobutton für CKEditor Funktionalität aktiviert wird
        /// </summary>
        /// <param name="sender">Objekt das den Aufruf gestartet hat</param>
        /// <param name="e">Eventargs</param>
        private void radEnableFunctionYes_CheckedChanged(object sender, EventArgs e)
        {
            // Wenn die Funktion aktiviert wird und Inherit auf Yes steht
            if ((this.radEnableFunctionYes.Checked == true) && (this.radInheritYes.Checked == true))
            {
                // Lade EditorConfig & FinderConfig der SiteCollection und setzen
                string editorConfigString = SPUtils.GetEditorSiteConfig(SPContext.Current.Site, Constants.PROPERTY_BAG_CONFIG_SITE);
                // Runs only when the editor is switched on while inheritance is Yes. The form then
                // shows the site-collection values, which are the ones that apply when inheriting.
                string finderConfigString = SPUtils.GetEditorSiteConfig(SPContext.Current.Site, Constants.PROPERTY_BAG_CKFINDER_CONFIG_SITE);
                this.GetEditorConfig(editorConfigString);
                this.GetFinderConfig(finderConfigString);
            }
        }

        /// <summary>
        /// Event wenn Radiobutton für das erben von der SiteCollection deaktiviert wird
        /// </summary>
        /// <param name="sender">Objekt das den Aufruf gestartet hat</param>
        /// <param name="e">Eventargs</param>

        private void radInheritNo_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Event wenn Radiobutton für das erben von der SiteCollection aktiviert wird
        /// </summary>
        /// <param name="sender">Objekt das den Aufruf gestartet hat</param>
        /// <param name="e">Eventargs</param>
        private void radInheritYes_CheckedChanged(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// Event wenn Radiobutton für die CKFinder Funktionalität deaktiviert wird
        /// </summary>
        /// <param name="sender">Objekt das den Aufruf gestartet hat</param>
        /// <param name="e">Eventargs</param>
        private void radEnableCKFinderNo_CheckedChanged(object sender, EventArgs e)
        {
            // Both finder radio handlers use the same check because either button changing raises
            // an event. The section's visibility always follows the Yes button.
            if (this.radEnableCKFinderYes.Checked == true)
            {
                this.ifsFinderSettings.Visible = true;
            }
            else
            {
                this.ifsFinderSettings.Visible = false;
            }
        }

        /// <summary>
        /// Event wenn Radiobutton für die CKFinder Funktionalität aktiviert wird
        /// </summary>
        /// <param name="sender">Objekt das den Aufruf gestartet hat</param>
        /// <param name="e">Eventargs</param>
        private void radEnableCKFinderYes_CheckedChanged(object sender, EventArgs e)
        {
            if (this.radEnableCKFinderYes.Checked == true)
            {
                this.ifsFinderSettings.Visible = true;
            }
            else
            {
                this.ifsFinderSettings.Visible = false;
            }
        }

        #endregion

        #region Fileselects

        /// <summary>
        /// Event wenn die Liste der Webs aktiviert wird
        /// </summary>
        /// <param name="sender">Objekt das den Aufruf gestartet hat</param>
        /// <param name="e">Eventargs</param>
        private void ddlFinderWebUrl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // ListenItems leeren
            this.ddlFinderListUrl.Items.Clear();
            // Clears the old libraries first, so switching to the blank web entry leaves only the
            // blank library item.
            this.ddlFinderListUrl.Items.Add("");

            // Falls vorhanden die PictureLibraries zur selektierten WebUrl holen
            if (this.ddlFinderWebUrl.SelectedValue != "")
            {
                // Same library query as in GetFinderConfig. It does not restore a previous library
                // selection, so the user has to pick again after changing the web.
                using (SPWeb tmpWeb = SPContext.Current.Site.OpenWeb(this.ddlFinderWebUrl.SelectedValue))
                {
                    foreach (SPList tmpList in tmpWeb.Lists)
                    {
                        if (tmpList is SPPictureLibrary)
                            this.ddlFinderListUrl.Items.Add(new ListItem(tmpList.Title, tmpList.RootFolder.Url));
                    }
                }
            }
        }

        #endregion

        #region Sonstiges

        /// <summary>
        /// Eventhandler wenn der Reset-Button für die Toolbar gedrückt wird
        /// </summary>
        /// <param name="sender">Objekt was den Aufruf ausgelöst hat</param>
        /// <param name="e">Event-Argumente</param>
        public void btnToolbarDelete_OnClick(object sender, EventArgs e)
        {
            // Standard XML-Datei aus Layouts-Directory holen und die Toolbar-Einstellungen aus der XML-Datei ermitteln
            WebClient client = new WebClient();
            // Downloads the default configuration file from the layouts folder of the current web
            // over HTTP, using the current process's default credentials. Any network or XML error
            // propagates out of the handler.
            client.Credentials = CredentialCache.DefaultCredentials;
            // The stream and client are closed manually rather than with using blocks, so an
            // exception during Load skips both close calls.
            Stream stream = client.OpenRead(SPContext.Current.Web.Url + "/_layouts/CKEditorForSharePoint/ConfigXml.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            stream.Close();
            client.Dispose();
            // tbToolbar im WebSettingForm.aspx mit Inhalt der XML-Datei füllen
            this.tbToolbar.Text = XmlUtil.GetNodeValue(doc, "CKEditor/toolbar", "");
        }

        /// <summary>
        /// Eventhandler wenn der Reset-Button für die BasicToolbar gedrückt wird
        /// </summary>
        /// <param name="sender">Objekt was den Aufruf ausgelöst hat</param>
        /// <param name="e">Event-Argumente</param>
        public void btnToolbarBasicDelete_OnClick(object sender, EventArgs e)
        {
            // Standard XML-Datei aus Layouts-Directory holen und die ToolbarBasic-Einstellungen aus der XML-Datei ermitteln
            WebClient client = new WebClient();
            // Same download as the toolbar reset, but only the basic toolbar element is copied
            // into its textbox.
            client.Credentials = CredentialCache.DefaultCredentials;
            Stream stream = client.OpenRead(SPContext.Current.Web.Url + "/_layouts/CKEditorForSharePoint/ConfigXml.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            stream.Close();
            client.Dispose();
            // tbToolbarBasic im WebSettingForm.aspx mit Inhalt der XML-Datei füllen
            this.tbToolbarBasic.Text = XmlUtil.GetNodeValue(doc, "CKEditor/toolbar_basic", "");
        }


        /// <summary>
        /// Eventhandler wenn der Zurücksetzen-Button gedrückt wird
        /// </summary>
        /// <param name="sender">Objekt was den Aufruf ausgelöst hat</param>
        /// <param name="e">Event-Argumente</param>
        public void btnResetSettings_OnClick(object sender, EventArgs e)
        {
            // zugehörige Standard XML-Datei aus dem Layout holen und die benötigten Einstellungen auslesen
            WebClient client = new WebClient();
            // Loads the full default configuration file. The reset replaces every editor field,
            // not only the toolbars.
            client.Credentials = CredentialCache.DefaultCredentials;
            Stream stream = client.OpenRead(SPContext.Current.Web.Url + "/_layouts/CKEditorForSharePoint/ConfigXml.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            stream.Close();
            client.Dispose();
            // InnerXml is passed to GetEditorConfig, which parses the string again and refills
            // every editor field and dynamic table from the defaults.
            string InnerXml = doc.InnerXml;
            //Sonstige Felder der WebForm neu besetzen
            GetEditorConfig(InnerXml);

            // The finder is switched off in the form only. The stored finder key is deleted in
            // CmdOK_OnClick, when the form is saved with the finder off.
            this.radEnableCKFinderYes.Checked = false;
            this.radEnableCKFinderNo.Checked = true;
            // Selecting "" picks the blank first item that GetFinderConfig added. Clearing the
            // list dropdown afterwards also removes its blank item.
            this.ddlFinderWebUrl.SelectedValue = "";
            this.ddlFinderListUrl.Items.Clear();
            this.ifsFinderSettings.Visible = false;
            this.cbDebugger.Checked = false;
        }

        /// <summary>
        /// Event wenn der LoadSettings-Button (Laden) gedrückt wird
        /// </summary>
        /// <param name="sender">Objekt was den Aufruf ausgelöst hat</param>
        /// <param name="e">Event-Argumente</param>
        public void btnLoadSettings_OnClick(object sender, EventArgs e)
        {
            // Standardeinstellungen vom Site-Collection Administrator laden
            string editorConfigString = SPUtils.GetEditorSiteConfig(SPContext.Current.Site, Constants.PROPERTY_BAG_CONFIG_SITE);
            // Copies the site-collection settings into the web's form without saving.
            // CmdOK_OnClick writes them to the web's own keys only when OK is pressed.
            string finderConfigString = SPUtils.GetEditorSiteConfig(SPContext.Current.Site, Constants.PROPERTY_BAG_CKFINDER_CONFIG_SITE);
            this.GetEditorConfig(editorConfigString);
            this.GetFinderConfig(finderConfigString);
        }

        #endregion

        #region Bottom-Buttons

        /// <summary>
        /// Event wenn der Abbruch-Button gedrückt wird
        /// </summary>
        /// <param name="sender">Objekt was den Aufruf ausgelöst hat</param>
        /// <param name="e">Event-Argumente</param>
        public void CmdCancel_OnClick(object sender, EventArgs e)
        {
            // Je nach Scope umleiten in Site-Einstellungen oder Web-Einstellungen
            if (settingsScope == SettingsScope.List)
            {
                // For List scope the redirect inserts currentID as the list ID. Every other scope
                // returns to the site settings page. SPRedirectFlags.UseSource lets a Source value
                // in the request override the target.
                SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/listedit.aspx?List={" + currentID + "}", SPRedirectFlags.UseSource, HttpContext.Current);
            }
            else
                SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/settings.aspx", SPRedirectFlags.UseSource, HttpContext.Current);
        }



        /// <summary>
        /// Event wenn der OK-Button gedrückt wird
        /// </summary>
        /// <param name="sender">Objekt was den Aufruf ausgelöst hat</param>
        /// <param name="e">Event-Argumente</param>
        public void CmdOK_OnClick(object sender, EventArgs e)
        {
            // editorConfigEnabled decides whether settings for this scope are written below.
            // oldeditorConfigEnabled holds the web's stored status before this save.
            bool editorConfigEnabled = false; // Konfiguration auf dieser Ebene aktiv
            bool oldeditorConfigEnabled = false;    // vorher Konfiguration auf dieser Ebene aktiv
            string propertyBagKey = "";

            //Anpassung Ribbon
            bool ribbonEnabled = (settingsScope == SettingsScope.Site) || (this.radEnableFunctionYes.Checked == true);
            // The ribbon is changed only when the stored activation state differs from the wanted
            // one. For example, a web that is not yet activated and now set to Yes gets
            // EnableRibbon(true). A web that is already activated and still set to Yes is left
            // alone.
            if (!(SPUtils.EditorActivatedOnWeb(SPContext.Current.Web)) && ribbonEnabled)
                SPUtils.EnableRibbon(SPContext.Current.Web, ribbonEnabled, true);
            else if ((SPUtils.EditorActivatedOnWeb(SPContext.Current.Web)) && !ribbonEnabled)
                SPUtils.EnableRibbon(SPContext.Current.Web, ribbonEnabled, true);

            // Wenn Scope == Site, dann Editor automatisch aktivieren, da Web Scope nicht mehr sichtbar ist
            if (settingsScope == SettingsScope.Site)
            {
                // Site scope always counts as enabled, so the site-collection keys are written on
                // every save.
                editorConfigEnabled = true;
            }
            // Abfangen um bei einem darüberliegenden Fall nicht alle Einstellungen auf "Nein" zu stellen und somit die darunterliegenden Webs zu löschen
            else
            {
                // testen ob Editor auf Web bereits aktiv ist
                oldeditorConfigEnabled = SPUtils.EditorActivatedOnWeb(SPContext.Current.Web);
                // Editor auf Web nun aktiv?
                editorConfigEnabled = this.radEnableFunctionYes.Checked;

                // Editor war nicht aktiv, ist aber nun aktiviert
                if (oldeditorConfigEnabled == false && editorConfigEnabled == true)
                {
                    // ckeditorsettings_status_[weburl] = true/false
                    propertyBagKey = Constants.PROPERTY_BAG_STATUS + SPContext.Current.Web.ID.ToString();
                    // The status key is written only on the off-to-on and on-to-off transitions.
                    // Saving with no change in activation leaves it untouched.
                    SPUtils.SetPropertyBagValue(SPContext.Current.Web, propertyBagKey, editorConfigEnabled.ToString());
                }
                // Editor war aktiv, ist aber nun nicht mehr aktiviert
                else if(oldeditorConfigEnabled == true && editorConfigEnabled == false)
                {
                    try
                    {
                        // ckeditorsettings_status_[weburl] = true/false
                        propertyBagKey = Constants.PROPERTY_BAG_STATUS + SPContext.Current.Web.ID.ToString();
                        // Disabling a web removes its inherit, config and finder keys after
                        // setting the status to false. A failure in any of these steps skips the
                        // rest silently.
                        SPUtils.SetPropertyBagValue(SPContext.Current.Web, propertyBagKey, editorConfigEnabled.ToString());

                        // Spezifische Einstellungen löschen
                        propertyBagKey = Constants.PROPERTY_BAG_INHERIT + this.currentID;
                        // Uses currentID, the web's ID, as the key suffix, the same suffix the
                        // writes below use, so these deletes remove exactly those keys.
                        SPUtils.DeletePropertyBagValue(SPContext.Current.Web, propertyBagKey);

                        propertyBagKey = Constants.PROPERTY_BAG_CONFIG + this.currentID;
                        SPUtils.DeletePropertyBagValue(SPContext.Current.Web, propertyBagKey);

                        propertyBagKey = Constants.PROPERTY_BAG_CKFINDER_CONFIG + this.currentID;
                        SPUtils.DeletePropertyBagValue(SPContext.Current.Web, propertyBagKey);
                    }
                    catch
                    { }
                }

            }


            // Einstellungen für diesen Scope setzen
            if (editorConfigEnabled == true)
            {
                // Site scope writes to the root web with its ID as suffix. Other scopes write to
                // the current web with currentID. Nothing is written when the editor ends up
                // disabled.
                if (settingsScope == SettingsScope.Site)
                {
                    // ckeditorsettings_site_config_[id]
                    propertyBagKey = Constants.PROPERTY_BAG_CONFIG_SITE + SPContext.Current.Site.RootWeb.ID.ToString();
                    // The editor XML is written on every save, including inheriting webs. Their
                    // form then holds the site values loaded in OnLoad.
                    SPUtils.SetPropertyBagValue(SPContext.Current.Site.RootWeb, propertyBagKey, CreateEditorConfigXml());

                    // ckfindersettings_site_config_[id]
                    propertyBagKey = Constants.PROPERTY_BAG_CKFINDER_CONFIG_SITE + SPContext.Current.Site.RootWeb.ID.ToString();
                    // The finder is stored as presence or absence of its key, which
                    // GetFinderConfig reads back as enabled or disabled.
                    if (this.radEnableCKFinderYes.Checked == true)
                        SPUtils.SetPropertyBagValue(SPContext.Current.Site.RootWeb, propertyBagKey, CreateFinderConfigXml());
                    else
                        SPUtils.DeletePropertyBagValue(SPContext.Current.Site.RootWeb, propertyBagKey);

                    // ckeditorsettings_debugger_[id]
                    SPUtils.SetPropertyBagValue(SPContext.Current.Site.RootWeb, Constants.PROPERTY_BAG_DEBUGGER + SPContext.Current.Site.RootWeb.ID.ToString(), this.cbDebugger.Checked.ToString());
                }
                else
                {
                    // ckeditorsettings_inherit_[weburl] = true/false
                    propertyBagKey = Constants.PROPERTY_BAG_INHERIT + this.currentID;
                    // Inheritance is stored as "True" or "False" from bool.ToString().
                    SPUtils.SetPropertyBagValue(SPContext.Current.Web, propertyBagKey, radInheritYes.Checked.ToString());

                    // ckeditorsettings_config_[weburl]
                    propertyBagKey = Constants.PROPERTY_BAG_CONFIG + this.currentID;
                    // Builds the XML from the form's current state, including rows of the dynamic
                    // tables that were not hidden by a delete click.
                    SPUtils.SetPropertyBagValue(SPContext.Current.Web, propertyBagKey, CreateEditorConfigXml());

                    // ckfindersettings_config_[weburl]
                    propertyBagKey = Constants.PROPERTY_BAG_CKFINDER_CONFIG + this.currentID;
                    // When the finder is off, the web's finder key is deleted rather than stored
                    // empty.
                    if (this.radEnableCKFinderYes.Checked == true)
                        SPUtils.SetPropertyBagValue(SPContext.Current.Web, propertyBagKey, CreateFinderConfigXml());
                    else
                        SPUtils.DeletePropertyBagValue(SPContext.Current.Web, propertyBagKey);

                    // ckeditorsettings_debugger_[id]
                    SPUtils.SetPropertyBagValue(SPContext.Current.Web, Constants.PROPERTY_BAG_DEBUGGER + this.currentID, this.cbDebugger.Checked.ToString());
                }
            }

            // Je nach Scope umleiten in Site-Einstellungen oder Web-Einstellungen
            if (settingsScope == SettingsScope.List)
            {
                // The save ends with the same redirect as Cancel, so OK leaves the page even when
                // nothing was written.
                SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/listedit.aspx?List={" + currentID + "}", SPRedirectFlags.UseSource, HttpContext.Current);
            }
            else
            {
                SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/settings.aspx", SPRedirectFlags.UseSource, HttpContext.Current);
            }
        }

        #endregion

        #region Table Controls

        /// <summary>
        /// Event wenn ein Button zum Hinzufügen einer neuen Dictionary-Zeile gedrückt wird
        /// </summary>
        /// <param name="sender">Objekt das den Aufruf gestartet hat</param>
        /// <param name="e">Eventargs</param>
        protected void btnAddDicValue_Click(object sender, EventArgs e)
        {
            // Welcher Button hat den Aufruf gestartet
            Button btn = sender as Button;
            // The sender's CommandArgument must hold the ID of the target table. The lookup result
            // is cast to Table without a null check.
            string tblID = btn.CommandArgument;

            // Tabelle aus dem Button übergeben, aktuelle Anzahl an Controls in der Tabelle auslesen
            Table tbl = (Table)this.FindControlRecursive(this.Page, tblID);
            // Throws KeyNotFoundException for a table that is not in controlsDictionary. The
            // handler only serves plain dictionary tables.
            string viewStateName = this.controlsDictionary[tbl.ID];
            // Example: a counter of 2 creates the row with index 2 and raises the counter to 3.
            // The rebuild on the next postback then recreates indexes 0 to 2.
            int numControls = (int)this.ViewState[viewStateName];

            // Control erzeugen
            CreateDicControl(tbl, numControls, "");

            // ViewState-Eigenschaft um 1 erhöhen
            this.ViewState[viewStateName] = (int)this.ViewState[viewStateName] + 1;
        }

        /// <summary>
        /// Event wenn ein Button zum Hinzufügen einer neuen Dictionary-Zeile gedrückt wird
        /// </summary>
        /// <param name="sender">Objekt das den Aufruf gestartet hat</param>
        /// <param name="e">Eventargs</param>
        protected void btnAddFileDicValue_Click(object sender, EventArgs e)
        {
            // Welcher Button hat den Aufruf gestartet
            Button btn = sender as Button;
            // Same flow as btnAddDicValue_Click, but for tables in fileDicControlsDictionary. The
            // new row gets upload and delete buttons.
            string tblID = btn.CommandArgument;

            // Tabelle aus dem Button übergeben, aktuelle Anzahl an Controls in der Tabelle auslesen
            Table tbl = (Table)this.FindControlRecursive(this.Page, tblID);
            // The counter key comes from the file-dictionary map, so this handler fails for tables
            // registered in the other maps.
            string viewStateName = this.fileDicControlsDictionary[tbl.ID];
            int numControls = (int)this.ViewState[viewStateName];

            // Control erzeugen
            CreateFileDicControl(tbl, numControls, "");

            // ViewState-Eigenschaft um 1 erhöhen
            this.ViewState[viewStateName] = (int)this.ViewState[viewStateName] + 1;
        }

        /// <summary>
        /// Event wenn ein Button zum Löschen einer Dictionary-Zeile gedrückt wird
        /// </summary>
        /// <param name="sender">Objekt das den Aufruf gestartet hat</param>
        /// <param name="e">Eventargs</param>
        void btnDeleteDicValue_Click(object sender, EventArgs e)
        {
            // Welcher Button hat den Aufruf gestartet
            Button btn = sender as Button;
            // CommandArgument was set to the row ID when the row was built, so the recursive
            // search returns that row.
            string rowID = btn.CommandArgument;

            // Zeile holen und unsichtbar schalten, weil sie unterhalb sonst neu generiert wird.
            TableRow row = this.FindControlRecursive(this.Page, rowID) as TableRow;
            // The row is hidden rather than removed and the counter is left unchanged. The rebuild
            // scheme therefore keeps the same index-to-ID mapping, and CreateConfigString skips
            // the hidden row when saving.
            row.Visible = false;
        }

        #endregion

        #endregion
    }
}
