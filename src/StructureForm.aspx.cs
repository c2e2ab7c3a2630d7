/*
 * Serves one level of a site's structure as XML for a navigation tree. The level is either a web,
 * with its subwebs and visible lists, or a list folder, with its subfolders, files and items.
 * OnLoad reads the type, url and weburl query parameters, which default to the current web, and
 * passes control to BuildWebXml or BuildListXml. Both methods write attributes on the links root
 * element and append one link child per entry. The attribute names match the query parameter
 * names, so a child's type, url and weburl can be sent back to expand that node. The response is
 * written as text/xml and then ended.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.Xml;
using log4net;

namespace CKEditorForSharePoint
{
    public class StructureForm : LayoutsPageBase
    {
        /// <summary>
        /// 参数名：加载的url
        /// </summary>
        public const string PARAM_URL = "url";

        /// <summary>
        /// 参数名：加载的类型
        /// </summary>
        public const string PARAM_TYPE = "type";

        /// <summary>
        /// 参数名：列表所属web的url
        /// </summary>
        public const string PARAM_WEBURL = "weburl";

        /// <summary>
        /// 参数名：树节点的标题
        /// </summary>
        public const string PARAM_TITLE = "title";

        /// <summary>
        /// 参数名：是否包含子节点
        /// </summary>
        public const string PARAM_HAS_CHILDREN = "hasChildren";

        /// <summary>
        /// These are the node types written to the type attribute; only web and list are expanded
        /// by OnLoad, and item marks a leaf.
        /// </summary>
        public const string TYPE_LIST = "list";
        public const string TYPE_WEB = "web";
        public const string TYPE_ITEM = "item";

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);


            // Both url and weburl default to the current web, so a request without parameters
            // describes the current web.
            string url = SPContext.Current.Web.ServerRelativeUrl;
            string type = TYPE_WEB;
            string weburl = SPContext.Current.Web.ServerRelativeUrl;


            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><links></links>");

            if (Page.Request.QueryString[PARAM_TYPE] != null)
                type = Page.Request.QueryString[PARAM_TYPE];

            if (Page.Request.QueryString[PARAM_URL] != null)
                url = Page.Request.QueryString[PARAM_URL];

            if (Page.Request.QueryString[PARAM_WEBURL] != null)
                weburl = Page.Request.QueryString[PARAM_WEBURL];

            // List requests take the web url from the "weburl" parameter that the list and folder
            // links carry; it is null when "weburl" is absent.
            if (type == TYPE_LIST)
                weburl = Page.Request.QueryString[PARAM_WEBURL];

            // Any other type, including item, matches neither branch, and the response is an empty
            // links element.
            if (type == TYPE_WEB)
                BuildWebXml(xmlDoc, url);
            else if (type == TYPE_LIST)
                BuildListXml(xmlDoc, weburl, url);

            // Clear discards anything already buffered and End stops further page processing, so
            // the body holds only the XML.
            Page.Response.Clear();
            Page.Response.ContentType = "text/xml";
            Page.Response.Write(xmlDoc.OuterXml);
            Page.Response.End();
        }

        /// <summary>
        /// 生成Web的XML
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="url"></param>
        protected void BuildWebXml(XmlDocument xmlDoc, string url)
        {
            // The root attributes describe the opened web itself, and its children list the direct
            // subwebs first, then the non-hidden lists. Failures are swallowed: a failing entry is
            // skipped, and if the web cannot be opened the root has no attributes.
            XmlNode root = xmlDoc.DocumentElement;
            
            try
            {
                // The url is resolved inside the current site collection, and the using block
                // disposes the opened web.
                using (SPWeb web = SPContext.Current.Site.OpenWeb(url))
                {

                    XmlNode node;

                    XmlAttribute attr = xmlDoc.CreateAttribute(PARAM_TYPE);
                    attr.Value = TYPE_WEB;
                    root.Attributes.Append(attr);

                    attr = xmlDoc.CreateAttribute(PARAM_URL);
                    attr.Value = web.ServerRelativeUrl;
                    root.Attributes.Append(attr);

                    attr = xmlDoc.CreateAttribute(PARAM_TITLE);
                    attr.Value = web.Title;
                    root.Attributes.Append(attr);

                    // Each subweb from Webs is its own object and is disposed after its entry is
                    // written, even when writing the entry threw.
                    foreach (SPWeb subWeb in web.Webs)
                    {
                        try
                        {
                            // The element is appended before its attributes, so a failure partway
                            // leaves a link with only the attributes set so far.
                            node = XmlUtil.AppendElement(root, "link", "");

                            attr = xmlDoc.CreateAttribute(PARAM_TYPE);
                            attr.Value = TYPE_WEB;
                            node.Attributes.Append(attr);

                            attr = xmlDoc.CreateAttribute(PARAM_URL);
                            attr.Value = subWeb.ServerRelativeUrl;
                            node.Attributes.Append(attr);

                            attr = xmlDoc.CreateAttribute(PARAM_TITLE);
                            attr.Value = subWeb.Title;
                            node.Attributes.Append(attr);

                            attr = xmlDoc.CreateAttribute(PARAM_HAS_CHILDREN);
                            // This is true when the subweb has subwebs, or when it has lists and
                            // the first of them is not hidden. For example, no subwebs and a
                            // hidden Lists[0] gives false.
                            attr.Value = (subWeb.Webs.Count > 0 || (subWeb.Lists.Count > 0 && !subWeb.Lists[0].Hidden)) ? "true" : "false";
                            node.Attributes.Append(attr);
                        }
                        catch { }
                        subWeb.Dispose();
                    }

                    foreach (SPList list in web.Lists)
                    {
                        try
                        {
                            // Hidden lists produce no link element at all.
                            if (list.Hidden)
                                continue;

                            node = XmlUtil.AppendElement(root, "link", "");

                            attr = xmlDoc.CreateAttribute(PARAM_TYPE);
                            attr.Value = TYPE_LIST;
                            node.Attributes.Append(attr);

                            attr = xmlDoc.CreateAttribute(PARAM_URL);
                            // A list link points at the list's root folder, so expanding it calls
                            // BuildListXml with that folder url.
                            attr.Value = list.RootFolder.ServerRelativeUrl;
                            node.Attributes.Append(attr);

                            // The weburl is needed because list expansion opens the web from
                            // weburl and looks up the folder inside it.
                            attr = xmlDoc.CreateAttribute(PARAM_WEBURL);
                            attr.Value = web.ServerRelativeUrl;
                            node.Attributes.Append(attr);

                            attr = xmlDoc.CreateAttribute(PARAM_TITLE);
                            attr.Value = list.Title;
                            node.Attributes.Append(attr);

                            attr = xmlDoc.CreateAttribute(PARAM_HAS_CHILDREN);
                            // Any item in the list marks it as expandable.
                            attr.Value = list.Items.Count > 0 ? "true" : "false";
                            node.Attributes.Append(attr);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch{
            }
        }
        

        /// <summary>
        /// 生成列表的XML
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="weburl"></param>
        /// <param name="listUrl"></param>
        protected void BuildListXml(XmlDocument xmlDoc, string weburl, string listUrl)
        {
            // Describes one folder of a list: the root attributes name the folder, and the
            // children are its direct subfolders, files and plain items. A missing folder or any
            // failure leaves the root without attributes.
            XmlNode root = xmlDoc.DocumentElement;

            try
            {
                using (SPWeb web = SPContext.Current.Site.OpenWeb(weburl))
                {
                    SPFolder folder = web.GetFolder(listUrl);
                    // When the folder does not exist, the output stays an empty links element.
                    if (folder.Exists)
                    {
                        bool isRootFolder = false;
                        // ParentListId finds the list that owns the folder, and comparing UniqueId
                        // tells its root folder apart from subfolders.
                        SPList list = web.Lists[folder.ParentListId];
                        if (list.RootFolder.UniqueId == folder.UniqueId)
                            isRootFolder = true;

                        XmlNode node;

                        XmlAttribute attr = xmlDoc.CreateAttribute(PARAM_TYPE);
                        attr.Value = TYPE_LIST;
                        root.Attributes.Append(attr);

                        attr = xmlDoc.CreateAttribute(PARAM_URL);
                        attr.Value = folder.ServerRelativeUrl;
                        root.Attributes.Append(attr);

                        attr = xmlDoc.CreateAttribute(PARAM_WEBURL);
                        attr.Value = web.ServerRelativeUrl;
                        root.Attributes.Append(attr);

                        attr = xmlDoc.CreateAttribute(PARAM_TITLE);
                        // A root folder is titled with the list title, and a subfolder with its
                        // own name.
                        if (isRootFolder)
                            attr.Value = list.Title;
                        else
                            attr.Value = folder.Name;
                        root.Attributes.Append(attr);

                        //查找文件夹下的文件
                        SPQuery query = new SPQuery();
                        // Setting Folder limits the query to that folder's direct contents, so
                        // each request returns a single tree level.
                        query.Folder = folder;
                        SPListItemCollection items = list.GetItems(query);
                        foreach (SPListItem item in items)
                        {
                            try
                            {
                                // As in BuildWebXml, the link is appended first, so an exception
                                // below leaves it with partial attributes.
                                node = XmlUtil.AppendElement(root, "link", "");

                                // Each item is classified in order: as a folder, then as a file,
                                // then as a plain list item.
                                if (item.Folder != null)
                                {
                                    attr = xmlDoc.CreateAttribute(PARAM_TYPE);
                                    attr.Value = TYPE_LIST;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_URL);
                                    attr.Value = item.Folder.ServerRelativeUrl;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_WEBURL);
                                    attr.Value = web.ServerRelativeUrl;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_TITLE);
                                    attr.Value = item.Folder.Name;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_HAS_CHILDREN);
                                    // Folders in survey lists are reported as leaves without
                                    // running the child query.
                                    if(list.BaseTemplate==SPListTemplateType.Survey)
                                    {
                                        attr.Value = "false";
                                    }
                                    else
                                    {
                                        // Otherwise a second folder-scoped query checks the
                                        // subfolder's direct contents. For example, a subfolder
                                        // holding one file gives Count 1 and hasChildren true.
                                        SPQuery childQuery = new SPQuery();
                                        childQuery.Folder = item.Folder;
                                        SPListItemCollection childItems = list.GetItems(childQuery);
                                        attr.Value = childItems.Count > 0 ? "true" : "false";
                                    }
                                    node.Attributes.Append(attr);
                                }
                                else if (item.File != null)
                                {
                                    // Files are leaves typed item, and they point at the file's
                                    // own url.
                                    attr = xmlDoc.CreateAttribute(PARAM_TYPE);
                                    attr.Value = TYPE_ITEM;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_URL);
                                    attr.Value = item.File.ServerRelativeUrl;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_WEBURL);
                                    attr.Value = web.ServerRelativeUrl;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_TITLE);
                                    attr.Value = item.File.Name;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_HAS_CHILDREN);
                                    attr.Value = "false";
                                    node.Attributes.Append(attr);
                                }
                                else
                                {
                                    attr = xmlDoc.CreateAttribute(PARAM_TYPE);
                                    attr.Value = TYPE_ITEM;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_URL);
                                    // Plain items have no url of their own, so the link uses the
                                    // list's display form with the item ID appended, for example
                                    // the form url followed by ?ID=7.
                                    attr.Value = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl + "?ID=" + item.ID;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_WEBURL);
                                    attr.Value = web.ServerRelativeUrl;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_TITLE);
                                    // The title falls back to Name and then to the display form
                                    // url, so every plain item gets a non-empty title.
                                    if (item.Title != null && !string.IsNullOrEmpty(item.Title))
                                        attr.Value = item.Title;
                                    else if (item.Name != null && !string.IsNullOrEmpty(item.Name))
                                        attr.Value = item.Name;
                                    else
                                        attr.Value = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl + "?ID=" + item.ID;
                                    node.Attributes.Append(attr);

                                    attr = xmlDoc.CreateAttribute(PARAM_HAS_CHILDREN);
                                    attr.Value = "false";
                                    node.Attributes.Append(attr);
                                }
                            }
                            catch { }
                        }

                    }

                }
            }
            catch
            {
            }
        }
    }
}
