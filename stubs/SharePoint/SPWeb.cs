// Plain stand-in for the SharePoint host (Microsoft.SharePoint): SharePoint cannot be had here.
// Webs, their property bags, features and subwebs, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;

namespace Microsoft.SharePoint
{
    public class SPWeb : IDisposable
    {
        private readonly SPSite.State site;

        internal SPWeb(SPSite.State site, string serverRelativeUrl, string title)
        {
            this.site = site;
            ID = Guid.NewGuid();
            ServerRelativeUrl = serverRelativeUrl;
            Title = title;
            // Every web is en-US here, whereas SharePoint uses the locale the web was created or
            // set with.
            Locale = new CultureInfo("en-US");
            Properties = new SPPropertyBag();
            Features = new SPFeatureCollection(this);
            Lists = new SPListCollection(this);
            Webs = new SPWebCollection(this, new List<SPWeb>());
        }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public string ServerRelativeUrl { get; private set; }
        public CultureInfo Locale { get; private set; }
        public uint Language { get { return (uint)Locale.LCID; } }
        public SPPropertyBag Properties { get; private set; }
        public SPFeatureCollection Features { get; private set; }
        public SPListCollection Lists { get; private set; }
        public SPWebCollection Webs { get; private set; }
        public bool AllowUnsafeUpdates { get; set; }
        public SPSite Site { get { return new SPSite(site, null); } }

        /// <summary>Absolute URL: the site collection's host followed by the server-relative URL.</summary>
        public string Url
        {
            get
            {
                Uri siteUri = new Uri(site.Url);
                return siteUri.GetLeftPart(UriPartial.Authority) + SPUrl.Path(ServerRelativeUrl);
            }
        }

        /// <summary>The list whose root folder has the given absolute or server-relative URL.</summary>
        public SPList GetList(string strUrl)
        {
            foreach (SPList list in Lists)
                if (string.Equals(SPUrl.Path(list.RootFolder.ServerRelativeUrl), SPUrl.Path(strUrl), StringComparison.OrdinalIgnoreCase))
                    return list;
            throw new FileNotFoundException("No list at " + strUrl);
        }

        /// <summary>The folder at the given URL; a folder with Exists == false when there is none.</summary>
        public SPFolder GetFolder(string strUrl)
        {
            foreach (SPList list in Lists)
                foreach (SPFolder folder in list.Folders)
                    if (string.Equals(SPUrl.Path(folder.ServerRelativeUrl), SPUrl.Path(strUrl), StringComparison.OrdinalIgnoreCase))
                        return folder;
            return new SPFolder(this, null, null, strUrl, false);
        }

        /// <summary>
        /// Does nothing here, while SharePoint's Dispose releases the web's unmanaged resources.
        /// </summary>
        public void Dispose() { }

        internal SPSite.State SiteState { get { return site; } }
    }

    /// <summary>A web's property bag: keys are case-insensitive.</summary>
    public class SPPropertyBag : StringDictionary
    {
        /// <summary>
        /// Does nothing here. SharePoint's Update writes the bag to the content database, so in
        /// this stub the values live only in memory.
        /// </summary>
        public void Update() { }
    }

    public class SPWebCollection : IEnumerable
    {
        private readonly SPWeb parent;
        private readonly List<SPWeb> webs;

        internal SPWebCollection(SPWeb parent, List<SPWeb> webs)
        {
            this.parent = parent;
            this.webs = webs;
        }

        public int Count { get { return webs.Count; } }

        /// <summary>Creates a subweb at the given URL relative to the parent web.</summary>
        public SPWeb Add(string strWebUrl)
        {
            SPWeb web = new SPWeb(parent.SiteState, SPUrl.Path(parent.ServerRelativeUrl) + "/" + strWebUrl.Trim('/'), strWebUrl.Trim('/'));
            webs.Add(web);
            return web;
        }

        public IEnumerator GetEnumerator() { return webs.GetEnumerator(); }
    }

    public class SPFeature
    {
        internal SPFeature(object parent) { Parent = parent; }

        public object Parent { get; private set; }
    }

    public class SPFeatureCollection
    {
        private readonly Dictionary<Guid, SPFeature> features = new Dictionary<Guid, SPFeature>();
        private readonly object parent;

        internal SPFeatureCollection(object parent) { this.parent = parent; }

        /// <summary>The active feature with that id, or null.</summary>
        public SPFeature this[Guid featureId]
        {
            get
            {
                SPFeature feature;
                features.TryGetValue(featureId, out feature);
                return feature;
            }
        }

        public SPFeature Add(Guid featureId, bool force)
        {
            // force is ignored, and a feature already present is simply returned. SharePoint
            // throws when activating an active feature without force, and it runs the feature's
            // receiver, which this stub never calls.
            if (!features.ContainsKey(featureId))
                features[featureId] = new SPFeature(parent is SPSite.State ? new SPSite((SPSite.State)parent, null) : parent);
            return features[featureId];
        }

        public void Remove(Guid featureId, bool force)
        {
            features.Remove(featureId);
        }
    }

    public abstract class SPFeatureReceiver
    {
        public abstract void FeatureActivated(SPFeatureReceiverProperties properties);
        public abstract void FeatureDeactivating(SPFeatureReceiverProperties properties);
        public abstract void FeatureInstalled(SPFeatureReceiverProperties properties);
        public abstract void FeatureUninstalling(SPFeatureReceiverProperties properties);
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public class SPField { }

    public class SPFieldMultiLineText : SPField
    {
        public SPRichTextMode RichTextMode { get; set; }
    }

    public enum SPRichTextMode { Compatible, FullHtml }
}
