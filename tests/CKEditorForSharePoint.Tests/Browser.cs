using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;

namespace CKEditorForSharePoint.Tests
{
    /// <summary>
    /// Talks to the running example host (its URL in CKEDITOR_HOST_URL, set by the test command) as a
    /// browser without scripts would: gets pages and posts their forms back with the fields a browser sends.
    /// </summary>
    public class Browser
    {
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public static string Url(string path)
        {
            string host = Environment.GetEnvironmentVariable("CKEDITOR_HOST_URL");
            if (string.IsNullOrEmpty(host))
                throw new InvalidOperationException("CKEDITOR_HOST_URL is not set: run the tests with ./test.sh");
            return host.TrimEnd('/') + path;
        }

        public HttpStatusCode Status { get; private set; }
        public string Html { get; private set; }
        public string Location { get; private set; }
        private string path;

        /// <summary>Gets the page; with a browser's user agent, ASP.NET renders the script it keeps from clients without it.</summary>
        public Browser Get(string path, string userAgent = null)
        {
            this.path = path;
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Url(path));
            if (userAgent != null)
                request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            return Send(request);
        }

        /// <summary>Posts the page's form back, as a click on the button named (or a change of the control named as event target).</summary>
        public Browser Submit(string button, Dictionary<string, string> changes = null, string eventTarget = null)
        {
            Dictionary<string, string> fields = FormFields(Html);
            if (button != null)
                fields[button] = "x";
            if (eventTarget != null)
                fields["__EVENTTARGET"] = eventTarget;
            if (changes != null)
                foreach (KeyValuePair<string, string> change in changes)
                    fields[change.Key] = change.Value;
            return Send(new HttpRequestMessage(HttpMethod.Post, Url(path)) { Content = new FormUrlEncodedContent(fields) });
        }

        /// <summary>Posts the page's form back as multipart, with a file in the file field named.</summary>
        public Browser Upload(string button, string fileField, string fileName, byte[] content)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            foreach (KeyValuePair<string, string> field in FormFields(Html))
                form.Add(new StringContent(field.Value), field.Key);
            form.Add(new StringContent("x"), button);
            form.Add(new ByteArrayContent(content), fileField, fileName);
            return Send(new HttpRequestMessage(HttpMethod.Post, Url(path)) { Content = form });
        }

        private Browser Send(HttpRequestMessage request)
        {
            HttpResponseMessage response = client.SendAsync(request).Result;
            Status = response.StatusCode;
            Html = response.Content.ReadAsStringAsync().Result;
            Location = response.Headers.Location == null ? null : response.Headers.Location.ToString();
            return this;
        }

        /// <summary>What a browser posts: enabled inputs, checked boxes, text areas and selected options.</summary>
        public static Dictionary<string, string> FormFields(string html, bool disabledToo = false)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input([^>]*)>"))
            {
                Dictionary<string, string> a = Attributes(input.Groups[1].Value);
                string type = a.ContainsKey("type") ? a["type"] : "text";
                if (!a.ContainsKey("name") || (a.ContainsKey("disabled") && !disabledToo) || type == "submit" || type == "button" || type == "file"
                    || ((type == "checkbox" || type == "radio") && !a.ContainsKey("checked")))
                    continue;
                fields[a["name"]] = a.ContainsKey("value") ? a["value"] : (type == "text" || type == "hidden" ? "" : "on");
            }
            foreach (Match area in Regex.Matches(html, "<textarea([^>]*)>(.*?)</textarea>", RegexOptions.Singleline))
            {
                Dictionary<string, string> a = Attributes(area.Groups[1].Value);
                if (!a.ContainsKey("disabled") || disabledToo)
                    fields[a["name"]] = HttpUtility.HtmlDecode(Regex.Replace(area.Groups[2].Value, "^\r?\n", ""));
            }
            foreach (Match select in Regex.Matches(html, "<select([^>]*)>(.*?)</select>", RegexOptions.Singleline))
            {
                Dictionary<string, string> a = Attributes(select.Groups[1].Value);
                Match option = Regex.Match(select.Groups[2].Value, "<option[^>]*selected=\"selected\"[^>]*value=\"([^\"]*)\"");
                if (!option.Success)
                    option = Regex.Match(select.Groups[2].Value, "<option[^>]*value=\"([^\"]*)\"");
                if ((!a.ContainsKey("disabled") || disabledToo) && option.Success)
                    fields[a["name"]] = HttpUtility.HtmlDecode(option.Groups[1].Value);
            }
            return fields;
        }

        private static Dictionary<string, string> Attributes(string tag)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            foreach (Match attribute in Regex.Matches(tag, "([\\w:-]+)=\"([^\"]*)\""))
                attributes[attribute.Groups[1].Value] = HttpUtility.HtmlDecode(attribute.Groups[2].Value);
            return attributes;
        }

        /// <summary>The value shown in the input, text area or list with that name, enabled or not.</summary>
        public string Field(string name)
        {
            string value;
            return FormFields(Html, true).TryGetValue(name, out value) ? value : null;
        }
    }
}
