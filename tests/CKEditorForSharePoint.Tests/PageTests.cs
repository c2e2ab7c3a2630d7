/*
 * Drives the settings, license, structure, upload, web part and list form pages as HTTP requests
 * through Browser, reading the responses with regexes, XML and Browser.Field. State saved by one
 * request persists in the host, so later requests in a test, or in a later test, read what earlier
 * posts stored. Several tests depend on the order of their posts: a web must be switched to its
 * own settings before anything else it saves can be checked. Fields builds post data from
 * alternating names and values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace CKEditorForSharePoint.Tests
{
    /// <summary>The application pages, the web part page and the list form, through the running example host.</summary>
    public class SettingsPageTests
    {
        private const string SitePage = "/_layouts/CKEditorForSharePoint/WebSettingForm.aspx?Scope=Site";
        private const string WebPage = "/sub/_layouts/CKEditorForSharePoint/WebSettingForm.aspx?Scope=Web";
        /// <summary>
        /// Sent only on the request whose response has to contain the toolbar validator's client
        /// script.
        /// </summary>
        private const string BrowserAgent = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";

        /// <summary>
        /// Takes name, value, name, value and so on: Fields("a", "1", "b", "2") gives a=1 and b=2.
        /// A repeated name keeps its last value, and an odd count throws on the final name.
        /// </summary>
        private static Dictionary<string, string> Fields(params string[] pairs)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
                fields[pairs[i]] = pairs[i + 1];
            return fields;
        }

        [Fact]
        public void SiteScopeSavesValidatesAndResets()
        {
            Browser page = new Browser().Get(SitePage);
            // The existing font rows are counted so that the row added by btnAddtblFontNames can
            // be addressed by its index; for example, with three rows it is
            // tbDicValuetblFontNames3.
            int fonts = Regex.Matches(page.Html, "name=\"tbDicValuetblFontNames\\d+\"").Count;
            Assert.Contains("Trial", page.Html);
            Assert.Contains("1.0.0", page.Html);

            // A browser runs the toolbar validator's expression and posts nothing that it refuses.
            string script = new Browser().Get(SitePage, BrowserAgent).Html;
            // Regex.Unescape undoes the escaping of the script string literal, turning the
            // captured text back into the expression the validator uses.
            string expression = Regex.Unescape(Regex.Match(script, "tbToolbarValidator\\.validationexpression = \"(.*)\";").Groups[1].Value);
            // A regular-expression validator accepts input only when the match covers all of it,
            // so a match shorter than the input means the value is refused.
            Assert.NotEqual("[['Bold'],'-']", Regex.Match("[['Bold'],'-']", expression).Value);
            Assert.Equal("[['Bold','Italic']]", Regex.Match("[['Bold','Italic']]", expression).Value);

            page = new Browser().Get(SitePage).Submit("btnAddtblFontNames");
            page.Submit("btnOK", Fields("tbToolbar", "[['Bold','Italic']]", "tbDicValuetblFontNames" + fonts, "Impact/Impact, sans-serif"));
            // A redirect is the sign that the page accepted the post; a failed validation would
            // render the form again.
            Assert.Equal(HttpStatusCode.Redirect, page.Status);
            page = new Browser().Get(SitePage);
            Assert.Equal("[['Bold','Italic']]", page.Field("tbToolbar"));
            Assert.Equal("Impact/Impact, sans-serif", page.Field("tbDicValuetblFontNames" + fonts));

            // Resetting puts back the default toolbar, which starts with the Source button.
            page.Submit("btnResetSettings");
            Assert.StartsWith("[[ 'Source'", page.Field("tbToolbar"));
        }

        [Fact]
        public void WebScopeKeepsItsOwnSettingsAndLoadsTheSiteCollections()
        {
            // The site toolbar is read first so that the test can later show that saving at web
            // scope left it unchanged.
            string siteToolbar = new Browser().Get(SitePage).Field("tbToolbar");
            Browser page = new Browser().Get(WebPage);
            // The Inherit radio is posted on its own first, and btnOK is then pressed on the page
            // that comes back.
            page.Submit(null, Fields("Inherit", "radInheritYes"), "radInheritYes").Submit("btnOK");
            page.Get(WebPage);
            // While the web inherits, the toolbar textarea is rendered disabled.
            Assert.Contains("disabled", Regex.Match(page.Html, "<textarea[^>]*name=\"tbToolbar\"[^>]*>").Value);

            page.Submit(null, Fields("Inherit", "radInheritNo"), "radInheritNo");
            page.Submit("btnOK", Fields("tbToolbar", "[['Underline']]"));
            Assert.Equal(HttpStatusCode.Redirect, page.Status);

            page = new Browser().Get(WebPage);
            Assert.Equal("[['Underline']]", page.Field("tbToolbar"));
            Assert.Equal(siteToolbar, new Browser().Get(SitePage).Field("tbToolbar"));

            // Loading the settings fills the web form with the site collection's toolbar.
            page.Submit("btnLoadSettings");
            Assert.Equal(siteToolbar, page.Field("tbToolbar"));
        }
    }

    public class DebuggerFlagTests
    {
        [Fact]
        public void WebScopeDebuggerFlagReadsBackOnAWebWithItsOwnSettings()
        {
            Browser page = new Browser().Get("/sub/_layouts/CKEditorForSharePoint/WebSettingForm.aspx?Scope=Web");
            // The web is switched to its own settings first; only then is the debugger flag saved
            // for this web.
            page.Submit(null, new Dictionary<string, string> { { "Inherit", "radInheritNo" } }, "radInheritNo");
            page.Submit("btnOK", new Dictionary<string, string> { { "cbDebugger", "on" } });
            Assert.Equal(HttpStatusCode.Redirect, page.Status);

            page = new Browser().Get("/sub/_layouts/CKEditorForSharePoint/WebSettingForm.aspx?Scope=Web");
            // Field reports a checked checkbox by its posted value, "on".
            Assert.Equal("on", page.Field("cbDebugger"));
        }
    }

    public class LicensePageTests
    {
        private const string LicensePage = "/_layouts/CKEditorForSharePoint/LicenseForm.aspx";

        [Fact]
        public void WrongSerialAndWrongExtensionKeyAreRefused()
        {
            Browser page = new Browser().Get(LicensePage);
            // The current status text is captured so that it can be compared after each refused
            // key.
            string status = Regex.Match(page.Html, "<td id=\"licenseStatus\">([^<]*)<").Groups[1].Value;
            Assert.StartsWith("Trial (", status);
            // The hardware key is shown as at least 20 Base64 characters.
            Assert.Matches("<td id=\"hardwareKey\">[A-Za-z0-9+/=]{20,}<", page.Html);

            // The same refused value is tried on both the plain serial button and the extension
            // button.
            foreach (string button in new[] { "btnOK", "btnExtend" })
            {
                // A value this farm must not accept; the response should be a 200 page with an
                // error message, not a redirect.
                page = new Browser().Get(LicensePage).Submit(button, new Dictionary<string, string> { { "txtSerialNo", "QUJDX0RFRg==" } });
                Assert.Equal(HttpStatusCode.OK, page.Status);
                Assert.Contains("The key is not valid for this farm.", page.Html);
                page = new Browser().Get(LicensePage);
                // After the refusal the status is unchanged and the serial box is empty on a fresh
                // load.
                Assert.Contains("<td id=\"licenseStatus\">" + status + "<", page.Html);
                Assert.Equal("", page.Field("txtSerialNo"));
            }
        }
    }

    public class StructurePageTests
    {
        private static XmlDocument Links(string query)
        {
            XmlDocument doc = new XmlDocument();
            // The response must be well-formed XML with a links root element, or LoadXml throws.
            doc.LoadXml(new Browser().Get("/_layouts/CKEditorForSharePoint/Structure.aspx?" + query).Html);
            return doc;
        }

        private static string Follow(XmlDocument links, string title)
        {
            // If no link has this title, link is null and the next line throws instead of failing
            // an assertion.
            XmlElement link = (XmlElement)links.SelectSingleNode("/links/link[@title='" + title + "']");
            // The follow-up query reuses the link's own type, url and weburl attributes, as a
            // client following the listing would.
            return string.Format("type={0}&url={1}&weburl={2}", link.GetAttribute("type"), link.GetAttribute("url"), link.GetAttribute("weburl"));
        }

        [Fact]
        public void WebListsAndTheLinksItWroteLeadToFoldersFilesAndItems()
        {
            XmlDocument web = Links("type=web");
            // The web listing includes both child webs and lists.
            Assert.NotNull(web.SelectSingleNode("/links/link[@type='web'][@url='/sub']"));
            Assert.NotNull(web.SelectSingleNode("/links/link[@type='list'][@title='Pictures']"));

            XmlDocument documents = Links(Follow(web, "Documents"));
            // Inside a library, a folder is listed with type list and a file with type item.
            Assert.Equal("/Documents/Folder", ((XmlElement)documents.SelectSingleNode("/links/link[@type='list']")).GetAttribute("url"));
            Assert.Equal("/Documents/readme.txt", ((XmlElement)documents.SelectSingleNode("/links/link[@type='item']")).GetAttribute("url"));

            XmlNodeList tasks = Links(Follow(web, "Tasks")).SelectNodes("/links/link[@type='item']");
            // Assert.Equal compares the sequences in order, so the listing must return the tasks
            // in this order.
            Assert.Equal(new[] { "First task", "Second task" }, tasks.Cast<XmlElement>().Select(task => task.GetAttribute("title")));
            Assert.Equal("/Tasks/DispForm.aspx?ID=1", ((XmlElement)tasks[0]).GetAttribute("url"));
        }
    }

    public class FileUploadPageTests
    {
        /// <summary>
        /// The GUID parameter names the opener's field that the page fills in with the stored
        /// file's URL.
        /// </summary>
        private const string UploadPage = "/_layouts/CKEditorForSharePoint/FileUpload.aspx?GUID=tbDicValuetblContentsCss0";

        private static int StoredFiles()
        {
            // Counts the item links in the listing of the CKEditorFiles library at the root web.
            return Regex.Matches(new Browser().Get("/_layouts/CKEditorForSharePoint/Structure.aspx?type=list&url=/CKEditorFiles&weburl=/").Html, "type=\"item\"").Count;
        }

        [Fact]
        public void SameNameLandsTwiceUnderTwoNamesAndEmptyOrAPageChangesNothing()
        {
            int before = StoredFiles();
            string first = new Browser().Get(UploadPage).Upload("btnUpload", "fileUploader", "style.css", new byte[] { 98, 111, 100, 121 }).Html;
            string second = new Browser().Get(UploadPage).Upload("btnUpload", "fileUploader", "style.css", new byte[] { 98, 111, 100, 121 }).Html;

            // The optional digits let the second upload of style.css land under a different name
            // in the same library.
            string pattern = "opener\\.document\\.getElementById\\('tbDicValuetblContentsCss0'\\)\\.value = '(/CKEditorFiles/style\\d*\\.css)'";
            Assert.Matches(pattern, first);
            Assert.Matches(pattern, second);
            Assert.NotEqual(Regex.Match(first, pattern).Groups[1].Value, Regex.Match(second, pattern).Groups[1].Value);
            // Both uploads are stored; neither overwrote the other.
            Assert.Equal(before + 2, StoredFiles());

            string empty = new Browser().Get(UploadPage).Upload("btnUpload", "fileUploader", "empty.css", new byte[0]).Html;
            // An empty file produces no script for the opener and stores nothing.
            Assert.DoesNotContain("opener.document", empty);
            Assert.Equal(before + 2, StoredFiles());

            string page = new Browser().Get(UploadPage).Upload("btnUpload", "fileUploader", "page.aspx", new byte[] { 98, 111, 100, 121 }).Html;
            Assert.DoesNotContain("opener.document", page);
            // The extension check refuses anything other than .css and .js, and the library count
            // stays the same.
            Assert.Contains("Only .css and .js files can be uploaded.", page);
            Assert.Equal(before + 2, StoredFiles());
        }
    }

    public class WebPartPageTests
    {
        [Fact]
        public void HelpTextThenEditorPartThenTheSavedHtml()
        {
            Browser page = new Browser().Get("/default.aspx");
            Assert.Contains("This web part is empty.", page.Html);
            // The help text of the empty web part carries the link that opens the tool pane for
            // WebPart1.
            Assert.Contains("MSOTlPn_ShowToolPane2Wrapper('Edit', this, 'WebPart1')", page.Html);

            // ToolPaneView=2 renders the editor part with a textarea that CKEDITOR.replace turns
            // into an editor.
            page.Get("/default.aspx?ToolPaneView=2");
            Assert.Contains("<textarea", page.Html);
            Assert.Contains("CKEDITOR.replace('CKEditorPartWebPart1_tbContent'", page.Html);
            Assert.Contains("skin:'kama'", page.Html);

            // The posted name uses '$' separators while the client id in the script uses '_', as
            // ASP.NET renders naming containers.
            page.Submit("btnOK", new Dictionary<string, string> { { "CKEditorPartWebPart1$tbContent", "<p>Saved <b>HTML</b></p>" } });
            Assert.Equal(HttpStatusCode.Redirect, page.Status);
            page = new Browser().Get("/default.aspx");
            Assert.Contains("<p>Saved <b>HTML</b></p>", page.Html);
            Assert.DoesNotContain("This web part is empty.", page.Html);
        }
    }

    public class RichTextFieldTests
    {
        private static string Convert(string page)
        {
            // Both editor scripts must be included before the call is taken; if no call is found,
            // the method returns an empty string.
            string html = new Browser().Get(page).Html;
            Assert.Contains("src=\"/_layouts/ckeditor/ckeditor.js\"", html);
            Assert.Contains("src=\"/_layouts/CKEditorForSharePoint/spckeditor.js\"", html);
            return Regex.Match(html, "CKEditorConvert\\(.*\\);").Value;
        }

        [Fact]
        public void ListFormUsesTheBasicEditorForCompatibleAndTheFullOneOtherwise()
        {
            // Compatible mode gets the 'RTE' mode and the basic settings at 800 wide; FullHtml
            // gets 'enhancedRTE' and the full settings.
            string basic = Convert("/EditForm.aspx?RichTextMode=Compatible");
            Assert.StartsWith("CKEditorConvert('','RTE','en','RichField_TextField',", basic);
            Assert.Contains("width: '800'", basic);
            Assert.Contains("toolbar:[[ 'Bold','Italic','Underline','-','NumberedList'", basic);

            string full = Convert("/EditForm.aspx?RichTextMode=FullHtml");
            Assert.StartsWith("CKEditorConvert('','enhancedRTE','en','RichField_TextField',", full);
            Assert.Contains("format_tags:'p;h1;h2;h3;h4;h5;h6;pre;address;div'", full);
        }

        [Fact]
        public void HtmlEditorDialogUsesTheFullEditorAt620()
        {
            // The HTML editor dialog converts TextField with the full editor at a width of 620.
            string call = Convert("/_layouts/htmledit.aspx");
            Assert.StartsWith("CKEditorConvert('','enhancedRTE','en','TextField',", call);
            Assert.Contains("width: '620'", call);
        }
    }
}
