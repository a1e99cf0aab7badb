/*
 * Talks to the running example sites as one browser user. One HttpClient keeps this user's
 * cookies, so the session the tool pane stores applied values in lasts across the Get, Callback
 * and Apply calls made on the same Site object. Test pages and feeds are written straight into the
 * site's folder. Callback and Apply post back the form fields scraped from a freshly fetched page.
 * Chromium returns the DOM after the page's scripts have run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;

namespace Jalvevel.SP.WP.Tests
{
    /// <summary>
    /// One user's browser on an example site that example/start serves: its own cookies, and the
    /// form fields that a browser posts.
    /// </summary>
    public class Site
    {
        /// <summary>
        /// The cookie container carries the session cookie between requests, so a new Site is a new
        /// user with an empty session.
        /// </summary>
        private readonly HttpClient _Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        private readonly string _Name;
        private readonly string _Assembly;

        public string BaseUrl { get; private set; }

        public static Site V1()
        {
            // The port comes from V1_PORT and defaults to 8001.
            return new Site("v1", "001_JalvevelSPWP", Environment.GetEnvironmentVariable("V1_PORT") ?? "8001");
        }

        public static Site V2()
        {
            return new Site("v2", "002_JalvevelSPWP", Environment.GetEnvironmentVariable("V2_PORT") ?? "8002");
        }

        private Site(string name, string assembly, string port)
        {
            _Name = name;
            _Assembly = assembly;
            BaseUrl = "http://127.0.0.1:" + port;
        }

        public string Get(string path)
        {
            // Blocks on the request; a non-success status makes GetStringAsync throw, and .Result
            // wraps that exception in an AggregateException.
            return _Client.GetStringAsync(BaseUrl + path).Result;
        }

        /// <summary>Writes a file of the test's own into the site's folder and returns its path there.</summary>
        public string AddFile(string name, string text)
        {
            // The sites folder comes from JALVEVEL_SITES, or else a path relative to the test
            // run's working folder; each site has a subfolder named v1 or v2.
            string sites = Environment.GetEnvironmentVariable("JALVEVEL_SITES") ?? "../../../../out";
            File.WriteAllText(Path.Combine(sites, _Name, name), text);
            // The return value is a file-system path, not a URL; one test uses it as a feed
            // source.
            return Path.GetFullPath(Path.Combine(sites, _Name, name));
        }

        /// <summary>Writes a page of the test's own, holding the part with these property values.</summary>
        public string AddPage(string name, string properties)
        {
            // The page registers the "jv" prefix for the part's namespace in this site's assembly.
            // The part gets the ID "rotator", which the script calls in the tests name. The
            // properties are spliced into the tag as given, so the caller must quote each value.
            AddFile(name + ".aspx",
                "<%@ Page Language=\"C#\" %>\n<%@ Register TagPrefix=\"jv\" Namespace=\"Jalvevel.SP.WP\" Assembly=\"" + _Assembly + "\" %>\n" +
                "<html><head runat=\"server\"><meta charset=\"utf-8\" /></head><body><form runat=\"server\">" +
                "<jv:RssRotator ID=\"rotator\" runat=\"server\" " + properties + " /></form></body></html>");
            // Unlike AddFile, this returns the URL path of the page.
            return "/" + name + ".aspx";
        }

        /// <summary>Loads the page, then posts its form with the callback that its script starts.</summary>
        public string Callback(string path)
        {
            string html = Get(path);
            // Takes the first two string arguments of the first WebForm_DoCallback call; with no
            // match, both groups are empty strings.
            Match callback = Regex.Match(html, @"WebForm_DoCallback\('([^']*)','([^']*)'");
            Dictionary<string, string> fields = FormFields(html);
            // These two fields make the post a callback for the control the page's script names,
            // and the response body is the callback result.
            fields["__CALLBACKID"] = callback.Groups[1].Value;
            fields["__CALLBACKPARAM"] = callback.Groups[2].Value;
            return Post(path, fields);
        }

        /// <summary>Loads the page, changes the tool pane's fields, clicks Apply and returns the next page.</summary>
        public string Apply(string path, Func<string, Dictionary<string, string>, Dictionary<string, string>> change)
        {
            string html = Get(path);
            // The delegate gets the page HTML and its scraped fields and returns the dictionary to
            // post.
            Dictionary<string, string> fields = change(html, FormFields(html));
            // FormFields leaves out submit inputs, so only the clicked button is posted. The tool
            // pane then redirects, and the page returned here is the one fetched after that
            // redirect.
            fields["uiBtnApply"] = "Apply";
            return Post(path, fields);
        }

        private string Post(string path, Dictionary<string, string> fields)
        {
            // The status is not checked; the body is returned whatever it is.
            HttpResponseMessage response = _Client.PostAsync(BaseUrl + path, new FormUrlEncodedContent(fields)).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>What a browser posts of a form: enabled inputs and text areas, checked radio buttons.</summary>
        public static Dictionary<string, string> FormFields(string html)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Only double-quoted attributes are read, and their values are HTML-decoded as a
            // browser would decode them.
            foreach (Match input in Regex.Matches(html, @"<input\s[^>]*>"))
            {
                Dictionary<string, string> attributes = new Dictionary<string, string>();
                foreach (Match attribute in Regex.Matches(input.Value, @"([\w-]+)=""([^""]*)"""))
                {
                    attributes[attribute.Groups[1].Value] = HttpUtility.HtmlDecode(attribute.Groups[2].Value);
                }
                // An input with no type counts as text.
                string type = attributes.ContainsKey("type") ? attributes["type"] : "text";
                if (!attributes.ContainsKey("name") || attributes.ContainsKey("disabled") || type == "submit" || type == "button"
                    || (type == "radio" && !attributes.ContainsKey("checked")))
                {
                    continue;
                }
                // A later input with the same name overwrites an earlier one. A radio group yields
                // only its checked button's value.
                fields[attributes["name"]] = attributes.ContainsKey("value") ? attributes["value"] : "";
            }
            // One line break right after the opening tag is dropped, as a browser drops it.
            // Singleline lets the content span lines, and the lazy match stops at the first
            // closing tag.
            foreach (Match area in Regex.Matches(html, @"<textarea[^>]*name=""([^""]*)""[^>]*>\n?(.*?)</textarea>", RegexOptions.Singleline))
            {
                fields[area.Groups[1].Value] = HttpUtility.HtmlDecode(area.Groups[2].Value);
            }
            return fields;
        }

        /// <summary>The page's DOM after headless Chromium has run its scripts for a few seconds.</summary>
        public string Chromium(string path)
        {
            // A fresh profile folder for each run, deleted once the DOM has been read.
            string profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ProcessStartInfo start = new ProcessStartInfo("chromium",
                "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
                "--disable-component-update --disable-sync --user-data-dir=" + profile +
                " --virtual-time-budget=8000 --dump-dom " + BaseUrl + path);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process chromium = Process.Start(start))
            {
                // Standard error is read asynchronously and discarded, so a full pipe can't stall
                // the browser while standard output is read to its end.
                chromium.ErrorDataReceived += delegate { };
                chromium.BeginErrorReadLine();
                string dom = chromium.StandardOutput.ReadToEnd();
                // ReadToEnd returns only once standard output closes; this then waits at most 60
                // seconds for the process to exit.
                chromium.WaitForExit(60000);
                Directory.Delete(profile, true);
                return dom;
            }
        }
    }
}
