// Plain stand-in for the SharePoint host (Microsoft.SharePoint): SharePoint cannot be had here.
// It keeps the farm in memory, with only the members that the project calls and the few that lay out a site.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Keeps the farm's site collections in memory and opens them by id, by the longest URL that
    /// starts a given URL or, within a request, from the request path before /_layouts/. Webs are
    /// found by walking the tree down from the root web and comparing unescaped server-relative
    /// paths without regard to case.
    /// </summary>
    internal static class SPUrl
    {
        /// <summary>Server-relative path of an absolute or server-relative URL, without a trailing slash ("" for the root).</summary>
        internal static string Path(string url)
        {
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = new Uri(url).AbsolutePath;
            return Uri.UnescapeDataString(url).TrimEnd('/');
        }

        /// <summary>True when the path is the prefix or lies below it.</summary>
        internal static bool IsUnder(string path, string prefix)
        {
            return prefix.Length == 0 || string.Equals(path, prefix, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SPSite : IDisposable
    {
        internal class State
        {
            internal Guid Id = Guid.NewGuid();
            internal string Url;
            internal SPWebApplication WebApplication;
            internal SPWeb RootWeb;
            internal SPFeatureCollection Features;
        }

        private readonly State state;
        private readonly string openUrl;

        internal SPSite(State state, string openUrl)
        {
            this.state = state;
            this.openUrl = openUrl;
        }

        public SPSite(Guid id) : this(id, null) { }

        /// <summary>
        /// The user token is ignored, so the site opens with no change of user, unlike SharePoint,
        /// which opens it in that user's context.
        /// </summary>
        public SPSite(Guid id, SPUserToken userToken)
        {
            foreach (State site in AllSites())
                if (site.Id == id)
                    state = site;
            if (state == null)
                throw new FileNotFoundException("No site collection has the id " + id);
        }

        /// <summary>Opens the site collection whose URL is the longest one that starts the given URL.</summary>
        public SPSite(string requestUrl)
        {
            string url = requestUrl.TrimEnd('/');
            foreach (State site in AllSites())
            {
                if ((string.Equals(url, site.Url, StringComparison.OrdinalIgnoreCase) || url.StartsWith(site.Url + "/", StringComparison.OrdinalIgnoreCase))
                    && (state == null || site.Url.Length > state.Url.Length))
                    state = site;
            }
            if (state == null)
                throw new FileNotFoundException("No site collection at " + requestUrl);
            openUrl = requestUrl;
        }

        private static IEnumerable<State> AllSites()
        {
            foreach (SPWebService service in new SPWebService[] { SPWebService.AdministrationService, SPWebService.ContentService })
                foreach (SPWebApplication application in service.WebApplications)
                    foreach (State site in application.Sites.States)
                        yield return site;
        }

        /// <summary>The content site collection whose server-relative URL is the longest one that starts the path.</summary>
        internal static SPSite Find(string path)
        {
            State found = null;
            foreach (SPWebApplication application in SPWebService.ContentService.WebApplications)
                foreach (State site in application.Sites.States)
                    if (SPUrl.IsUnder(path, SPUrl.Path(site.Url)) && (found == null || site.Url.Length > found.Url.Length))
                        found = site;
            return found == null ? null : new SPSite(found, path);
        }

        public Guid ID { get { return state.Id; } }
        public string Url { get { return state.Url; } }
        public SPWeb RootWeb { get { return state.RootWeb; } }
        public SPFeatureCollection Features { get { return state.Features; } }
        public SPWebApplication WebApplication { get { return state.WebApplication; } }
        public SPUser SystemAccount { get { return new SPUser(); } }
        public bool CatchAccessDeniedException { get; set; }

        public SPWebCollection AllWebs
        {
            get
            {
                List<SPWeb> webs = new List<SPWeb>();
                AddTree(webs, state.RootWeb);
                return new SPWebCollection(null, webs);
            }
        }

        private static void AddTree(List<SPWeb> webs, SPWeb web)
        {
            webs.Add(web);
            foreach (SPWeb subWeb in web.Webs)
                AddTree(webs, subWeb);
        }

        /// <summary>The deepest web whose URL starts the URL the site was opened with, else the root web.</summary>
        public SPWeb OpenWeb()
        {
            if (openUrl == null)
                return state.RootWeb;
            string path = SPUrl.Path(openUrl);
            SPWeb found = state.RootWeb;
            foreach (SPWeb web in AllWebs)
                if (SPUrl.IsUnder(path, SPUrl.Path(web.ServerRelativeUrl)) && web.ServerRelativeUrl.Length > found.ServerRelativeUrl.Length)
                    found = web;
            return found;
        }

        /// <summary>Opens the web at the given server-relative URL; throws when there is none.</summary>
        public SPWeb OpenWeb(string strUrl)
        {
            if (strUrl == null)
                throw new ArgumentNullException("strUrl");
            foreach (SPWeb web in AllWebs)
                if (string.Equals(SPUrl.Path(web.ServerRelativeUrl), SPUrl.Path(strUrl), StringComparison.OrdinalIgnoreCase))
                    return web;
            throw new FileNotFoundException("No web at " + strUrl);
        }

        /// <summary>
        /// Disposing does nothing in this stub, while SharePoint's SPSite releases the resources it
        /// holds.
        /// </summary>
        public void Dispose() { }
    }

    public class SPUser
    {
        public SPUserToken UserToken { get { return new SPUserToken(); } }
    }

    public class SPUserToken { }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // The delegate runs as the current caller with no change of identity, unlike
            // SharePoint, which runs it under the application pool account.
            secureCode();
        }
    }

    /// <summary>Inside a request: the site collection and the deepest web whose URL starts the request path.</summary>
    public class SPContext
    {
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                    return null;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null)
                {
                    string path = http.Request.Path;
                    int layouts = path.IndexOf("/_layouts/", StringComparison.OrdinalIgnoreCase);
                    if (layouts >= 0)
                        path = path.Substring(0, layouts);
                    SPSite site = SPSite.Find(SPUrl.Path(path));
                    if (site == null)
                        return null;
                    context = new SPContext { Site = site, Web = site.OpenWeb() };
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPFeatureCollection SiteFeatures { get { return Site.Features; } }
    }
}
