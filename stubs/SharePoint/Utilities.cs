// Plain stand-in for the SharePoint host (Microsoft.SharePoint.Utilities): SharePoint cannot be had here.
using System;
using System.Web;
using System.Xml;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags { Default = 0, DoNotEncodeUrl = 1, UseSource = 2 }

    public static class SPUtility
    {
        /// <summary>The hive's Resources folder, relative to the working directory as the product's own hive paths are.</summary>
        private const string ResourcesFolder = "C:/Program Files/Common Files/Microsoft Shared/web server extensions/12/Resources/";

        /// <summary>Reads Key from File.resx for "$Resources:File,Key"; gives the source back when it has no such value.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            string reference = source.StartsWith("$Resources:") ? source.Substring("$Resources:".Length) : source;
            string file = defaultResourceFile;
            string key = reference;
            int comma = reference.IndexOf(',');
            if (comma >= 0)
            {
                file = reference.Substring(0, comma);
                key = reference.Substring(comma + 1);
            }
            XmlDocument resx = new XmlDocument();
            resx.Load(ResourcesFolder + file + ".resx");
            foreach (XmlNode data in resx.DocumentElement.SelectNodes("data"))
            {
                if (data.Attributes["name"] != null && data.Attributes["name"].Value == key && data.SelectSingleNode("value") != null)
                    return data.SelectSingleNode("value").InnerText;
            }
            return source;
        }

        /// <summary>Redirects the response; with UseSource a "Source" query value wins.</summary>
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            string source = context.Request.QueryString["Source"];
            if ((flags & SPRedirectFlags.UseSource) != 0 && !string.IsNullOrEmpty(source))
                url = source;
            context.Response.Redirect(url, true);
            return true;
        }
    }

    public static class SPUrlUtility
    {
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            return baseUrlPath.TrimEnd('/') + "/" + additionalNodes.TrimStart('/');
        }
    }

    public static class SPHttpUtility
    {
        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            return HttpUtility.JavaScriptStringEncode(scriptLiteralToEncode);
        }
    }
}
