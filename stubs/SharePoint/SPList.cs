// Plain stand-in for the SharePoint host (Microsoft.SharePoint): SharePoint cannot be had here.
// Lists, folders, files and items, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101, Survey = 102, PictureLibrary = 109 }

    public enum PAGETYPE { PAGE_DISPLAYFORM = 4 }

    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb web;
        private readonly List<SPList> lists = new List<SPList>();

        internal SPListCollection(SPWeb web) { this.web = web; }

        /// <summary>Makes a list whose root folder is &lt;web&gt;/&lt;title&gt; and returns its id.</summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            SPList list = templateType == SPListTemplateType.PictureLibrary ? new SPPictureLibrary() : new SPList();
            // Every template gets its root folder under the title at the web's root. SharePoint
            // puts a generic list under Lists/ instead.
            list.Init(web, title, templateType);
            lists.Add(list);
            return list.ID;
        }

        public SPList this[Guid uniqueID]
        {
            get
            {
                foreach (SPList list in lists)
                    if (list.ID == uniqueID)
                        return list;
                throw new ArgumentException("No list has the id " + uniqueID);
            }
        }

        public SPList this[int index] { get { return lists[index]; } }

        public int Count { get { return lists.Count; } }

        public IEnumerator GetEnumerator() { return lists.GetEnumerator(); }
    }

    public class SPList
    {
        internal readonly List<SPFolder> Folders = new List<SPFolder>();
        internal readonly List<SPListItem> AllItems = new List<SPListItem>();
        private int lastItemId;

        internal void Init(SPWeb web, string title, SPListTemplateType templateType)
        {
            ID = Guid.NewGuid();
            Title = title;
            BaseTemplate = templateType;
            RootFolder = new SPFolder(web, this, null, title, true);
            Folders.Add(RootFolder);
        }

        public Guid ID { get; private set; }
        public string Title { get; private set; }
        /// <summary>
        /// Always false here, with no way to change it, while SharePoint lets a list be hidden.
        /// </summary>
        public bool Hidden { get; private set; }
        public SPListTemplateType BaseTemplate { get; private set; }
        public SPFolder RootFolder { get; private set; }
        public SPListItemCollection Items { get { return new SPListItemCollection(this, RootFolder, AllItems); } }
        public SPFormCollection Forms { get { return new SPFormCollection(this); } }

        /// <summary>The direct children of the query's folder (the root folder when none is set).</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            // Only the query's folder is applied here. SharePoint also filters and orders items by
            // the query's CAML.
            SPFolder folder = query.Folder ?? RootFolder;
            return new SPListItemCollection(this, folder, AllItems.FindAll(item => item.ParentFolder.UniqueId == folder.UniqueId));
        }

        internal SPListItem NewItem(SPFolder parentFolder)
        {
            SPListItem item = new SPListItem(++lastItemId, parentFolder);
            AllItems.Add(item);
            return item;
        }
    }

    public class SPPictureLibrary : SPList { }

    public class SPQuery
    {
        public SPFolder Folder { get; set; }
    }

    public class SPFormCollection
    {
        private readonly SPList list;

        internal SPFormCollection(SPList list) { this.list = list; }

        public SPForm this[PAGETYPE type]
        {
            // Every form type gives DispForm.aspx directly under the list's root folder.
            // SharePoint gives the form that matches the type and places a document library's
            // forms under its Forms folder.
            get { return new SPForm(SPUrl.Path(list.RootFolder.ServerRelativeUrl) + "/DispForm.aspx"); }
        }
    }

    public class SPForm
    {
        internal SPForm(string url) { ServerRelativeUrl = url; }

        public string ServerRelativeUrl { get; private set; }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly SPFolder folder;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, SPFolder folder, List<SPListItem> items)
        {
            this.list = list;
            this.folder = folder;
            this.items = items;
        }

        public int Count { get { return items.Count; } }

        /// <summary>Adds a plain item to the list's root folder.</summary>
        public SPListItem Add()
        {
            return list.NewItem(folder);
        }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPListItem
    {
        private readonly Hashtable fields = new Hashtable();

        internal SPListItem(int id, SPFolder parentFolder)
        {
            ID = id;
            ParentFolder = parentFolder;
        }

        internal SPFolder ParentFolder { get; private set; }

        public int ID { get; private set; }
        public SPFolder Folder { get; internal set; }
        public SPFile File { get; internal set; }
        public string Title { get { return this["Title"] as string; } }
        public string Name { get { return File != null ? File.Name : Folder != null ? Folder.Name : null; } }

        public object this[string fieldName]
        {
            // An unknown field name reads as null here, and any name can be set. SharePoint throws
            // for a field the list does not have.
            get { return fields[fieldName]; }
            set { fields[fieldName] = value; }
        }
    }

    public class SPFolder
    {
        private readonly SPWeb web;
        private readonly SPList list;

        internal SPFolder(SPWeb web, SPList list, SPFolder parent, string name, bool exists)
        {
            this.web = web;
            this.list = list;
            UniqueId = Guid.NewGuid();
            Exists = exists;
            Name = name;
            Url = parent == null ? name : parent.Url + "/" + name;
            Files = new SPFileCollection(this);
            SubFolders = new SPFolderCollection(this);
        }

        public bool Exists { get; private set; }
        public Guid UniqueId { get; private set; }
        public Guid ParentListId { get { return list == null ? Guid.Empty : list.ID; } }
        public string Name { get; private set; }
        /// <summary>URL relative to the web.</summary>
        public string Url { get; private set; }
        public string ServerRelativeUrl { get { return SPUrl.Path(web.ServerRelativeUrl) + "/" + Url.TrimStart('/'); } }
        public SPFileCollection Files { get; private set; }
        public SPFolderCollection SubFolders { get; private set; }

        internal SPList List { get { return list; } }
        internal SPWeb Web { get { return web; } }
    }

    public class SPFolderCollection
    {
        private readonly SPFolder folder;

        internal SPFolderCollection(SPFolder folder) { this.folder = folder; }

        /// <summary>Creates a subfolder with the given name.</summary>
        public SPFolder Add(string url)
        {
            SPFolder subFolder = new SPFolder(folder.Web, folder.List, folder, url.Trim('/'), true);
            folder.List.Folders.Add(subFolder);
            folder.List.NewItem(folder).Folder = subFolder;
            return subFolder;
        }
    }

    public class SPFileCollection
    {
        private readonly SPFolder folder;
        private readonly Dictionary<string, SPFile> files = new Dictionary<string, SPFile>(StringComparer.OrdinalIgnoreCase);

        internal SPFileCollection(SPFolder folder) { this.folder = folder; }

        /// <summary>Stores a file in the folder; a file of the same name is replaced only with overwrite.</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            SPFile existing;
            if (files.TryGetValue(urlOfFile, out existing))
            {
                if (!overwrite)
                    throw new IOException("A file named " + urlOfFile + " already exists.");
                existing.Content = file;
                return existing;
            }
            SPFile added = new SPFile(folder, urlOfFile, file);
            files[urlOfFile] = added;
            folder.List.NewItem(folder).File = added;
            return added;
        }

        /// <summary>The file of that name; throws when there is none.</summary>
        public SPFile this[string urlOfFile]
        {
            get
            {
                SPFile file;
                if (!files.TryGetValue(urlOfFile, out file))
                    throw new ArgumentException("No file named " + urlOfFile);
                return file;
            }
        }
    }

    public class SPFile
    {
        private readonly SPFolder folder;

        internal SPFile(SPFolder folder, string name, byte[] content)
        {
            this.folder = folder;
            Name = name;
            Content = content;
        }

        internal byte[] Content { get; set; }

        /// <summary>
        /// Always true in this stub, unlike SharePoint, which reports whether the file is present.
        /// </summary>
        public bool Exists { get { return true; } }
        public string Name { get; private set; }
        /// <summary>URL relative to the web.</summary>
        public string Url { get { return folder.Url + "/" + Name; } }
        public string ServerRelativeUrl { get { return folder.ServerRelativeUrl + "/" + Name; } }

        /// <summary>
        /// Does nothing here. SharePoint saves the file's changes, while this stub already keeps
        /// content set through Add.
        /// </summary>
        public void Update() { }
    }
}
