/*
 * Wires CKEditor into SharePoint in two ways: it edits files in the template folder on disk, and
 * it keeps per-site settings in web property bags, driven by the four feature events.
 * FeatureInstalled swaps two editor pages for their _new copies and strips any earlier edits. It
 * then splices marked blocks into master pages, editprofile.aspx and the script files of every
 * LAYOUTS subfolder. FeatureUninstalling restores the _old pages, strips the blocks again and
 * clears the property bags of the webs it enumerates. FeatureActivated creates the CKEditorFiles
 * library, seeds the configuration XML into the property bag and enables the ribbon, which
 * FeatureDeactivating disables. Every inserted block sits between a Start and an End
 * CKEditorForSharePoint marker: the add methods skip any file that already holds a Start marker,
 * and removeCKEditorForSharePoint cuts each block out again.
 */
using System;
using System.Text;
using Microsoft.SharePoint;
using System.Reflection;
using log4net;
using System.IO;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace CKEditorForSharePoint
{
    /// <summary>
    /// Feature receiver whose install and uninstall handlers edit files under path on the machine
    /// running them, while the activation handlers change only the site collection the feature
    /// belongs to.
    /// </summary>
    public class FeatureReceiver : Microsoft.SharePoint.SPFeatureReceiver
    {
        /// <summary>
        /// The cast of Feature.Parent to SPSite means the feature must be site-scoped; any other
        /// parent throws InvalidCastException. The library, activation-record and ribbon steps each
        /// swallow their own exceptions. The configuration step has no catch, so a missing or
        /// malformed ConfigXml.xml aborts activation before the ribbon is enabled.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The site collection is reopened by ID inside the elevated delegate because
                // SharePoint objects created there carry the elevated identity, while
                // properties.Feature.Parent was opened under the caller's identity.
                using (SPSite collection = new SPSite(((SPSite)properties.Feature.Parent).ID))
                {
                    using (SPWeb web = collection.OpenWeb())
                    {
                        //Add list with CKEditor files
                        try
                        {
                            SPList list = null;
                            try
                            {
                                // GetList throws when no list lives at that URL; the empty catch
                                // turns that into list == null, which is the signal to create the
                                // library.
                                list = web.GetList(web.Url + @"/CKEditorFiles/");
                            }
                            catch { }
                            if (list == null)
                            {
                                // Creates a document library titled CKEditorFiles with a
                                // description from SPUtils.GetResource and fetches it by the
                                // returned Guid; any failure is swallowed by the outer catch and
                                // activation goes on.
                                Guid newID = web.Lists.Add("CKEditorFiles", SPUtils.GetResource(web, "CKEditorFilesDescription"), SPListTemplateType.DocumentLibrary);
                                list = web.Lists[newID];
                            }
                        }
                        catch { }

                        // The stream is opened before the property bag is checked, so the file
                        // must exist even when a value is already stored; it is closed only after
                        // the check. The key is PROPERTY_BAG_CONFIG_SITE followed by the root
                        // web's ID in its default Guid string form.
                        FileStream fileStreamConfig = System.IO.File.OpenRead(path + @"LAYOUTS\CKEditorForSharePoint\ConfigXml.xml");
                        string propertyBagKeyConfig = Constants.PROPERTY_BAG_CONFIG_SITE + collection.RootWeb.ID.ToString();

                        string valueConfig = SPUtils.GetPropertyBagValue(propertyBagKeyConfig, web);
                        // Seeds only when the bag holds no value, so reactivating keeps
                        // configuration changed after the first activation.
                        if (String.IsNullOrEmpty(valueConfig))
                        {
                            //read config xml file
                            XmlDocument doc = new XmlDocument();
                            // A null XmlResolver stops Load from fetching external DTDs or
                            // entities that the file might reference.
                            doc.XmlResolver = null;
                            doc.Load(fileStreamConfig);
                            // The whole document is stored as serialized XML text, so later
                            // readers of the property bag don't need the file on disk.
                            string all = doc.InnerXml;
                            //save bag property
                            SPUtils.SetPropertyBagValue(web, propertyBagKeyConfig, all);
                        }
                        fileStreamConfig.Close();

                        //add site property
                        try
                        {
                            SecurityUtilities util = new SecurityUtilities();
                            // Passes a fixed Guid to SecurityUtilities.SaveActivationDate; any
                            // exception is discarded so activation still reaches the ribbon step.
                            util.SaveActivationDate(new Guid("618D6E1E-1AD5-47b1-AE7B-9CA322425174"));
                        }
                        catch { }
                        //enable ribbon
                        try
                        {
                            // Activation passes true for both flags; FeatureDeactivating passes
                            // false as the first argument and true as the second.
                            SPUtils.EnableRibbon(web, true, true);
                        }
                        catch { }
                    }
                }
            });
        }

        /// <summary>
        /// Reverses only the ribbon step of activation, under the same elevated reopen of the site
        /// collection. The CKEditorFiles library and the property bag values stay in place; only
        /// FeatureUninstalling clears settings, through removeSettings.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite collection = new SPSite(((SPSite)properties.Feature.Parent).ID))
                {
                    using (SPWeb web = collection.OpenWeb())
                    {
                        //disable ribbon
                        try
                        {
                            SPUtils.EnableRibbon(web, false, true);
                        }
                        catch { }
                    }
                }
            });
        }

        /// <summary>
        /// Deletes this web's CKEditor property bag entries. Every key except PROPERTY_BAG_VERSION
        /// is suffixed with web.ID, so a call clears only values keyed to that web. For a root web
        /// this includes the configuration seeded by FeatureActivated, whose key uses RootWeb.ID.
        /// One try wraps all the deletes, so the first delete that throws skips the rest for this
        /// web.
        /// </summary>
        private void removeSettings(SPWeb web)
        {
            try
            {
                SPUtils.DeletePropertyBagValue(web, Constants.PROPERTY_BAG_CONFIG_SITE + web.ID.ToString());
                SPUtils.DeletePropertyBagValue(web, Constants.PROPERTY_BAG_INHERIT + web.ID.ToString());
                SPUtils.DeletePropertyBagValue(web, Constants.PROPERTY_BAG_STATUS + web.ID.ToString());
                SPUtils.DeletePropertyBagValue(web, Constants.PROPERTY_BAG_CONFIG + web.ID.ToString());
                SPUtils.DeletePropertyBagValue(web, Constants.PROPERTY_BAG_CONFIG_SITE + web.ID.ToString());
                SPUtils.DeletePropertyBagValue(web, Constants.PROPERTY_BAG_CKFINDER_CONFIG_SITE + web.ID.ToString());
                SPUtils.DeletePropertyBagValue(web, Constants.PROPERTY_BAG_CKFINDER_CONFIG + web.ID.ToString());
                SPUtils.DeletePropertyBagValue(web, Constants.PROPERTY_BAG_DEBUGGER + web.ID.ToString());
                // The version key carries no web suffix, so every call targets the same key name
                // in whichever web is passed.
                SPUtils.DeletePropertyBagValue(web, Constants.PROPERTY_BAG_VERSION);
            }
            catch { }
        }

        /// <summary>
        /// Strips every marked block from the files the install path edits: default.master,
        /// editprofile.aspx, the eight publishing master pages, and six scripts in each LAYOUTS
        /// subfolder. Master and ASPX files use ASP.NET server-comment markers and scripts use //
        /// markers, matching what each add method writes. Missing files are skipped inside
        /// removeCKEditorForSharePoint, so absent locales or publishing pages cause no error.
        /// Nothing runs when LAYOUTS itself is absent.
        /// </summary>
        private void removeAllModifications()
        {
            if (Directory.Exists(path + "LAYOUTS\\")) {
                //off ckeditor in content edit
                removeCKEditorForSharePoint(path + "GLOBAL\\default.master", "<%-- Start CKEditorForSharePoint --%>", "<%-- End CKEditorForSharePoint --%>");
                //off ckeditor in overwrite edit personal site
                removeCKEditorForSharePoint(path + "LAYOUTS\\editprofile.aspx", "<%-- Start CKEditorForSharePoint --%>", "<%-- End CKEditorForSharePoint --%>");
                //off ckeditor in publishing site
                String pathTemplate = path + "FEATURES\\PublishingLayouts\\MasterPages";
                removeCKEditorForSharePoint(new String[] {
                        pathTemplate + "\\BlackBand.master",
                        pathTemplate + "\\BlackSingleLevel.master",
                        pathTemplate + "\\BlackVertical.master",
                        pathTemplate + "\\BlueBand.master",
                        pathTemplate + "\\BlueGlassBand.master",
                        pathTemplate + "\\BlueTabs.master",
                        pathTemplate + "\\BlueVertical.master",
                        pathTemplate + "\\OrangeSingleLevel.master"
                    }, "<%-- Start CKEditorForSharePoint --%>", "<%-- End CKEditorForSharePoint --%>");
                // Every subfolder of LAYOUTS is treated as a locale folder. These names must stay
                // in step with the loop in FeatureInstalled, or added blocks would survive
                // uninstall. CORE.JS here and CORE.js there name the same file, because Windows
                // file names ignore case.
                foreach (DirectoryInfo localeDirectory in (new DirectoryInfo(path + "LAYOUTS\\")).GetDirectories())
                {
                    //off ckeditor in content edit
                    removeCKEditorForSharePoint(path + @"LAYOUTS\" + localeDirectory.Name + @"\HtmlEditor.js", "// Start CKEditorForSharePoint", "// End CKEditorForSharePoint");
                    //off ckeditor in overwrite editors
                    removeCKEditorForSharePoint(path + @"LAYOUTS\" + localeDirectory.Name + @"\BFORM.js", "// Start CKEditorForSharePoint", "// End CKEditorForSharePoint");
                    removeCKEditorForSharePoint(path + @"LAYOUTS\" + localeDirectory.Name + @"\BPSTD.JS", "// Start CKEditorForSharePoint", "// End CKEditorForSharePoint");
                    removeCKEditorForSharePoint(path + @"LAYOUTS\" + localeDirectory.Name + @"\CTP.JS", "// Start CKEditorForSharePoint", "// End CKEditorForSharePoint");
                    removeCKEditorForSharePoint(path + @"LAYOUTS\" + localeDirectory.Name + @"\NON_IE.JS", "// Start CKEditorForSharePoint", "// End CKEditorForSharePoint");
                    removeCKEditorForSharePoint(path + @"LAYOUTS\" + localeDirectory.Name + @"\CORE.JS", "// Start CKEditorForSharePoint", "// End CKEditorForSharePoint");
                }
            }
        }

        /// <summary>
        /// Order matters. copyAndOverrideFile first backs up and replaces htmledit.aspx and
        /// RTE2PUEditor.aspx. removeAllModifications then strips blocks left by an earlier install,
        /// and only after that do the add methods insert fresh blocks. Without the strip, each add
        /// method would find its Start marker and return, keeping the older block content. The add
        /// methods log and swallow their own errors; copyAndOverrideFile has no catch, so a failure
        /// there ends the handler before any file is edited.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                //change page layout and master pages
                copyAndOverrideFile(@"LAYOUTS\htmledit", ".aspx");
                copyAndOverrideFile(@"LAYOUTS\RTE2PUEditor", ".aspx");

                //clear temporary files
                removeAllModifications();
                //on ckeditor in content edit
                addCKEditorToDefaultMaster(@"C:\Program Files\Common Files\Microsoft Shared\web server extensions\12\TEMPLATE\GLOBAL\default.master");
                //on ckeditor in overwrite edit personal site
                addCKEditorToEditProfile(@"C:\Program Files\Common Files\Microsoft Shared\web server extensions\12\TEMPLATE\LAYOUTS\editprofile.aspx");
                //on ckeditor in publishing site
                addCKEditorToPublishingSite(@"C:\Program Files\Common Files\microsoft shared\Web Server Extensions\12\TEMPLATE\FEATURES\PublishingLayouts\MasterPages");
                // Runs for every LAYOUTS subfolder, over the same six script names that
                // removeAllModifications strips.
                foreach (DirectoryInfo localeDirectory in (new DirectoryInfo(path + "LAYOUTS\\")).GetDirectories())
                {
                    //on ckeditor in content edit
                    addCKEditorToHtmlEditor(path + @"LAYOUTS\" + localeDirectory.Name + @"\HtmlEditor.js");
                    //on ckeditor in overwrite editors
                    addCKEditorToBForm(path + @"LAYOUTS\" + localeDirectory.Name + @"\BFORM.js");
                    addCKEditorToBPSTD(path + @"LAYOUTS\" + localeDirectory.Name + @"\BPSTD.JS");
                    addCKEditorToCTP(path + @"LAYOUTS\" + localeDirectory.Name + @"\CTP.JS");
                    addCKEditorToNON_IE(path + @"LAYOUTS\" + localeDirectory.Name + @"\NON_IE.JS");
                    //on ckeditor in config and sitename
                    addCKEditorToCORE(path + @"LAYOUTS\" + localeDirectory.Name + @"\CORE.js");
                }
            });
        }

        /// <summary>
        /// Root of the template folder that every relative path in this class is appended to. It
        /// ends with a backslash, so callers append names such as LAYOUTS\ with no leading
        /// separator. FeatureInstalled passes the same folder spelled out in full to three add
        /// methods.
        /// </summary>
        private string path = @"C:\Program Files\Common Files\Microsoft Shared\web server extensions\12\TEMPLATE\";

        #region With change ViewMode

        /// <summary>
        /// Undoes FeatureInstalled. The _old backups go back first, then the marked blocks are
        /// stripped from the template files, then property bags are cleared and the log
        /// configuration files deleted. The file steps run under the caller's identity, while the
        /// property bag sweep runs elevated. An exception escaping the sweep ends it through the
        /// outer catch, so webs after a failing one keep their values.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            //change back to old page layout and master pages
            restoreOldFile(@"LAYOUTS\htmledit", ".aspx");
            restoreOldFile(@"LAYOUTS\RTE2PUEditor", ".aspx");

            //clear temporary files
            removeAllModifications();

            //clear propertybag and others
            try
            {
                // Walks the web applications of both the administration service and the content
                // service. For each site collection, removeSettings runs on the root web and again
                // on each web in AllWebs, which includes the root web. Each SPWeb from AllWebs and
                // each SPSite from Sites is disposed once processed, because enumerating these
                // collections opens a new object per item.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    //clear all propertyBag
                    foreach (SPWebApplication current in SPWebService.AdministrationService.WebApplications)
                    {
                        // get the list of site collections
                        foreach (SPSite siteCollection in current.Sites)
                        {
                            // RootWeb belongs to the SPSite and is released with it when
                            // siteCollection.Dispose runs below.
                            removeSettings(siteCollection.RootWeb);
                            // looping in each web
                            foreach (SPWeb web in siteCollection.AllWebs)
                            {
                                removeSettings(web);
                                web.Dispose();
                            }
                            siteCollection.Dispose();
                        }
                    }
                    //for centraladmin
                    foreach (SPWebApplication current in SPWebService.ContentService.WebApplications)
                    {
                        // get the list of site collections
                        foreach (SPSite siteCollection in current.Sites)
                        {
                            removeSettings(siteCollection.RootWeb);
                            // looping in each web
                            foreach (SPWeb web in siteCollection.AllWebs)
                            {
                                removeSettings(web);
                                web.Dispose();
                            }
                            siteCollection.Dispose();
                        }
                    }

                    //clear logging files
                    try
                    {
                        // log4net is shut down before its configuration files are deleted. The
                        // files in both the 12 and the 14 template folders are removed only if
                        // they exist, and any failure here is swallowed.
                        log4net.LogManager.Shutdown();
                        if (File.Exists(@"C:\Program Files\Common Files\Microsoft Shared\Web Server Extensions\12\TEMPLATE\LAYOUTS\CKEditorForSharePoint\configLog2007.xml"))
                            File.Delete(@"C:\Program Files\Common Files\Microsoft Shared\Web Server Extensions\12\TEMPLATE\LAYOUTS\CKEditorForSharePoint\configLog2007.xml");
                        if (File.Exists(@"C:\Program Files\Common Files\Microsoft Shared\Web Server Extensions\14\TEMPLATE\LAYOUTS\CKEditorForSharePoint\configLog2010.xml"))
                            File.Delete(@"C:\Program Files\Common Files\Microsoft Shared\Web Server Extensions\14\TEMPLATE\LAYOUTS\CKEditorForSharePoint\configLog2010.xml");
                    }
                    catch { }
                });
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// Replaces a template page with its _new copy from LAYOUTS and keeps one backup of the
        /// untouched original. The backup is taken only when the live page exists, holds no
        /// CKEditorForSharePoint text and has no _old file yet. This way a repeat install never
        /// overwrites the original backup with an already modified page. Example: LAYOUTS\htmledit
        /// with .aspx is backed up to LAYOUTS\htmledit_old.aspx.
        /// </summary>
        private void copyAndOverrideFile(string nameFile, string extFile)
        {
            if (File.Exists(path + nameFile + extFile) && !File.ReadAllText(path + nameFile + extFile).Contains("CKEditorForSharePoint") 
                && !File.Exists(path + nameFile + "_old" + extFile))
                File.Copy(path + nameFile + extFile, path + nameFile + "_old" + extFile, true);

            // The source is the last backslash-separated segment of nameFile plus _new, always
            // taken from LAYOUTS. For LAYOUTS\RTE2PUEditor the split yields RTE2PUEditor, so
            // LAYOUTS\RTE2PUEditor_new.aspx is copied over the live page. Nothing is copied when
            // the live page is absent.
            if (File.Exists(path + nameFile + extFile))
                File.Copy(path + @"LAYOUTS\" + nameFile.Split(new Char[] { '\\' })[nameFile.Split(new Char[] { '\\' }).Length - 1] + "_new" + extFile, path + nameFile + extFile, true);
        }

        /// <summary>
        /// Copies the _old backup made by copyAndOverrideFile back over the live page; the backup
        /// stays on disk. With no backup, the live page is left as it is.
        /// </summary>
        private void restoreOldFile(string nameFile, string extFile)
        {
            if (File.Exists(path + nameFile + "_old" + extFile))
                File.Copy(path + nameFile + "_old" + extFile, path + nameFile + extFile, true);
        }

        /// <summary>
        /// Rebuilds HtmlEditor.js by walking forward through a chain of anchor strings, copying the
        /// original text between anchors and inserting a marked block at each. Each block is
        /// written as Start marker, payload and End marker, one per line. The file is written only
        /// after every anchor is found. A missing anchor makes IndexOf return -1, Substring throws,
        /// and the catch logs the error, leaving the file unchanged.
        /// </summary>
        private void addCKEditorToHtmlEditor(string defaultPath)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (!File.Exists(defaultPath))
                return;
            // Browser-side loader that appends a script tag to head unless an existing script's
            // src already contains the URL, so calling it on each page load adds ckeditor.js at
            // most once.
            string loadScriptFunction = "\r\nfunction dhtmlLoadScript(url) {\r\n\tvar el = null;\r\n\tvar scripts = document.getElementsByTagName('script');\r\n\tfor (i=0; i<scripts.length; i++)\r\n\t\tif(scripts[i].src.indexOf(url) != -1)\r\n\t\t\treturn;\r\n\tel = document.createElement('script');\r\n\tel.setAttribute('src', url);\r\n\tel.setAttribute('type', 'text/javascript');\r\n\tel.setAttribute('language', 'javascript');\r\n\tdocument.getElementsByTagName('head')[0].appendChild(el);\r\n}";
            string loadScriptLink = @"dhtmlLoadScript(""/_layouts/ckeditor/ckeditor.js"");";
            // Empty payload: its block holds only the two markers around a blank line.
            string createOpened = string.Empty;
            // Sets isEnableCKEditor to 1 only when CKTabConfig is defined on the page and
            // convertConfig, defined by the CORE.js block, returns a configuration. The later
            // blocks read isEnableCKEditor and configObj.
            string createOpenedGood = "var isEnableCKEditor = 0;\r\n\tif(typeof CKTabConfig!='undefined'){\r\n\t\tvar configObj = convertConfig(null, CKTabConfig, null);\r\n\t\tif(configObj != null)\r\n\t\t\tisEnableCKEditor = 1;\r\n\t}";
            // Inserted directly before the anchor RTE2_LaunchEditorInline(args); so that the
            // inline launch call, with only marker comment lines in between, becomes the body of
            // this Internet Explorer test.
            string createClosed = "if(navigator.appName=='Microsoft Internet Explorer')";
            // Returns early when no configuration was found. Otherwise it picks the element to
            // replace: a nested child node under Internet Explorer, the _displayContent element
            // elsewhere. It reuses a CKEDITOR instance with that id or creates one, then widens
            // the rich HTML field wrapper to 100%.
            string createClosedGood = "if (isEnableCKEditor == 0)\r\n\treturn;\r\nvar elCilent = document.getElementById(clientId);\r\nvar el = elCilent;\r\nif(navigator.appName=='Microsoft Internet Explorer')\r\n\tel = elCilent.childNodes[5].childNodes[1];\r\nelse\r\n\tel = document.getElementById(elCilent.id+'_displayContent');\r\nvar editor;\r\nif ((el.id in CKEDITOR.instances) == false)\r\n\t\teditor = CKEDITOR.replace(el, configObj);\r\nelse\r\n\teditor = CKEDITOR.instances[el.id];\r\neditor.on('instanceCreated', function (e) {editor.resize(600, 400); editor.updateElement();});\r\neditor.focus();\r\neditor.updateElement();\r\nvar elDiv = document.getElementById('ctl00_PlaceHolderMain_Content__ControlWrapper_RichHtmlField');\r\nif(elDiv != null && elDiv.parentNode != null)\r\n\telDiv.parentNode.style.width = '100%';\r\neditor.focus();";
            // Placed before if (args.popupMode=='True'). When navigator.appName is Netscape and
            // CKEditor is enabled, it sets popupMode to 'False' and shows the display panel, so
            // the code that follows takes the inline path.
            string createclosed3 = "if(isEnableCKEditor == 1 && navigator.appName == 'Netscape'){\r\n\targs.popupMode='False';\r\n\targs.displayPanel.style.display='inline';\r\n\targs.emptyPanel.style.display='none';\r\n}";
            // Placed after the newHtmlStorageMode declaration. When a CKEditor instance exists for
            // the field, both the view-mode and storage-mode HTML are overwritten with
            // editor.getData().
            string createclosed4 = "var elCilent = document.getElementById(displayPanel.id.replace('_DisplayHtmlPanel', ''));\r\n\tvar elID;\r\n\tif(navigator.appName=='Microsoft Internet Explorer')\r\n\t\telID = elCilent.childNodes[5].childNodes[1].id;\r\n\telse\r\n\t\telID = elCilent.id+'_displayContent'; \r\n\tvar editor = CKEDITOR.instances[elID];\r\n\tif (editor != null) {\r\n\t\t\tnewHtmlViewMode = editor.getData();\r\n\t\t\tnewHtmlStorageMode = editor.getData();\r\n\t\t}";
            // Becomes the first code in RTE2_TransferContentsToTextArea. For Netscape it strips
            // _DisplayContent or _displayContent to get the client id and looks up the related
            // elements by suffix, with every underscore turned into $ for the hidden input. It
            // then calls RTE2_SaveHtml with two empty strings.
            string createclosed5 = "if(navigator.appName == 'Netscape'){\r\n\t\tvar clientId = strBaseElementID.replace('_DisplayContent', '').replace('_displayContent', '');\r\n\t\tvar displayPanel=document.getElementById(clientId+'_DisplayHtmlPanel');\r\n\t\tvar emptyPanel=document.getElementById(clientId+'_EmptyHtmlPanel');\r\n\t\tvar hiddenInputField=document.getElementById(clientId.replace(/_/g, '$'));\r\n\t\tvar hiddenFieldInDisplayFormat=document.getElementById(clientId+'_hiddenDisplay');\r\n\t\tvar displayContentElement=document.getElementById(clientId+'_displayContent');\r\n\t\tvar statusBar=document.getElementById(clientId+'_StatusBar');\r\n\t\tvar newHtmlArray=new Array();\r\n\t\tnewHtmlArray[0]='';\r\n\t\tnewHtmlArray[1]='';\r\n\t\tRTE2_SaveHtml(displayPanel, emptyPanel, hiddenInputField, hiddenFieldInDisplayFormat, displayContentElement, statusBar, newHtmlArray, fromInlineMode);\r\n\t}";
            try
            {
                int indexOf;
                StreamReader srConfig = new StreamReader(defaultPath);
                string allText = srConfig.ReadToEnd();
                srConfig.Close();
                string start = "// Start CKEditorForSharePoint";
                if (allText.Contains(start))
                    return;
                string end = "// End CKEditorForSharePoint";
                StringBuilder sbConfig = new StringBuilder();

                // Each function-header anchor is tried first with the brace on the same line, then
                // with CRLF before the brace, covering both layouts of the source.
                string find = "function RTE2_PageLoadScript(clientId) {";
                int last = allText.IndexOf(find);
                if (last == -1)
                {
                    find = "function RTE2_PageLoadScript(clientId)\r\n{";
                    last = allText.IndexOf(find);
                }
                // Writes the text before the anchor, then the loader block, the anchor line itself
                // and the block that calls the loader. dhtmlLoadScript is thus defined just before
                // RTE2_PageLoadScript and called as its first statement.
                sbConfig.Append(allText.Substring(0, last));

                sbConfig.AppendLine(start).AppendLine(loadScriptFunction).AppendLine(end);
                sbConfig.AppendLine(find);
                sbConfig.AppendLine(start).AppendLine(loadScriptLink).AppendLine(end);
                // last now points just past the anchor, where the original text resumes. Example:
                // with the 40-char anchor at index 1000, copying resumes at 1040.
                last += find.Length;

                find = "function RTE2_LaunchEditor(parameterArray, clientId, displayPanelClientId, emptyPanelClientId, hiddenInputFieldId, webUrl, popupMode, sourceMode, fromInlineMode) {";
                indexOf = allText.IndexOf(find);
                if (indexOf == -1)
                {
                    find = "function RTE2_LaunchEditor(parameterArray, clientId, displayPanelClientId, emptyPanelClientId, hiddenInputFieldId, webUrl, popupMode, sourceMode, fromInlineMode)\r\n{";
                    indexOf = allText.IndexOf(find);
                }
                // Copies the text between the two function headers, adds the empty createOpened
                // block, re-emits the RTE2_LaunchEditor header and puts createOpenedGood as its
                // first statements.
                sbConfig.AppendLine(allText.Substring(last, indexOf - last));
                sbConfig.AppendLine(start).AppendLine(createOpened).AppendLine(end).AppendLine(find);
                sbConfig.AppendLine(start).AppendLine(createOpenedGood).AppendLine(end);
                indexOf += find.Length;
                // From here on, the anchors must appear in this order in the file. An anchor found
                // before the previous one gives Substring a negative length and aborts the
                // rewrite.
                find = "if (args.popupMode=='True')";
                last = allText.IndexOf(find);
                sbConfig.AppendLine(allText.Substring(indexOf, last - indexOf));
                sbConfig.AppendLine(start).AppendLine(createclosed3).AppendLine(end);
                indexOf = last;
                find = "RTE2_LaunchEditorInline(args);\r\n\t}";
                last = allText.IndexOf(find);
                sbConfig.AppendLine(allText.Substring(indexOf, last - indexOf));
                sbConfig.AppendLine(start).AppendLine(createClosed).AppendLine(end);
                // The anchor text itself is copied between the Internet Explorer test and
                // createClosedGood. The test therefore guards only the inline launch call, and the
                // new editor code follows the closing brace.
                sbConfig.AppendLine(allText.Substring(last, find.Length));
                sbConfig.AppendLine(start).AppendLine(createClosedGood).AppendLine(end);
                last += find.Length;
                find = "var newHtmlStorageMode=newHtmlArray[1];";
                indexOf = allText.IndexOf(find);
                // This copy runs through the end of the anchor (indexOf + find.Length), so
                // createclosed4 lands after the newHtmlStorageMode declaration whose value it
                // replaces.
                sbConfig.AppendLine(allText.Substring(last, indexOf + find.Length - last));
                sbConfig.AppendLine(start).AppendLine(createclosed4).AppendLine(end);
                indexOf += find.Length;
                find = "function RTE2_TransferContentsToTextArea(strBaseElementID){";
                last = allText.IndexOf(find);
                if (last == -1)
                {
                    find = "function RTE2_TransferContentsToTextArea(strBaseElementID)\r\n{";
                    last = allText.IndexOf(find);
                }
                // Again the copy runs through the end of the anchor, so createclosed5 directly
                // follows the RTE2_TransferContentsToTextArea header; everything after it is
                // copied unchanged.
                sbConfig.AppendLine(allText.Substring(indexOf, last - indexOf + find.Length));
                sbConfig.AppendLine(start).AppendLine(createclosed5).AppendLine(end);
                last += find.Length;
                sbConfig.AppendLine(allText.Substring(last));

                // A StreamWriter with append false truncates the file before writing, and
                // WriteLine adds one line break after the assembled text.
                StreamWriter swConfig = new StreamWriter(defaultPath, false);
                swConfig.WriteLine(sbConfig.ToString());
                swConfig.Close();
            }
            catch (Exception ex)
            {
                log.Error(@"Error during modify file 'HtmlEditor.js'", ex);
            }
        }

        /// <summary>
        /// Inserts one block before the first if (!(browseris.ie5up &amp;&amp; browseris.win32)) in
        /// BFORM.js. The block asks convertConfig for the configuration matching the phrase My Site
        /// at width 800. When one is found, it attaches CKEditor to the strBaseElementID element
        /// and returns before the original browser test runs. A missing anchor makes Substring
        /// throw; the error is logged and the file is left unchanged.
        /// </summary>
        private void addCKEditorToBForm(string defaultPath)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (!File.Exists(defaultPath))
                return;
            string findStringText = "var el = document.getElementById(strBaseElementID);\r\n\tvar configObj = null;\r\n\tconfigObj= convertConfig('My Site', CKTabConfig, 800);\r\n\tvar editor;\r\n\tif(configObj!=null){\r\n\t\tif ((el.id in CKEDITOR.instances) == false)\r\n\t\t\teditor = CKEDITOR.replace(el, configObj);\r\n\t\telse\r\n\t\t\teditor = CKEDITOR.instances[el.id];\r\n\t\teditor.on('instanceCreated', function (e) {editor.resize(600, 400); editor.updateElement();});\r\n\t\teditor.focus();\r\n\t\teditor.updateElement();\r\n\t\treturn;\r\n\t}";

            try
            {
                StreamReader sr = new StreamReader(defaultPath);
                string allText = sr.ReadToEnd();
                sr.Close();
                string start = "// Start CKEditorForSharePoint";
                if (allText.Contains(start))
                    return;
                string end = "// End CKEditorForSharePoint";
                StringBuilder sb = new StringBuilder();

                String find = "if (!(browseris.ie5up && browseris.win32))";
                int last = allText.IndexOf(find);
                sb.Append(allText.Substring(0, last));
                sb.AppendLine(start).AppendLine(findStringText).AppendLine(end);
                sb.AppendLine(allText.Substring(last));

                StreamWriter sw = new StreamWriter(defaultPath, false);
                sw.WriteLine(sb.ToString());
                sw.Close();
            }
            catch (Exception ex)
            {
                log.Error(@"Error during modify file 'BFORM.js'", ex);
            }
        }

        /// <summary>
        /// Adds a Register directive for this assembly before &lt;HTML dir= and a server-side
        /// Page_Load script before &lt;WebPartPages:SPWebPartManager. The script registers a
        /// startup script defining CKTabConfig as a JavaScript string: the
        /// EcmaScriptStringLiteralEncode encoding of SPUtils.ReadConfugurationForCKEditro(). This
        /// &lt;HTML dir= search is case-sensitive, unlike the one for publishing master pages.
        /// </summary>
        private void addCKEditorToDefaultMaster(string defaultPath)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (!File.Exists(defaultPath))
                return;
            string runatFunctionAdd = "<script language=\"C#\" runat=\"server\">\r\n\tprivate void Page_Load(object sender, EventArgs e) {\r\n\t\tthis.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), \"CKEditorConfigScript\", string.Format(\"var CKTabConfig =\\\"{0}\\\";\", Microsoft.SharePoint.Utilities.SPHttpUtility.EcmaScriptStringLiteralEncode(SPUtils.ReadConfugurationForCKEditro())), true);\r\n\t}\r\n</script>";
            string registerAdd = @"<%@ Register TagPrefix=""my"" Assembly=""CKEditorForSharePoint, Version=1.0.0.0, Culture=neutral, PublicKeyToken=2c0483256f3286a8"" Namespace=""CKEditorForSharePoint"" %>";
            try
            {
                StreamReader sr = new StreamReader(defaultPath);
                string allText = sr.ReadToEnd();
                sr.Close();
                StringBuilder sb = new StringBuilder();
                string start = "<%-- Start CKEditorForSharePoint --%>";
                if (allText.Contains(start))
                    return;
                string end = "<%-- End CKEditorForSharePoint --%>";

                string findStartMaster = @"<HTML dir=";
                int indexMaster = allText.IndexOf(findStartMaster);
                sb.Append(allText.Substring(0, indexMaster));
                sb.AppendLine(start).AppendLine(registerAdd).AppendLine(end);
                findStartMaster = @"<WebPartPages:SPWebPartManager";
                int indexWebPartManager = allText.IndexOf(findStartMaster);
                // Copies the markup between the two anchors, so the Register block precedes the
                // HTML element and the script block precedes the web part manager.
                sb.AppendLine(allText.Substring(indexMaster, indexWebPartManager - indexMaster));
                sb.AppendLine(start).AppendLine(runatFunctionAdd).AppendLine(end);
                sb.AppendLine(allText.Substring(indexWebPartManager));

                StreamWriter sw = new StreamWriter(defaultPath, false);
                sw.WriteLine(sb.ToString());
                sw.Close();
            }
            catch (Exception ex)
            {
                log.Error(@"Error during modify file 'default.master'", ex);
            }
        }

        /// <summary>
        /// Adds Register and Import directives plus a server-side Page_Load before the
        /// PlaceHolderPageTitle content region, and a ckeditor.js include before the first
        /// ExternalHtmlResourceElement. Unlike the master pages, this page builds CKTabConfig
        /// itself and emits it with RegisterClientScriptBlock.
        /// </summary>
        private void addCKEditorToEditProfile(string defaultPath)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (!File.Exists(defaultPath))
                return;
            string configScriptText = "<script language=\"C#\" runat=\"server\">\r\n\tprivate void Page_Load(object sender, EventArgs e) {\r\n\t\t\tSPSite spSite = SPContext.Current.Site;\r\n\t\t\tstring spSiteURL = spSite.Url;\r\n\t\t\tstring tabConf = spSiteURL;\r\n\t\t\tif (SPContext.Current.SiteFeatures[Constants.CKEDITOR_FEATURE_ID] != null)\r\n\t\t\t\ttabConf = \"1|\" + tabConf + \"|\" + tabConf;\r\n\t\t\telse\r\n\t\t\t\ttabConf = \"0|\" + tabConf + \"|\" + tabConf;\r\n\t\t\ttry\r\n\t\t\t{\r\n\t\t\t\tint isActiveOnWeb = 0;\r\n\t\t\t\tstring languageCode = string.Empty\r\n\t\t\t\t\t, linkbrowserPath = string.Empty\r\n\t\t\t\t\t, configStr = string.Empty\r\n\t\t\t\t\t, configStrBasic = string.Empty\r\n\t\t\t\t\t, userConfigStr = string.Empty\r\n\t\t\t\t\t, finderConfigStr = string.Empty\r\n\t\t\t\t\t, customConfig = string.Empty;\r\n\t\t\t\tforeach (SPWeb web in spSite.AllWebs)\r\n\t\t\t\t{\r\n\t\t\t\t\tisActiveOnWeb = SPUtils.EditorActivatedOnWeb(web) ? 1 : 0;\r\n\t\t\t\t\tlanguageCode = web.Locale.TwoLetterISOLanguageName;\r\n\t\t\t\t\tlinkbrowserPath = SPUrlUtility.CombineUrl(web.Url, \"/_layouts/CKEditorForSharePoint/Structure.aspx\");\r\n\t\t\t\t\tconfigStr = string.Format(Constants.CONFIG_FULL_CONTENT, languageCode, linkbrowserPath);\r\n\t\t\t\t\tuserConfigStr = SPUtils.GetEditorConfig(web, Constants.PROPERTY_BAG_CONFIG, Constants.PROPERTY_BAG_CONFIG_SITE);\r\n\t\t\t\t\tfinderConfigStr = SPUtils.GetEditorConfig(web, Constants.PROPERTY_BAG_CKFINDER_CONFIG, Constants.PROPERTY_BAG_CKFINDER_CONFIG_SITE);\r\n\t\t\t\t\tstring serverRelativeUrl = web.ServerRelativeUrl;\r\n\t\t\t\t\tif (serverRelativeUrl.EndsWith(\"/\"))\r\n\t\t\t\t\t\tserverRelativeUrl = serverRelativeUrl.Substring(0, serverRelativeUrl.Length - 1);\r\n\t\t\t\t\tSPUtils.BuildConfigStringFromXml(userConfigStr, ref configStr, ref configStrBasic);\r\n\t\t\t\t\tif (!String.IsNullOrEmpty(finderConfigStr))\r\n\t\t\t\t\t\tif (configStr != null && configStr != string.Empty)\r\n\t\t\t\t\t\t\tconfigStr = configStr.Insert(1, string.Format(Constants.CONFIG_REPLACE_CKFINDER, serverRelativeUrl + \"/_layouts\") + \", \");\r\n\t\t\t\t\t\telse\r\n\t\t\t\t\t\t\tconfigStr = \"{ \" + string.Format(Constants.CONFIG_REPLACE_CKFINDER, serverRelativeUrl + \"/_layouts\") + \" }\";\r\n\t\t\t\t\tcustomConfig = SPUtils.GetCustomConfigStringFromXml(userConfigStr);\r\n\t\t\t\t\tconfigStr = !string.IsNullOrEmpty(configStr) ? configStr.Replace(\"\\r\", \"\").Replace(\"\\n\", \"\") : configStr;\r\n\t\t\t\t\tconfigStrBasic = !string.IsNullOrEmpty(configStrBasic) ? configStrBasic.Replace(\"\\r\", \"\").Replace(\"\\n\", \"\") : configStrBasic;\r\n\t\t\t\t\tcustomConfig = !string.IsNullOrEmpty(customConfig) ? customConfig.Replace(\"\\r\", \"\").Replace(\"\\n\", \"\") : customConfig;\r\n\t\t\t\t\ttabConf += \"!\" + isActiveOnWeb.ToString() + \"|\" + spSiteURL + \"/\" + web.Title + \"|\" + web.Url +\"|\" + configStr + \"|\" + customConfig;\r\n\t\t\t\t\tweb.Dispose();\r\n\t\t\t\t}\r\n\t\t\t}\r\n\t\t\tcatch { }\r\n\t\t\tstring script = string.Format(\"var CKTabConfig =\\\"{0}\\\";\", SPHttpUtility.EcmaScriptStringLiteralEncode(tabConf));\r\n\t\t\tthis.Page.ClientScript.RegisterClientScriptBlock(this.Page.GetType(), \"CKEditorConfigScript\", script, true);\r\n\t}\r\n  </script>";
            string registerEdit = @"<%@ Register TagPrefix=""my"" Assembly=""CKEditorForSharePoint, Version=1.0.0.0, Culture=neutral, PublicKeyToken=2c0483256f3286a8"" Namespace=""CKEditorForSharePoint"" %> <%@ Register Tagprefix=""SharePoint"" Namespace=""Microsoft.SharePoint.WebControls"" Assembly=""Microsoft.SharePoint, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c"" %> <%@ Register Tagprefix=""Utilities"" Namespace=""Microsoft.SharePoint.Utilities"" Assembly=""Microsoft.SharePoint, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c"" %> <%@ Import Namespace=""Microsoft.SharePoint"" %>";
            string includeEdit = @"<SPSWC:ExternalHtmlResourceElement runat=""server"" HtmlElement=""Script"" FileContext=""SharedScript"" FileName=""../ckeditor/ckeditor.js"" />";
            try
            {
                StreamReader sr = new StreamReader(defaultPath);
                string allText = sr.ReadToEnd();
                sr.Close();
                StringBuilder sb = new StringBuilder();
                string start = "<%-- Start CKEditorForSharePoint --%>";
                if (allText.Contains(start))
                    return;
                string end = "<%-- End CKEditorForSharePoint --%>";

                string findStart = @"<asp:Content contentplaceholderid=""PlaceHolderPageTitle"" runat=""server"">";
                int indexOf = allText.IndexOf(findStart);
                sb.Append(allText.Substring(0, indexOf));
                sb.AppendLine(start).AppendLine(registerEdit).AppendLine(configScriptText).AppendLine(end);
                findStart = "<SPSWC:ExternalHtmlResourceElement";
                int index2 = allText.IndexOf(findStart);
                // Copies the page from the title region up to the first
                // ExternalHtmlResourceElement, so the CKEditor include precedes the page's
                // existing resource elements.
                sb.AppendLine(allText.Substring(indexOf, index2 - indexOf));
                sb.AppendLine(start).AppendLine(includeEdit).AppendLine(end);
                sb.AppendLine(allText.Substring(index2));

                StreamWriter sw = new StreamWriter(defaultPath, false);
                sw.WriteLine(sb.ToString());
                sw.Close();
            }
            catch (Exception ex)
            {
                log.Error(@"Error during modify file 'editprofile.aspx'", ex);
            }
        }

        /// <summary>
        /// Splices six blocks into BPSTD.JS, the first ahead of all original text. The anchors are
        /// expected in file order: if (UpLevelBrowser(, the varWebPart value, if (typeof(retVal)!=,
        /// Mso_TargetHiddenField.value=retVal; and the braces after the ContentEditorSaveFailed
        /// alert. indexOf and last alternate as the bounds of each copied slice. A missing anchor
        /// makes Substring throw, so the error is logged and the file is left unchanged.
        /// </summary>
        private void addCKEditorToBPSTD(string defaultPath)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (!File.Exists(defaultPath))
                return;
            // When navigator.appName is Netscape, registers a load handler through whichever of
            // addEventListener, attachEvent or onload exists. In Edit mode, the handler opens
            // htmledit.aspx through MsoContentToolpartBasicEdit.
            string findStringText = "if(navigator.appName == 'Netscape'){\r\n\tif (window.addEventListener)\r\n\t\twindow.addEventListener('load', HtmlEditor_WindowOnLoadEnableEdit, false);\r\n\telse if (window.attachEvent)\r\n\t\twindow.attachEvent('onload', HtmlEditor_WindowOnLoadEnableEdit);\r\n\telse if (document.getElementById)\r\n\t\twindow.onload=HtmlEditor_WindowOnLoadEnableEdit;\r\n}\r\nfunction HtmlEditor_WindowOnLoadEnableEdit(){\r\n\tif(typeof(MSOSPWebPartManager_DisplayModeName)!='undefined' && MSOSPWebPartManager_DisplayModeName.value == 'Edit'){\r\n\t\twebUrlPrefix='\\u002f';\r\n\t\tif (webUrlPrefix=='/'){\r\n\t\t\twebUrlPrefix='';\r\n\t\t}\r\n\t\tMsoContentToolpartBasicEdit(webUrlPrefix+'/_layouts/htmledit.aspx',null,null,'1033','\\u002f');\r\n\t}\r\n}";
            // Inserted right after if (UpLevelBrowser() and its closing parenthesis, so the
            // condition also holds for Netscape pages in Edit mode; the marker comment lines
            // inside the parentheses don't break it.
            string findStringRichText = @" || (navigator.appName == 'Netscape' && MSOSPWebPartManager_DisplayModeName.value == 'Edit')";
            // Hides MSOTlPn_MainTD and takes the content from WebPartWPQ1 when varWebPart is null.
            // The block ends with the bare identifier contentValue, so the anchor text kept right
            // after it continues the assignment in the else branch.
            string findStringWPContent = "if(document.getElementById('MSOTlPn_MainTD')!=null)\r\n\t\t\t\tdocument.getElementById('MSOTlPn_MainTD').style.display = 'none';\r\n\t\t\t\tif(varWebPart == null)\r\n\t\t\t\t\tcontentValue = document.getElementById('WebPartWPQ1').innerHTML;\r\n\t\t\t\telse\r\n\t\t\t\t\tcontentValue";
            string findStringWindowOpen = @"if (retVal == null) retVal = undefined;";
            // Before the result is written to Mso_TargetHiddenField, Netscape pages copy it into
            // the tool part's downLevelContentField and click the editor zone's OK button.
            string findStringClickCloseOK = "\t\tif(navigator.appName == 'Netscape'){\r\n\t\t\tdocument.getElementById('ctl00_MSOTlPn_EditorZone_Edit0' + MSOTlPn_SelectedWpId.value + '_MsoContentToolpartBasic_downLevelContentField').value = retVal;\r\n\t\t\tdocument.getElementById('ctl00_MSOTlPn_EditorZone_MSOTlPn_OKBtn').click();\r\n\t\t}";
            // Appended as an else-if after the braces that follow the save-failed alert; it clicks
            // the editor zone's Cancel button on Netscape pages.
            string findStringClickCloseCancel = "else if(navigator.appName == 'Netscape')\r\n\t{\r\n\t\tdocument.getElementById('ctl00_MSOTlPn_EditorZone_MSOTlPn_CnclBtn').click();\r\n\t}";

            try
            {
                StreamReader sr = new StreamReader(defaultPath);
                string allText = sr.ReadToEnd();
                sr.Close();
                string start = "// Start CKEditorForSharePoint";
                if (allText.Contains(start))
                    return;
                string end = "// End CKEditorForSharePoint";
                StringBuilder sb = new StringBuilder();

                string find = "";
                int last = 0;
                int indexOf = 0;

                sb.AppendLine(start).AppendLine(findStringText).AppendLine(end);

                find = @"if (UpLevelBrowser()";
                // indexOf is set past the end of the anchor, so the anchor ends the first copied
                // slice and the condition block follows it directly.
                indexOf = allText.IndexOf(find) + find.Length;
                sb.AppendLine(allText.Substring(0, indexOf));
                sb.AppendLine(start).AppendLine(findStringRichText).AppendLine(end);

                find = "=varWebPart.Properties.Item(nameSpace).Value";
                last = allText.IndexOf(find);
                sb.AppendLine(allText.Substring(indexOf, last - indexOf));
                sb.AppendLine(start).AppendLine(findStringWPContent).AppendLine(end);

                find = @"if (typeof(retVal)!=";
                indexOf = allText.IndexOf(find);
                sb.AppendLine(allText.Substring(last, indexOf - last));
                sb.AppendLine(start).AppendLine(findStringWindowOpen).AppendLine(end);

                find = @"Mso_TargetHiddenField.value=retVal;";
                last = allText.IndexOf(find);
                sb.AppendLine(allText.Substring(indexOf, last - indexOf));
                sb.AppendLine(start).AppendLine(findStringClickCloseOK).AppendLine(end);

                find = "alert(MSOStrings.ContentEditorSaveFailed);\r\n\t\t\t}\r\n\t\t}\r\n\t}";
                indexOf = allText.IndexOf(find) + find.Length;
                sb.AppendLine(allText.Substring(last, indexOf - last));
                sb.AppendLine(start).AppendLine(findStringClickCloseCancel).AppendLine(end);

                sb.AppendLine(allText.Substring(indexOf));

                StreamWriter sw = new StreamWriter(defaultPath, false);
                sw.WriteLine(sb.ToString());
                sw.Close();
            }
            catch (Exception ex)
            {
                log.Error(@"Error during modify file 'BPSTD.JS'", ex);
            }
        }

        /// <summary>
        /// Runs the same splice chain as addCKEditorToBPSTD from the varWebPart anchor on, but
        /// places a getElementsByAttribute helper at the top instead of the load handler. The
        /// content fallback reads the first element whose selectedwebpart attribute is true, not
        /// WebPartWPQ1.
        /// </summary>
        private void addCKEditorToCTP(string defaultPath)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (!File.Exists(defaultPath))
                return;
            // Returns, in document order, every element under the_node (or under document when it
            // is null) whose the_attribute equals the_value; the array is empty when nothing
            // matches.
            string findStringTextBegin = "function getElementsByAttribute(the_attribute, the_value, the_node) {\r\n\t\tif ( the_node == null )\r\n\t\t\t the_node = document;\r\n\t\tvar node_tags = the_node.getElementsByTagName('*');\r\n\tvar results = new Array();\r\n\tfor (i=0, j=0; i<node_tags.length;i++) {\r\n\t\tif (node_tags[i].hasAttribute(the_attribute)) {\r\n\t\t\tif (node_tags[i].getAttribute(the_attribute) == the_value) {\r\n\t\t\t\tresults[j] = node_tags[i];\r\n\t\t\t\tj++;\r\n\t\t\t}\r\n\t\t}\r\n\t}\r\n\treturn results;\r\n}";
            string findStringWPContent = "if(document.getElementById('MSOTlPn_MainTD')!=null)\r\n\t\t\t\tdocument.getElementById('MSOTlPn_MainTD').style.display = 'none';\r\n\t\t\t\tif(varWebPart == null)\r\n\t\t\t\t\tcontentValue = getElementsByAttribute('selectedwebpart','true')[0].innerHTML;\r\n\t\t\t\telse\r\n\t\t\t\t\tcontentValue";
            string findStringWindowOpen = @"if (retVal == null) retVal = undefined;";
            string findStringClickClose = "\t\tif(navigator.appName == 'Netscape'){\r\n\t\t\tdocument.getElementById('ctl00_MSOTlPn_EditorZone_Edit0' + MSOTlPn_SelectedWpId.value + '_MsoContentToolpartBasic_downLevelContentField').value = retVal;\r\n\t\t\tdocument.getElementById('ctl00_MSOTlPn_EditorZone_MSOTlPn_OKBtn').click();\r\n\t\t}";
            string findStringClickCancel = "else if(navigator.appName == 'Netscape')\r\n\t{\r\n\t\tdocument.getElementById('ctl00_MSOTlPn_EditorZone_MSOTlPn_CnclBtn').click();\r\n\t}";
            try
            {
                StreamReader sr = new StreamReader(defaultPath);
                string allText = sr.ReadToEnd();
                sr.Close();
                string start = "// Start CKEditorForSharePoint";
                if (allText.Contains(start))
                    return;
                string end = "// End CKEditorForSharePoint";
                StringBuilder sb = new StringBuilder();

                string find = "";
                int last = 0;
                int indexOf = 0;
                find = "=varWebPart.Properties.Item(nameSpace).Value";
                last = allText.IndexOf(find);
                sb.AppendLine(start).AppendLine(findStringTextBegin).AppendLine(end);
                // indexOf still holds 0, so this first slice copies the file from its start up to
                // the varWebPart anchor, right after the helper block.
                sb.AppendLine(allText.Substring(indexOf, last - indexOf));
                sb.AppendLine(start).AppendLine(findStringWPContent).AppendLine(end);

                find = @"if (typeof(retVal)!=";
                indexOf = allText.IndexOf(find);
                sb.AppendLine(allText.Substring(last, indexOf - last));
                sb.AppendLine(start).AppendLine(findStringWindowOpen).AppendLine(end);

                find = @"Mso_TargetHiddenField.value=retVal;";
                last = allText.IndexOf(find);
                sb.AppendLine(allText.Substring(indexOf, last - indexOf));
                sb.AppendLine(start).AppendLine(findStringClickClose).AppendLine(end);

                find = "alert(MSOStrings.ContentEditorSaveFailed);\r\n\t\t\t}\r\n\t\t}\r\n\t}";
                indexOf = allText.IndexOf(find) + find.Length;
                sb.AppendLine(allText.Substring(last, indexOf - last));
                sb.AppendLine(start).AppendLine(findStringClickCancel).AppendLine(end);

                sb.AppendLine(allText.Substring(indexOf));

                StreamWriter sw = new StreamWriter(defaultPath, false);
                sw.WriteLine(sb.ToString());
                sw.Close();
            }
            catch (Exception ex)
            {
                log.Error(@"Error during modify file 'CTP.JS'", ex);
            }
        }

        /// <summary>
        /// Prepends one block and leaves the whole original text after it, so no anchor can be
        /// missing. Only an existing Start marker, or a read or write error, stops the edit.
        /// </summary>
        private void addCKEditorToNON_IE(string defaultPath)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (!File.Exists(defaultPath))
                return;
            // Adds getElementsByAttribute and a Netscape load handler that finds the textarea
            // whose id contains MsoContentToolpartBasic_downLevelContentField. Focusing that
            // textarea opens htmledit.aspx in a modal dialog. A changed result is written into the
            // textarea and the selected web part's HTML; undefined, null or the unchanged value
            // leaves both untouched.
            String findStringText = "function getElementsByAttribute(the_attribute, the_value, the_node) {\r\n\t\tif ( the_node == null )\r\n\t\t\t the_node = document;\r\n\t\tvar node_tags = the_node.getElementsByTagName('*');\r\n\tvar results = new Array();\r\n\tfor (i=0, j=0; i<node_tags.length;i++) {\r\n\t\tif (node_tags[i].hasAttribute(the_attribute)) {\r\n\t\t\tif (node_tags[i].getAttribute(the_attribute) == the_value) {\r\n\t\t\t\tresults[j] = node_tags[i];\r\n\t\t\t\t\t\t\t\tj++;\r\n\t\t\t}\r\n\t\t}\r\n\t}\r\n\treturn results;\r\n}\r\nif(navigator.appName == 'Netscape'){\r\n\tif (window.addEventListener)\r\n\t\twindow.addEventListener('load', HtmlEditor_WindowOnLoadWebPart, false);\r\n\telse if (window.attachEvent)\r\n\t\twindow.attachEvent('onload', HtmlEditor_WindowOnLoadWebPart);\r\n\telse if (document.getElementById)\r\n\t\twindow.onload=HtmlEditor_WindowOnLoadWebPart;\r\n}\r\nfunction HtmlEditor_WindowOnLoadWebPart() {\r\n\tvar els = document.getElementsByTagName('textarea');\r\n\tvar elRichTextArea = null;\r\n\tfor (i = 0; i < els.length; i++)\r\n\t\tif (els[i].id.indexOf('MsoContentToolpartBasic_downLevelContentField') != -1) {\r\n\t\t\telRichTextArea = els[i];\r\n\t\t\tbreak;\r\n\t\t}\r\n\tif (elRichTextArea == null) return;\r\n\telRichTextArea.onfocus = OpenHTMLEditor;\r\n\telRichTextArea.focus();\r\n}\r\nfunction OpenHTMLEditor() {\r\n\tvar Mso_TargetHiddenField = new Object();\r\n\tMso_TargetHiddenField.value = this.value;\r\n\tvar LCID = '1033';\r\n\tMso_TargetHiddenField.LCID = LCID;\r\n\tMso_TargetHiddenField.docBodyDirection = (LCID == 1025 || LCID == 1037) ? 'rtl' : 'ltr';\r\n\tMso_TargetHiddenField.dir = Mso_TargetHiddenField.docBodyDirection;\r\n\tMso_TargetHiddenField.LCID = LCID;\r\n\tMso_TargetHiddenField.SaveButton = 1;\r\n\tMso_TargetHiddenField.Theme = undefined;\r\n\tMso_TargetHiddenField.BaseURL = location.href;\r\n\tMso_TargetHiddenField.BodyClassName = 'ms-WPBody';\r\n\tMso_TargetHiddenField.fAllowRelativeLinks = true;\r\n\tMso_TargetHiddenField.WebUrl = '/';\r\n\tvar url = '/_layouts/htmledit.aspx';\r\n\tvar retVal = window.showModalDialog(url, Mso_TargetHiddenField, 'dialogHeight:500px;dialogWidth:620px;resizable:yes;status:no;help:no;');\r\n\tif (typeof (retVal) != 'undefined' && retVal != null && retVal != Mso_TargetHiddenField.value) {\r\n\t\tthis.value = retVal;\r\n\t\tvar els = getElementsByAttribute('selectedwebpart', 'true');\r\n\t\tif (els.length > 0)\r\n\t\t\tels[0].innerHTML = retVal;\r\n\t}\r\n}";
            try
            {
                StreamReader sr = new StreamReader(defaultPath);
                string allText = sr.ReadToEnd();
                sr.Close();
                string start = "// Start CKEditorForSharePoint";
                if (allText.Contains(start))
                    return;
                string end = "// End CKEditorForSharePoint";
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(start).AppendLine(findStringText).AppendLine(end);
                sb.AppendLine(allText);

                StreamWriter sw = new StreamWriter(defaultPath, false);
                sw.WriteLine(sb.ToString());
                sw.Close();
            }
            catch (Exception ex)
            {
                log.Error(@"Error during modify file 'NON_IE.JS'", ex);
            }
        }

        /// <summary>
        /// Prepends convertConfig to CORE.js the same way addCKEditorToNON_IE prepends its block,
        /// so the function is available on pages that load CORE.js for the HtmlEditor.js and
        /// BFORM.js blocks to call.
        /// </summary>
        private void addCKEditorToCORE(string defaultPath)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (!File.Exists(defaultPath))
                return;
            // convertConfig splits CKTabConfig on ! and each entry on |. Entry 0 is the site head
            // and the later entries are webs. If the page URL holds a dotted four-number address,
            // it is replaced by the host from the head's first field, port dropped. A web entry
            // matches when searchingPhraze, or else the page URL, is found in its second or third
            // field; its first field enables the editor, and its fourth and fifth give the config
            // and custom code.
            string configFunction = "function convertConfig(searchingPhraze, CKTabConfigParam, width) {\r\n\tvar configObj = null;\r\n\tvar CKTabConfigTmp = CKTabConfigParam;\r\n\tvar currConfigStr = null;\r\n\tvar CKTabConfigTmpSplit = CKTabConfigTmp.split('!');\r\n\tvar isEnableCKEditor = 0;\r\n\tvar regex = /([1-9][0-9]{0,2})+\\.([1-9][0-9]{0,2})+\\.([1-9][0-9]{0,2})+\\.([1-9][0-9]{0,2})+/;\r\n\tvar docURL = document.URL;\r\n\tvar customConfig = null;\r\n\tif ((docURL.match(regex) != null) && (CKTabConfigTmpSplit.length > 0)) {\r\n\t\tvar docURLNoIP = CKTabConfigTmpSplit[0].replace('http://', '').replace('http://', '');\r\n\t\tif (docURLNoIP.indexOf(':') != -1) {\r\n\t\t\tdocURLNoIP = docURLNoIP.substring(0, docURLNoIP.indexOf(':'));\r\n\t\t}\r\n\t\tdocURL = docURL.replace(regex, docURLNoIP);\r\n\t}\r\n\t//for site\r\n\tfor (var i = 1; i < CKTabConfigTmpSplit.length; i++) {\r\n\t\tvar searchConfig = CKTabConfigTmpSplit[i].split('|');\r\n\t\tif ((searchingPhraze != null && (searchConfig[1].indexOf(searchingPhraze) != -1 || searchConfig[2].indexOf(searchingPhraze) != -1))\r\n\t\t || (searchingPhraze == null && (docURL.indexOf(searchConfig[1]) != -1 || docURL.indexOf(searchConfig[2]) != -1))) {\r\n\t\t\tcurrConfigStr = searchConfig[3];\r\n\t\t\tisEnableCKEditor = searchConfig[0];\r\n\t\t\tcustomConfig = searchConfig[4];\r\n\t\t\tbreak;\r\n\t\t}\r\n\t}\r\n\t//for collection site\r\n\tif (currConfigStr == null) {\r\n\t\tvar urlTab = docURL.split('/');\r\n\t\tvar url = urlTab[0] + '//' + urlTab[2];\r\n\t\tif (CKTabConfigTmp.indexOf(url) != -1) {\r\n\t\t\tcurrConfigStr = \"{ filebrowserBrowseUrl : '/_layouts/ckfinder/ckfinder.html', resize_minWidth: '200',customConfig : '',width: '620',language: 'en',contentsCss:['/_layouts/ckeditor/contents.css'],extraPlugins:'linkbrowser',font_names:'Arial/Arial, Helvetica, sans-serif;Comic Sans MS/Comic Sans MS, cursive;Courier New/Courier New, Courier, monospace;Georgia/Georgia, serif;Lucida Sans Unicode/Lucida Sans Unicode, Lucida Grande, sans-serif;Tahoma/Tahoma, Geneva, sans-serif;Times New Roman/Times New Roman, Times, serif;Trebuchet MS/Trebuchet MS, Helvetica, sans-serif;Verdana/Verdana, Geneva, sans-serif',stylesSet:'default:/_layouts/ckeditor/plugins/styles/styles/default.js',fontSize_sizes:'8/8px;9/9px;10/10px;11/11px;12/12px;14/14px;16/16px;18/18px;20/20px;22/22px;24/24px;26/26px;28/28px;36/36px;48/48px;72/72px',format_tags:'p;h1;h2;h3;h4;h5;h6;pre;address;div',toolbar:[[ 'Source','-','NewPage','Preview' ],[ 'Cut','Copy','Paste','PasteText','PasteFromWord','-','Undo','Redo' ],[ 'Find','Replace','-','SelectAll','-','SpellChecker', 'Scayt' ],[ 'Image','Flash','Table','HorizontalRule','Smiley','SpecialChar' ],'/',[ 'Bold','Italic','Underline','Strike','Subscript','Superscript','-','RemoveFormat' ],[ 'NumberedList','BulletedList','-','Outdent','Indent','-','Blockquote','CreateDiv','-','JustifyLeft','JustifyCenter','JustifyRight','JustifyBlock','-','BidiLtr','BidiRtl' ],[ 'Link','LinkBrowser','Unlink','Anchor' ],'/',[ 'Styles','Format','Font','FontSize' ],[ 'TextColor','BGColor' ],[ 'Maximize', 'ShowBlocks' ]],uiColor:'#D6D3D6',skin:'kama',templates_files:['/_layouts/ckeditor/plugins/templates/templates/default.js'] }\";\r\n\t\t\tisEnableCKEditor = 1;\r\n\t\t}\r\n\t\telse\r\n\t\t\tisEnableCKEditor = 0;\r\n\t}\r\n\tif (currConfigStr != null) {\r\n\t\tif (width != null)\r\n\t\t\tconfigObj = eval('(' + currConfigStr.replace(\"{\", \"{ width: '\" + width + \"',\") + ')');\r\n\t\telse\r\n\t\t\tconfigObj = eval('(' + currConfigStr + ')');\r\n\t}\r\n\tif (isEnableCKEditor == 0)\r\n\t\treturn null;\r\n\tvar config = configObj;\r\n\tif(customConfig != null)\r\n\t\teval(customConfig);\r\n\treturn config;\r\n}";
            try
            {
                StreamReader sr = new StreamReader(defaultPath);
                string allText = sr.ReadToEnd();
                sr.Close();
                string start = "// Start CKEditorForSharePoint";
                if (allText.Contains(start))
                    return;
                string end = "// End CKEditorForSharePoint";

                StringBuilder sb = new StringBuilder();

                // Placed ahead of all original code. With no matching web entry, convertConfig
                // uses a built-in default and enables the editor when the page's scheme and host
                // appear in CKTabConfig, and returns null otherwise. A width of 800 turns the
                // first { into { width: '800',. The custom code is evaluated with the parsed
                // object in a variable named config, which is then returned.
                sb.AppendLine(start).AppendLine(configFunction).AppendLine(end);
                sb.AppendLine(allText);

                StreamWriter sw = new StreamWriter(defaultPath, false);
                sw.WriteLine(sb.ToString());
                sw.Close();
            }
            catch (Exception ex)
            {
                log.Error(@"Error during modify file 'CORE.js'", ex);
            }
        }

        /// <summary>
        /// Applies the default.master edit to each of eight fixed publishing master pages: Register
        /// directives before &lt;HTML dir=, matched ignoring case, and the CKTabConfig Page_Load
        /// script before &lt;WebPartPages:SPWebPartManager. Each page has its own try, so a missing
        /// page or anchor is logged and the loop moves on. Pages already holding the Start marker
        /// are skipped. The page list must match the one in removeAllModifications.
        /// </summary>
        private void addCKEditorToPublishingSite(string defaultPathDirectory)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (!Directory.Exists(defaultPathDirectory))
                return;
            string configScriptText = "\r\n<script language=\"C#\" runat=\"server\">\r\n\tprivate void Page_Load(object sender, EventArgs e) {\r\n\t\tthis.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), \"CKEditorConfigScript\", string.Format(\"var CKTabConfig =\\\"{0}\\\";\", Microsoft.SharePoint.Utilities.SPHttpUtility.EcmaScriptStringLiteralEncode(SPUtils.ReadConfugurationForCKEditro())), true);\r\n\t}\r\n</script>";
            string registerPublishing = "<%@ Register TagPrefix=\"my\" Assembly=\"CKEditorForSharePoint, Version=1.0.0.0, Culture=neutral, PublicKeyToken=2c0483256f3286a8\" Namespace=\"CKEditorForSharePoint\" %>\r\n<%@ Register Tagprefix=\"Utilities\" Namespace=\"Microsoft.SharePoint.Utilities\" Assembly=\"Microsoft.SharePoint, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c\" %>";
            foreach(string filePath in new string[] {
                        defaultPathDirectory + "\\BlackBand.master",
                        defaultPathDirectory + "\\BlackSingleLevel.master",
                        defaultPathDirectory + "\\BlackVertical.master",
                        defaultPathDirectory + "\\BlueBand.master",
                        defaultPathDirectory + "\\BlueGlassBand.master",
                        defaultPathDirectory + "\\BlueTabs.master",
                        defaultPathDirectory + "\\BlueVertical.master",
                        defaultPathDirectory + "\\OrangeSingleLevel.master"
                    }){
                try
                {
                    StreamReader sr = new StreamReader(filePath);
                    string allText = sr.ReadToEnd();
                    sr.Close();
                    StringBuilder sb = new StringBuilder();
                    string start = "<%-- Start CKEditorForSharePoint --%>";
                    if (allText.Contains(start))
                        continue;
                    string end = "<%-- End CKEditorForSharePoint --%>";

                    string findStartMaster = @"<HTML dir=";
                    int indexMaster = allText.IndexOf(findStartMaster, StringComparison.OrdinalIgnoreCase);
                    sb.Append(allText.Substring(0, indexMaster));
                    sb.AppendLine(start).AppendLine(registerPublishing).AppendLine(end);
                    findStartMaster = @"<WebPartPages:SPWebPartManager";
                    int indexWebPartManager = allText.IndexOf(findStartMaster);
                    // Here start is appended without a line break; configScriptText begins with
                    // CRLF to supply it, and the text from the web part manager anchor onward
                    // follows the End marker's line.
                    sb.Append(allText.Substring(indexMaster, indexWebPartManager - indexMaster))
                        .Append(start).AppendLine(configScriptText).AppendLine(end).Append(allText.Substring(indexWebPartManager));

                    StreamWriter sw = new StreamWriter(filePath, false);
                    sw.WriteLine(sb.ToString());
                    sw.Close();
                }
                catch (Exception ex)
                {
                    log.Error(String.Format(@"Error during modify file '{0}'", filePath), ex);
                }
            }
        }

        /// <summary>
        /// Removes each block from its Start marker through its End marker and the two characters
        /// after it, the CRLF that AppendLine writes after every End marker on Windows. It always
        /// cuts the first remaining pair and searches again, stopping when no Start marker is left,
        /// then writes with Write so no line break is added. Example: Start at 10 and End at 40
        /// with the 28-char // End marker remove 40 − 10 + 28 + 2 = 60 chars.
        /// </summary>
        private void removeCKEditorForSharePoint(string filePath, string startString, string endString)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (!File.Exists(filePath))
                return;
            try
            {
                StreamReader sr = new StreamReader(filePath);
                String allText = sr.ReadToEnd();
                sr.Close();

                int findEndIndex = allText.IndexOf(endString);
                int findStartIndex = allText.IndexOf(startString);
                while (findStartIndex != -1)
                {
                    allText = allText.Remove(findStartIndex, findEndIndex - findStartIndex + endString.Length + 2);
                    findEndIndex = allText.IndexOf(endString);
                    findStartIndex = allText.IndexOf(startString);
                }

                StreamWriter sw = new StreamWriter(filePath, false);
                sw.Write(allText);
                sw.Close();
            }
            catch (Exception ex)
            {
                log.Error(String.Format(@"Error during revert modify file '{0}'", filePath), ex);
            }
        }

        /// <summary>
        /// Applies the single-file removal to each path in turn; a path that doesn't exist is
        /// skipped, and the single-file overload checks existence again itself.
        /// </summary>
        private void removeCKEditorForSharePoint(String[] filePaths, String startString, String endString)
        {
            foreach (String filePath in filePaths)
            {
                if (File.Exists(filePath))
                    removeCKEditorForSharePoint(filePath, startString, endString);
            }
        }
    }
}
