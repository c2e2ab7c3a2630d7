/*
 * Exercises the farm and site feature receivers, the SPUtils configuration helpers and
 * ProductVersion ordering, with most tests starting from Farm.NewSite and asserting on web
 * properties, lists, features and files under Farm.Hive. The farm receiver moves the activation
 * state from Expired to Trial. The site receiver creates a document library and writes default
 * settings only when none are stored yet. Installing swaps the editor pages in LAYOUTS, and
 * uninstalling restores them and clears stored settings. ConfigStringTests read ConfigXml.xml laid
 * out by Farm.LayHive and check the JavaScript object literals built from it.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace CKEditorForSharePoint.Tests
{
    public class FeatureReceiverTests
    {
        /// <summary>
        /// Feature id looked up in the Features collections of the root web and a subweb; the
        /// deactivation test expects it present after site activation and absent after
        /// deactivation.
        /// </summary>
        private static readonly Guid RibbonFeature = new Guid("6ae0c4f9-6f12-4769-8b96-b29f4c2152a9");

        [Fact]
        public void FarmFeatureActivatedStartsTheTrial()
        {
            // Called only for its effect; the returned site is not needed here.
            Farm.NewSite();
            // With the local administration web application's properties emptied, the next
            // assertion expects the state to read Expired before the receiver runs.
            SPAdministrationWebApplication.Local.Properties.Clear();
            Assert.Equal(SecurityUtilities.ActivationState.Expired, SPUtils.getActivationState());

            new FeatureFarmReceiver().FeatureActivated(new SPFeatureReceiverProperties());

            Assert.Equal(SecurityUtilities.ActivationState.Trial, SPUtils.getActivationState());
            // Assert.InRange is inclusive, so any trial count from 28 through 31 passes.
            Assert.InRange(SPUtils.getTrialInfo(), 28, 31);
        }

        [Fact]
        public void SiteFeatureActivatedMakesTheLibraryAndStoresTheSettingsOnce()
        {
            SPSite site = Farm.NewSite();
            // The key is the fixed prefix followed by the root web's ID as a Guid string, so each
            // web has its own settings entry.
            string key = "ckeditorsettings_site_config_" + site.RootWeb.ID;

            Farm.ActivateSiteFeature(site);

            // GetList resolves the library by its URL, so this fails if the library was not
            // created at /CKEditorFiles/ under the root web.
            SPList library = site.RootWeb.GetList(site.RootWeb.Url + "/CKEditorFiles/");
            Assert.Equal(SPListTemplateType.DocumentLibrary, library.BaseTemplate);
            Assert.Contains("<skin type=\"string\">kama</skin>", site.RootWeb.Properties[key]);

            // Overwriting the stored settings and activating again shows that activation keeps
            // existing settings instead of rewriting the defaults.
            site.RootWeb.Properties[key] = "<CKEditor><skin type=\"string\">v2</skin></CKEditor>";
            Farm.ActivateSiteFeature(site);
            Assert.Equal("<CKEditor><skin type=\"string\">v2</skin></CKEditor>", site.RootWeb.Properties[key]);
            // A count of one shows that the second activation did not add a duplicate library.
            Assert.Equal(1, site.RootWeb.Lists.Count);
        }

        [Fact]
        public void SiteFeatureDeactivatedOn2010TurnsTheRibbonOffOnTheWebTree()
        {
            SPSite site = Farm.NewSite();
            // The subweb is opened before activation so that the assertions also cover child webs,
            // not only the root.
            SPWeb sub = site.OpenWeb(site.RootWeb.ServerRelativeUrl + "/sub");
            // The deactivation is checked with the farm reporting build 14.0; the finally block
            // puts 12.0 back because SPFarm.Local is shared with the other tests.
            SPFarm.Local.BuildVersion = new Version(14, 0);
            try
            {
                Farm.ActivateSiteFeature(site);
                Assert.NotNull(sub.Features[RibbonFeature]);

                // The properties carry the site's own CKEditor feature, which is the object the
                // deactivation code receives.
                new FeatureReceiver().FeatureDeactivating(new SPFeatureReceiverProperties { Feature = site.Features[Constants.CKEDITOR_FEATURE_ID] });

                Assert.Null(site.RootWeb.Features[RibbonFeature]);
                Assert.Null(sub.Features[RibbonFeature]);
            }
            finally
            {
                SPFarm.Local.BuildVersion = new Version(12, 0);
            }
        }

        [Fact]
        public void SolutionInstalledReplacesTheEditorPagesAndUninstalledRestoresThemAndClearsSettings()
        {
            SPSite site = Farm.NewSite();
            string layouts = Farm.Hive + "TEMPLATE/LAYOUTS/";
            string original = File.ReadAllText(layouts + "htmledit.aspx");
            // The inherit flag is set to a non-empty value so that the last assertion can show
            // that uninstalling clears it.
            string key = "ckeditorsettings_inherit_" + site.RootWeb.ID;
            site.RootWeb.Properties[key] = "False";

            new FeatureReceiver().FeatureInstalled(new SPFeatureReceiverProperties());
            Assert.Equal(File.ReadAllText(layouts + "htmledit_new.aspx"), File.ReadAllText(layouts + "htmledit.aspx"));
            Assert.Equal(File.ReadAllText(layouts + "RTE2PUEditor_new.aspx"), File.ReadAllText(layouts + "RTE2PUEditor.aspx"));
            // Installing keeps the page that was replaced under the _old name, and uninstalling
            // copies it back.
            Assert.Equal(original, File.ReadAllText(layouts + "htmledit_old.aspx"));
            // As hive.sh does for the pages: File.Exists sees the backup only under its literal Windows name.
            string backup = layouts + "htmledit_old.aspx";
            // WaitForExit makes sure the link exists before FeatureUninstalling looks for the
            // backup.
            System.Diagnostics.Process.Start("ln", "-s \"" + backup + "\" \"" + backup.Replace('/', '\\') + "\"").WaitForExit();

            new FeatureReceiver().FeatureUninstalling(new SPFeatureReceiverProperties());
            Assert.Equal(original, File.ReadAllText(layouts + "htmledit.aspx"));
            // The setting may be removed or left empty; either passes.
            Assert.True(string.IsNullOrEmpty(site.RootWeb.Properties[key]));
        }

        [Fact]
        public void ConfigurationForPatchedPagesHasOneEntryPerWeb()
        {
            SPSite site = Farm.NewSite();
            Farm.ActivateSiteFeature(site);
            SPWeb sub = site.OpenWeb(site.RootWeb.ServerRelativeUrl + "/sub");
            sub.Properties["ckeditorsettings_status_" + sub.ID] = "False";

            // The result is one '!'-separated string: the site URL first, then one entry per web.
            string[] entries = SPUtils.ReadConfugurationForCKEditro().Split('!');

            Assert.Equal(site.Url, entries[0]);
            // Three entries means the site URL plus one entry for the root web and one for the
            // subweb.
            Assert.Equal(3, entries.Length);
            // Each web entry is '|'-separated: the status flag, the page URL, the web URL and then
            // the config literal. The root web is enabled, so its entry starts with 1.
            Assert.StartsWith("1|" + site.Url + "/Home|" + site.RootWeb.Url + "|{ resize_minWidth: '400'", entries[1]);
            Assert.Contains("skin:'kama'", entries[1]);
            // The subweb's status property was set to "False", so its entry starts with 0.
            Assert.StartsWith("0|" + site.Url + "/sub|" + sub.Url + "|", entries[2]);
        }
    }

    public class ConfigStringTests
    {
        private static string ConfigXml()
        {
            // The hive has to be laid out before ConfigXml.xml can be read from it.
            Farm.LayHive();
            return File.ReadAllText(Farm.Hive + "TEMPLATE/LAYOUTS/CKEditorForSharePoint/ConfigXml.xml");
        }

        [Fact]
        public void BuildConfigStringQuotesStringsAndKeepsBasicToolbarApart()
        {
            string full = "language: 'en'";
            string basic = "width: '800'";

            // Both strings are passed by ref, each seeded with a leading pair. The call wraps each
            // one in braces and appends the pairs read from the XML.
            SPUtils.BuildConfigStringFromXml(ConfigXml(), ref full, ref basic);

            Assert.StartsWith("{ language: 'en',contentsCss:['/_layouts/ckeditor/contents.css'],extraPlugins:'linkbrowser',", full);
            Assert.Contains(",toolbar:[[ 'Source'", full);
            Assert.EndsWith(",uiColor:'#D6D3D6',skin:'kama',templates_files:['/_layouts/ckeditor/plugins/templates/templates/default.js'] }", full);
            // The basic toolbar goes only into the basic string, and the Config element is not
            // emitted as a pair.
            Assert.DoesNotContain("toolbar_basic", full);
            Assert.DoesNotContain("Config", full);
            Assert.StartsWith("{ width: '800',toolbar:[[ 'Bold'", basic);
            Assert.EndsWith("]],uiColor:'#D6D3D6',skin:'kama' }", basic);
        }

        [Fact]
        public void CustomConfigIsTheConfigElement()
        {
            // The empty Config element is filled in so that its text can be read back verbatim.
            string xml = ConfigXml().Replace("<Config></Config>", "<Config>config.height = 300;</Config>");

            Assert.Equal("config.height = 300;", SPUtils.GetCustomConfigStringFromXml(xml));
        }
    }

    public class ProductVersionTests
    {
        private static ProductVersion Version(string extra, int minor)
        {
            // Only the minor part varies, so every comparison is 1.minor.0 against 1.minor.0 plus
            // a stage string.
            return new ProductVersion { VersionExtra = extra, Version = new Version(1, minor, 0) };
        }

        [Fact]
        public void ReleasesOrderByStageThenNumber()
        {
            // The stage decides before the number: alpha 1.9.0 sorts before beta 1.0.0, and the
            // same holds up to stable.
            Assert.True(Version("alpha", 9).CompareTo(Version("beta", 0)) < 0);
            Assert.True(Version("beta", 9).CompareTo(Version("rc", 0)) < 0);
            Assert.True(Version("rc", 9).CompareTo(Version("stable", 0)) < 0);
            // Within the beta family, 1.2.0 sorts after 1.1.0. Both directions are checked so that
            // the comparison is shown to be antisymmetric.
            Assert.True(Version("beta1", 2).CompareTo(Version("beta", 1)) > 0);
            Assert.True(Version("beta", 1).CompareTo(Version("beta1", 2)) < 0);
            Assert.Equal(0, Version("stable", 1).CompareTo(Version("stable", 1)));
        }
    }
}
