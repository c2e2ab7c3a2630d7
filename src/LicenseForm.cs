/*
 * Farm license page that shows the hardware key, license status and any stored serial number, and
 * lets an administrator activate a serial, extend a trial or delete the stored serial. OnLoad
 * reads the state through SecurityUtilities and SPUtils on every request and decides which
 * controls are editable or visible. The OK and extend handlers verify against the first alternate
 * URL of the central administration application and, on success, redirect by farm major build, 12
 * to operations.aspx and 14 to systemsettings.aspx. A failed check keeps the user on the page with
 * lblError shown.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web;
using Microsoft.SharePoint.WebPartPages;
namespace CKEditorForSharePoint
{
    public class LicenseForm : LayoutsPageBase
    {
        /// <summary>
        /// These strings are only assigned in OnLoad, and within this class only LicenseStatus is
        /// read again.
        /// </summary>
        protected string PageTitle = "";
        protected string PageTitleInArea = "";
        protected string PageDescription = "";
        protected string HardwareKey = "";
        protected string LicenseStatus = "";

        protected string ProductName = "";
        protected string ProductNameDesc = "";
        protected string LicenseStatusDesc = "";
        protected string HardwareKeyDesc = "";
        protected string SerialNumberDesc = "";

        protected Button btnCancel;
        protected Button btnOK;
        protected Button btnExtend;
        protected TextBox txtSerialNo;
        protected Label lblError;
        protected Panel pnlProduckKey;
        protected Button btnDeleteLicense;
        protected InputFormSection ifsLicense;
        protected InputFormControl ifcLicense;

        protected override void OnLoad(EventArgs ea)
        {
            PageTitle = "CKEditor License Manager";
            PageTitleInArea = PageTitle;
            PageDescription = "";

            ifsLicense.Title = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormLicenseTitle");
            ifsLicense.Description = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormLicenseDescription");
            ifcLicense.LabelText = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormLicenseLabelText");


            ProductName = SPUtils.GetResource(SPContext.Current.Web, "ProductName");
            ProductNameDesc = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormProductName");
            LicenseStatusDesc = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormLicenseStatus");
            HardwareKeyDesc = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormHardwareKey");
            SerialNumberDesc = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormSerialNo");

            btnDeleteLicense.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonDeleteLicense");
            btnExtend.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonExtend");
            btnOK.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonOK"); 
            btnCancel.Text = SPUtils.GetResource(SPContext.Current.Web, "ButtonCancel"); 


            // The hardware key and activation state are read fresh on each load; activationLocal
            // drives both the extend button and the status rewrite below.
            SecurityUtilities security = new SecurityUtilities();
            HardwareKey = security.ReturnHardwareKey();
            SecurityUtilities.ActivationState activationLocal = SPUtils.getActivationState();
            LicenseStatus = SPUtils.getLicenseInfo(activationLocal);
            string serialNo = SPUtils.getSerialNo();
            // OnLoad also runs on postbacks before the click handlers, so a stored serial refills
            // the text box from storage, while with none the posted text is kept for CmdOK and
            // CmdExtend.
            if (!string.IsNullOrEmpty(serialNo))
            {
                txtSerialNo.Text = SPUtils.getSerialNo();
                txtSerialNo.Enabled = false;
                btnDeleteLicense.Visible = true;
            }
            else
            {
                txtSerialNo.Enabled = true;
                btnDeleteLicense.Visible = false;
            }

            bool extendTrial = SPUtils.getExtendTrialInfo(); //show extend btn
            // The extend button appears only while getExtendTrialInfo is false and the state is
            // Trial or Expired.
            if (!extendTrial && (activationLocal == SecurityUtilities.ActivationState.Trial || activationLocal == SecurityUtilities.ActivationState.Expired))
            {
                btnExtend.Visible = true;
            }
            else
            {
                btnExtend.Visible = false;
            }
            // After an extension, any state but OK has the status text's first word replaced by
            // the resource text: for a status 'Trial 12 days' the part ' 12 days', space included,
            // is appended.
            if (extendTrial && activationLocal != SecurityUtilities.ActivationState.OK) LicenseStatus = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormLicenseStatusExtendTrialInfo") + LicenseStatus.Remove(0, LicenseStatus.IndexOf(" "));
        }

        public void CmdCancel_OnClick(Object sender, EventArgs e)
        {
            // On a farm major build other than 12 or 14 no redirect is made.
            if (SPFarm.Local.BuildVersion.Major == 12)
                SPUtility.Redirect(SPContext.Current.Web.Url + "/_admin/operations.aspx", SPRedirectFlags.DoNotEncodeUrl, HttpContext.Current);
            else if (SPFarm.Local.BuildVersion.Major == 14)
                SPUtility.Redirect(SPContext.Current.Web.Url + "/systemsettings.aspx", SPRedirectFlags.DoNotEncodeUrl, HttpContext.Current);
        }

        public void CmdOK_OnClick(Object sender, EventArgs e)
        {

            string productKey = Constants.PRODUCT_KEY;
            string serialNo = txtSerialNo.Text.Trim();

            // An empty serial skips verification and goes straight to the redirect; a serial that
            // fails VerifyKeyOnSave shows the activation error and stops.
            if (serialNo != string.Empty && productKey != string.Empty)
            {
                SecurityUtilities security = new SecurityUtilities();

                if (!security.VerifyKeyOnSave(SPAdministrationWebApplication.Local.AlternateUrls[0].Uri.ToString(), productKey, serialNo))
                {
                    lblError.Text = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormErrorActivation");
                    lblError.Visible = true;
                    return;
                }
            }

            if (SPFarm.Local.BuildVersion.Major == 12)
                SPUtility.Redirect(SPContext.Current.Web.Url + "/_admin/operations.aspx", SPRedirectFlags.DoNotEncodeUrl, HttpContext.Current);
            else if (SPFarm.Local.BuildVersion.Major == 14)
                SPUtility.Redirect(SPContext.Current.Web.Url + "/systemsettings.aspx", SPRedirectFlags.DoNotEncodeUrl, HttpContext.Current);

        }
        public void CmdExtend_OnClick(Object sender, EventArgs e)
        {
            string key = Constants.PRODUCT_KEY.ToLowerInvariant() + Constants.PRODUCT_KEY_TO_EXTEND_LICENCE.ToLowerInvariant(); //keys are mixed and the trial extend key is after the base key
            string serialNo = txtSerialNo.Text.Trim();

            SecurityUtilities security = new SecurityUtilities();

            // bSuccess ends true only when the key verifies and ExtendExpirationDate, called with
            // the product Guid and 60, then also succeeds; a false result and an exception both
            // show the same activation error.
            bool bSuccess = false;
            try
            {
                // Verification uses the first alternate URL of the central administration web
                // application and the two keys joined as built above.
                bSuccess = security.VerifyKeyToExtendLicenseOnSave(SPAdministrationWebApplication.Local.AlternateUrls[0].Uri.ToString(), key, serialNo);
                if (bSuccess) //if the key was ok then extend the day
                {
                    bSuccess = security.ExtendExpirationDate(SPContext.Current.Web, new Guid(Constants.PRODUCT_KEY), 60);
                }
                if (!bSuccess)
                {
                    lblError.Text = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormErrorActivation");
                    lblError.Visible = true;
                    return;
                }
            }
            catch
            {
                lblError.Text = SPUtils.GetResource(SPContext.Current.Web, "LicenseFormErrorActivation");
                lblError.Visible = true;
                return;
            }


            if (SPFarm.Local.BuildVersion.Major == 12)
                SPUtility.Redirect(SPContext.Current.Web.Url + "/_admin/operations.aspx", SPRedirectFlags.DoNotEncodeUrl, HttpContext.Current);
            else if (SPFarm.Local.BuildVersion.Major == 14)
                SPUtility.Redirect(SPContext.Current.Web.Url + "/systemsettings.aspx", SPRedirectFlags.DoNotEncodeUrl, HttpContext.Current);

        }
        /// <summary>
        /// Removes the property bag entry named by the lowercased product key, then reloads the
        /// same address so OnLoad reads the license state again.
        /// </summary>
        public void btnDeleteLicense_OnClick(Object sender, EventArgs e)
        {
            //delete only serial no
            SecurityUtilities.DeletePropertyFromBag(Constants.PRODUCT_KEY.ToLowerInvariant());
            SPUtility.Redirect(Page.Request.RawUrl, SPRedirectFlags.Default, HttpContext.Current);
        }
    }
}
