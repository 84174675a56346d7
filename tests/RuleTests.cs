/*
 * Runs a real browser window against a local test Server. HomeWithSettings writes a throwaway
 * per-user folder holding a settings file, and that folder is passed to the Browser when it is
 * built. Some tests navigate and record which URLs start to load. Others call members or read
 * fields by name through Call and Field. Each result is checked against an expected URL, color,
 * field value or error page name.
 */
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace XenoniumBrowser.Tests
{
    /// <summary>The rules behind the features: addresses, local hosts, settings and error pages.</summary>
    public class RuleTests
    {
        /// <summary>A per-user folder whose settings file holds the given lines.</summary>
        private static string HomeWithSettings(string settings)
        {
            // A new GUID folder under temp keeps each test's settings file apart from the others.
            string home = Path.Combine(Path.GetTempPath(), "xenonium-test-" + System.Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(home, "XenoniumBrowser"));
            File.WriteAllText(Path.Combine(home, "XenoniumBrowser", "user_settings.jar"), settings);
            return home;
        }

        [Fact]
        public void Address_IsFullOrADottedWordOnHttpsOrAQueryOnTheSearchPrefix()
        {
            using (var server = new Server())
            using (var browser = new Browser(HomeWithSettings("DefaultS.Engine:" + server.Url("/search?q="))))
            {
                // The route is registered before navigating, and its space is encoded as %20 to
                // match the URL the browser builds.
                server.Add("/search?q=hello%20world", "Results");
                browser.Go("hello world");
                browser.UntilUrl(server.Url("/search?q=hello%20world"));

                // Nothing listens on this port, so only the start of the https navigation is
                // checked, not a page load.
                int closedPort = Server.ClosedPort();
                var started = new List<string>();
                Browser.Run(() => browser.View.CoreWebView2.NavigationStarting += (s, e) => started.Add(e.Uri));
                browser.Go($"127.0.0.1:{closedPort}/x");
                // The input has a dot but also a space, so the test expects a search, not an
                // address.
                browser.Go("a.b c");
                Browser.Until(() => started.Contains($"https://127.0.0.1:{closedPort}/x") && started.Contains(server.Url("/search?q=a.b%20c")), "both addresses");
            }
        }

        [Fact]
        public void IsLocalhost_KnowsLoopbackPrivateRangesAndLocalNames()
        {
            using (var browser = new Browser())
            {
                foreach (string url in new[] { "http://localhost:8080/", "http://127.0.0.1/", "http://192.168.1.20/", "http://10.0.0.5/", "http://172.16.4.1/", "http://printer.local/" })
                    Assert.True((bool)browser.Call("IsLocalhost", url), url);
                foreach (string url in new[] { "http://example.com/", "http://8.8.8.8/", "not an address" })
                    Assert.False((bool)browser.Call("IsLocalhost", url), url);
            }
        }

        [Fact]
        public void LoadSettings_KeepsDefaultsAfterABadValue()
        {
            // "maybe" is not a boolean, and the test expects that line and every line after it to
            // leave their defaults in place.
            using (var browser = new Browser(HomeWithSettings("Theme:Light\nShowHttpWarning:maybe\nDefaultS.Engine:https://www.google.com/search?q=\n")))
            {
                Assert.Equal(SystemColors.Control, Browser.Run(() => browser.Form.BackColor));
                Assert.Equal("https://duckduckgo.com/?q=", browser.Field<string>("currentSearchEngine"));
                Assert.True(browser.Field<bool>("showHttpWarning"));
            }
        }

        [Fact]
        public void GetErrorPage_MapsFailuresWithNoAnswer()
        {
            using (var browser = new Browser())
            {
                Assert.EndsWith("no_internet.html", (string)browser.Call("GetErrorPage", CoreWebView2WebErrorStatus.Disconnected));
                Assert.EndsWith("bad_gateway.html", (string)browser.Call("GetErrorPage", CoreWebView2WebErrorStatus.ServerUnreachable));
                // Both Timeout and Unknown are expected to lead to the same page.
                Assert.EndsWith("cant_reach.html", (string)browser.Call("GetErrorPage", CoreWebView2WebErrorStatus.Timeout));
                Assert.EndsWith("cant_reach.html", (string)browser.Call("GetErrorPage", CoreWebView2WebErrorStatus.Unknown));
            }
        }
    }
}
