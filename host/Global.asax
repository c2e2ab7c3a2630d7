<%@ Application Language="C#" %>
<%-- Example host: a plain stand-in for SharePoint at deployment and activation. --%>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<%@ Import Namespace="CKEditorForSharePoint" %>
<script runat="server">
    // SharePoint's part at deployment and activation: lays out the farm, installs the solution and
    // activates its farm and site collection features.
    void Application_Start(object sender, EventArgs e)
    {
        string url = System.Configuration.ConfigurationManager.AppSettings["SiteUrl"];
        SPSite site = SPWebService.ContentService.WebApplications.GetValue<SPWebApplication>().Sites.Add(url);
        site.RootWeb.Webs.Add("sub").Title = "Subweb";
        site.RootWeb.Lists.Add("Pictures", "", SPListTemplateType.PictureLibrary);
        SPList documents = site.RootWeb.Lists[site.RootWeb.Lists.Add("Documents", "", SPListTemplateType.DocumentLibrary)];
        documents.RootFolder.SubFolders.Add("Folder");
        documents.RootFolder.Files.Add("readme.txt", System.Text.Encoding.UTF8.GetBytes("readme"), true);
        SPList tasks = site.RootWeb.Lists[site.RootWeb.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
        tasks.Items.Add()["Title"] = "First task";
        tasks.Items.Add()["Title"] = "Second task";

        new FeatureReceiver().FeatureInstalled(new SPFeatureReceiverProperties());
        new FeatureFarmReceiver().FeatureActivated(new SPFeatureReceiverProperties());
        SPFeature feature = site.Features.Add(Constants.CKEDITOR_FEATURE_ID, true);
        new FeatureReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = feature });
    }
</script>
