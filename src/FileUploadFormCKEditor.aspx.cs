/*
 * Popup page that stores an uploaded .css or .js file in the CKEditorFiles library of the site
 * collection's root web and hands its server-relative URL back to the opening window. The upload
 * handler writes a script that puts the URL into the opener element whose id is the GUID query
 * value and then closes the popup; the cancel handler only closes it. A failure while adding the
 * file is shown in errorLabel instead.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace CKEditorForSharePoint
{
    public class FileUploadForm : LayoutsPageBase
    {
        #region Fields

        protected System.Web.UI.WebControls.FileUpload fileUploader;
        protected Label errorLabel;
        protected Button btnUpload;
        protected Button btnCancel;

        #endregion

        #region Event Methods

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
       
            btnUpload.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonUpload");
            btnCancel.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonCancel");
        }

        protected void btnCancel_Click(Object sender, EventArgs e)
        {
            Page.Response.Write("<script language='javascript'>window.close();</script>");
        }

        protected void btnUpload_Click(Object sender, EventArgs e)
        {
            // An empty or missing upload returns without any message.
            if (fileUploader.FileBytes.Length == 0 || string.IsNullOrEmpty(fileUploader.FileName))
                return;

            // Only the style sheets and scripts that the settings page asks for are stored.
            string extension = System.IO.Path.GetExtension(fileUploader.FileName).ToLowerInvariant();
            // The extension is lowercased above, so 'Style.CSS' passes, while a name with no
            // extension gives an empty string and is rejected.
            if (extension != ".css" && extension != ".js")
            {
                errorLabel.Visible = true;
                errorLabel.Text = SPUtils.GetResource(SPContext.Current.Web, "FileUploadTypeNotAllowed");
                return;
            }

            // Opened with the current user's rights, so only a user who may add files to the library stores one.
            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb web = site.RootWeb)
                {
                    web.AllowUnsafeUpdates = true;
                    SPList list = web.GetList(web.Url + "/CKEditorFiles/");

                    try
                    {
                        string uniqueFileName = SPUtils.GetUniqueFileName(list.RootFolder, fileUploader.FileName);

                        // With overwrite false, Files.Add raises an exception for a name already
                        // in the folder, which the catch shows in errorLabel.
                        SPFile uploadedFile = list.RootFolder.Files.Add(uniqueFileName, fileUploader.FileBytes, false);
                        uploadedFile.Update();

                        // uploadedFile.Url is relative to the web, so a root web '/' gives
                        // '/CKEditorFiles/a.css' and '/sites/x' gives
                        // '/sites/x/CKEditorFiles/a.css'.
                        string url = web.ServerRelativeUrl;
                        if (!url.EndsWith("/")) url += "/";
                        url += uploadedFile.Url;

                        // Both values are encoded as ECMAScript string literals because they sit
                        // inside quoted strings in the script.
                        Page.Response.Write(@"<script language='javascript'>
                                        opener.document.getElementById('" + SPHttpUtility.EcmaScriptStringLiteralEncode(Page.Request.QueryString["GUID"]) + @"').value = '" + SPHttpUtility.EcmaScriptStringLiteralEncode(url) + @"';
                                        window.close();
                                      </script>");
                    }
                    catch (Exception ex)
                    {
                        errorLabel.Visible = true;
                        errorLabel.Text = ex.Message;
                    }
                }
            }
        }
        #endregion
    }

}
