using System;
using System.IO;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CKEditorForSharePoint.Tests
{
    /// <summary>
    /// Lays the hive out (hive.sh) under a temporary working directory (read with MONO_IOMAP=all),
    /// makes a fresh site collection in the stand-in farm and opens requests in it.
    /// </summary>
    public static class Farm
    {
        public const string Hive = "C:/Program Files/Common Files/Microsoft Shared/web server extensions/12/";

        private static string workingDirectory;

        public static void LayHive()
        {
            if (workingDirectory != null)
                return;
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "hive.sh")))
                root = Path.GetDirectoryName(root);
            workingDirectory = Path.Combine(Path.GetTempPath(), "ckeditor-tests-" + Guid.NewGuid().ToString("N"));
            System.Diagnostics.Process.Start("bash", "\"" + Path.Combine(root, "hive.sh") + "\" \"" + workingDirectory + "\"").WaitForExit();
            Environment.CurrentDirectory = workingDirectory;
        }

        /// <summary>A new site collection with a subweb, opened as the current request.</summary>
        public static SPSite NewSite()
        {
            LayHive();
            string url = "http://farm.test/sites/s" + Guid.NewGuid().ToString("N");
            SPSite site = SPWebService.ContentService.WebApplications.GetValue<SPWebApplication>().Sites.Add(url);
            site.RootWeb.Webs.Add("sub");
            Open(url + "/default.aspx");
            return site;
        }

        public static void Open(string url)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", url, ""), new HttpResponse(new StringWriter()));
        }

        /// <summary>Activates the site feature as SharePoint does: adds it, then calls the receiver.</summary>
        public static void ActivateSiteFeature(SPSite site)
        {
            SPFeature feature = site.Features.Add(Constants.CKEDITOR_FEATURE_ID, true);
            new FeatureReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = feature });
        }
    }
}
