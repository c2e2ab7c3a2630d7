/*
 * Checks that every resource name passed as a literal to GetResource in the top-level .cs files
 * under src resolves, for a fresh root web, to non-empty text that does not start with
 * "$Resources:". It then checks that the web part help text takes two placeholders and that the
 * listed date texts take one placeholder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Xunit;

namespace CKEditorForSharePoint.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void EveryResourceTheCodeAsksForHasATextAndItsPlaceholders()
        {
            SPWeb web = Farm.NewSite().RootWeb;
            // Five levels up from the test output directory; Directory.GetFiles does not recurse,
            // so only files directly in src are scanned.
            string src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src"));
            string[] names = Directory.GetFiles(src, "*.cs")
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), "GetResource\\([^,]+, \"(\\w+)\"\\)").Cast<Match>())
                .Select(match => match.Groups[1].Value).Distinct().ToArray();

            // The regex finds only calls with a literal word name after ", ", so a count above 70
            // shows that the scan found the calls at all.
            Assert.True(names.Length > 70);
            foreach (string name in names)
            {
                string text = SPUtils.GetResource(web, name);
                Assert.False(string.IsNullOrEmpty(text) || text.StartsWith("$Resources:"), name);
            }
            Assert.Contains("<a>", string.Format(SPUtils.GetResource(web, "CKEditorWebPartHelpText"), "<a>", "</a>"));
            Assert.Contains("</a>", string.Format(SPUtils.GetResource(web, "CKEditorWebPartHelpText"), "<a>", "</a>"));
            foreach (string name in new[] { "ExpirationInfo", "LicenseFormTrialInfo", "LicenseFormTrialInfo1day", "LicenseFormExpiredInfo", "LicenseFormExpirationInfo", "LicenseFormTrialExpiredInfo" })
                Assert.Contains("2031-01-02", string.Format(SPUtils.GetResource(web, name), "2031-01-02"));
        }
    }
}
