// Plain stand-in for the SharePoint host (Microsoft.SharePoint.Administration): SharePoint cannot be had here.
// One farm in memory: a content web application and central administration, which has a site of its own.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        private static readonly SPFarm local = new SPFarm();

        private SPFarm()
        {
            Id = Guid.NewGuid();
            BuildVersion = new Version(12, 0, 0, 0);
        }

        public static SPFarm Local { get { return local; } }

        public Guid Id { get; private set; }

        /// <summary>12 (SharePoint 2007) unless a test sets 14.</summary>
        public Version BuildVersion { get; set; }
    }

    public class SPWebApplication
    {
        internal SPWebApplication()
        {
            Properties = new Hashtable();
            Sites = new SPSiteCollection(this);
        }

        public SPSiteCollection Sites { get; private set; }
        public SPFarm Farm { get { return SPFarm.Local; } }
        public Hashtable Properties { get; private set; }

        /// <summary>
        /// Does nothing in this stub. In SharePoint, Update saves the web application's changes,
        /// such as Properties, to the farm's configuration database, so here they live only in
        /// memory.
        /// </summary>
        public void Update() { }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        private static SPAdministrationWebApplication local;

        private SPAdministrationWebApplication(Uri url)
        {
            AlternateUrls = new List<SPAlternateUrl> { new SPAlternateUrl(url) };
            Sites.Add(url.ToString());
        }

        public static SPAdministrationWebApplication Local
        {
            get
            {
                // The central administration URL is fixed here when first used, whereas SharePoint
                // reads it from the farm's configuration.
                if (local == null)
                    local = new SPAdministrationWebApplication(new Uri("http://localhost:2007/"));
                return local;
            }
        }

        public List<SPAlternateUrl> AlternateUrls { get; private set; }
    }

    public class SPAlternateUrl
    {
        internal SPAlternateUrl(Uri uri) { Uri = uri; }

        public Uri Uri { get; private set; }
    }

    public class SPWebService
    {
        private static SPWebService administrationService;
        private static SPWebService contentService;

        private SPWebService(SPWebApplication application)
        {
            WebApplications = new SPPersistedObjectCollection<SPWebApplication>();
            WebApplications.Items.Add(application);
        }

        public static SPWebService AdministrationService
        {
            get
            {
                if (administrationService == null)
                    administrationService = new SPWebService(SPAdministrationWebApplication.Local);
                return administrationService;
            }
        }

        public static SPWebService ContentService
        {
            get
            {
                if (contentService == null)
                    contentService = new SPWebService(new SPWebApplication());
                return contentService;
            }
        }

        public SPPersistedObjectCollection<SPWebApplication> WebApplications { get; private set; }
    }

    public class SPPersistedObjectCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();

        /// <summary>The first object of type U.</summary>
        public U GetValue<U>() where U : T
        {
            foreach (T item in Items)
                if (item is U)
                    return (U)item;
            return default(U);
        }

        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class SPSiteCollection : IEnumerable
    {
        private readonly SPWebApplication application;
        internal readonly List<SPSite.State> States = new List<SPSite.State>();

        internal SPSiteCollection(SPWebApplication application) { this.application = application; }

        /// <summary>Creates a site collection with its root web at the given absolute URL.</summary>
        public SPSite Add(string siteUrl)
        {
            // Nothing checks for a site collection already at this URL, which SharePoint rejects.
            // Here a second entry is simply added.
            SPSite.State state = new SPSite.State { Url = siteUrl.TrimEnd('/'), WebApplication = application };
            state.Features = new SPFeatureCollection(state);
            string path = SPUrl.Path(siteUrl);
            state.RootWeb = new SPWeb(state, path.Length == 0 ? "/" : path, "Home");
            States.Add(state);
            return new SPSite(state, null);
        }

        public IEnumerator GetEnumerator()
        {
            foreach (SPSite.State state in States)
                yield return new SPSite(state, null);
        }
    }
}
