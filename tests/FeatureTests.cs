/*
 * Each test runs a fresh browser window against a loopback server. It drives the window through
 * its own buttons, menus and text boxes, then checks what a user would see or what was written to
 * the per-user folder. Navigations finish later on the UI thread, so tests wait with Until or
 * UntilUrl rather than asserting at once. Tests that check what persists keep Browser.Home and
 * start a second Browser on it, so the next start reads back what the first window saved.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace XenoniumBrowser.Tests
{
    /// <summary>One test a feature of the browser, driven through its own window against a local server.</summary>
    public class FeatureTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own listener on its
        /// own free port and its own Hits counts; Dispose stops it.
        /// </summary>
        private readonly Server server = new Server();

        public FeatureTests()
        {
            // The link opens B with target _blank, which the view turns into a new-window request.
            // PagesThatOpenAWindow relies on this; the other tests use /a and /b as two plain
            // pages.
            server.Add("/a", "A", "<a href='/b' target='_blank'>B in a new window</a>");
            server.Add("/b", "B");
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// Single throws unless the selected tab's start page holds exactly one text box, so a
        /// changed start page fails here rather than typing into the wrong box.
        /// </summary>
        private static TextBox StartBox(Browser browser) => Browser.Run(() => browser.StartPage(browser.Tab).Controls.OfType<TextBox>().Single());

        [Fact]
        public void Start_OpensOneTabOnItsStartPageWithTheFolderWritten()
        {
            using (var browser = new Browser())
            {
                // A first start is expected to give one tab on its start page, the dark window
                // colour, a downloads folder and the five built-in error pages under
                // pages/browser_pages.
                Assert.Equal(1, Browser.Run(() => browser.Tabs.TabCount));
                Assert.Equal("New Tab", browser.Caption);
                Assert.True(Browser.Run(() => browser.StartPage(browser.Tab).Visible));
                Assert.Equal(Color.FromArgb(30, 30, 30), Browser.Run(() => browser.Form.BackColor));
                Assert.True(Directory.Exists(Path.Combine(browser.Folder, "downloads")));
                Assert.Equal(new[] { "bad_gateway.html", "cant_reach.html", "no_internet.html", "not_found.html", "not_secure.html" },
                    Directory.GetFiles(Path.Combine(browser.Folder, "pages", "browser_pages")).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void Browse_FromTheStartPageBoxAndTheUrlBar()
        {
            server.Add("/long", "Example Domain Home");
            using (var browser = new Browser())
            {
                browser.Type(StartBox(browser), server.Url("/long"));
                browser.UntilUrl(server.Url("/long"));
                // The 19-character title "Example Domain Home" is cut to its first 15 characters,
                // "Example Domain ", followed by "...".
                Assert.Equal("Example Domain ...", browser.Caption);
                browser.Visit(server.Url("/b"));
                Assert.Equal("B", browser.Caption);
            }
        }

        [Fact]
        public void BuiltInPages_OpenByNameAndOtherNamesOpenNotFound()
        {
            using (var browser = new Browser())
            {
                File.WriteAllText(Path.Combine(browser.Folder, "pages", "outside.html"), "<title>Outside</title>");
                // The name climbs out of the built-in pages folder to a file that does exist, yet
                // the test expects not_found rather than that file.
                browser.Go("xenonium://../outside");
                browser.UntilUrl("xenonium://not_found");
                browser.Visit("xenonium://cant_reach");
                // Longer titles are cut the same way in the caption, keeping the first 15
                // characters, "Site Can't Be R".
                Assert.Equal("Site Can't Be R...", browser.Caption);
                browser.Go("xenonium://nothing_here");
                browser.UntilUrl("xenonium://not_found");
            }
        }

        [Fact]
        public void HttpWarning_ReplacesNonLocalHttpUntilTheSettingTurnsItOff()
        {
            // Keyed by the whole address: a request sent through a proxy names the full URL as its
            // target, and Server.Answer takes the second word of the request line as the target.
            server.Add("http://example.test/", "Remote");
            using (var browser = new Browser())
            {
                browser.Visit(server.Url("/b"));
                browser.Go("http://example.test/");
                browser.UntilUrl("xenonium://not_secure");

                browser.Menu("Settings", "Show HTTP Security Warning");
                // Waiting for the saved file ensures the toggle has taken effect before the next
                // navigation starts.
                Browser.Until(() => File.ReadAllText(Path.Combine(browser.Folder, "user_settings.jar")).Contains("ShowHttpWarning:False"));
                // The test server stands as a proxy, so the non-local address reaches only 127.0.0.1.
                IWebProxy direct = WebRequest.DefaultWebProxy;
                WebRequest.DefaultWebProxy = new WebProxy(server.Url("/"));
                try
                {
                    browser.Visit("http://example.test/");
                }
                finally { WebRequest.DefaultWebProxy = direct; }
                // The caption reads Remote only if the request went through the proxy to the test
                // server.
                Assert.Equal("Remote", browser.Caption);
            }
        }

        [Fact]
        public void ErrorPages_For404And502AndNoAnswer()
        {
            // Answers with a 502 status but an ordinary page body, so the status alone must lead
            // to bad_gateway.
            server.Routes["/gateway"] = request => Server.Page("Gateway", status: "502 Bad Gateway");
            // The port is taken and released at once, so a connection to it is refused and no
            // answer comes at all.
            int closedPort = Server.ClosedPort();
            using (var browser = new Browser())
            {
                // No route exists for /missing, so the server answers 404.
                browser.Go(server.Url("/missing"));
                browser.UntilUrl("xenonium://not_found");
                browser.Go(server.Url("/gateway"));
                browser.UntilUrl("xenonium://bad_gateway");
                browser.Go($"http://127.0.0.1:{closedPort}/");
                browser.UntilUrl("xenonium://cant_reach");
            }
        }

        [Fact]
        public void BackForwardRefresh_MoveThroughAndReloadTheTabsHistory()
        {
            using (var browser = new Browser())
            {
                browser.Visit(server.Url("/a"));
                browser.Visit(server.Url("/b"));
                // Click only posts the click, so each step waits for the URL bar to show the
                // address before the next click.
                browser.Click("btnBack");
                browser.UntilUrl(server.Url("/a"));
                browser.Click("btnForward");
                browser.UntilUrl(server.Url("/b"));
                browser.Click("btnRefresh");
                Browser.Until(() => server.Hits["/b"] == 2, "a reload");
            }
        }

        [Fact]
        public void Home_ShowsTheStartPageAndKeepsTheHistory()
        {
            using (var browser = new Browser())
            {
                browser.Visit(server.Url("/a"));
                browser.Click("btnHome");
                // Home is expected to show the start page with an empty URL bar and caption. It
                // keeps the tab's history, so the Back below still returns to /a.
                Browser.Until(() => browser.StartPage(browser.Tab).Visible && browser.UrlText == "" && browser.Caption == "New Tab", "the start page");
                browser.Type(StartBox(browser), server.Url("/b"));
                browser.UntilUrl(server.Url("/b"));
                browser.Click("btnBack");
                browser.UntilUrl(server.Url("/a"));
            }
        }

        [Fact]
        public void Tabs_AddIncognitoSwitchAndClose()
        {
            server.Add("/short", "Inc");
            using (var browser = new Browser())
            {
                browser.Visit(server.Url("/a"));
                // The toolbar button and the menu item are each expected to add a tab and select
                // it.
                browser.Click("btnNewTab");
                Browser.Until(() => browser.Tabs.TabCount == 2 && browser.Caption == "New Tab");
                browser.Menu("New Tab");
                Browser.Until(() => browser.Tabs.TabCount == 3);
                // The start page's single label reads differently in normal and incognito tabs.
                Assert.Equal("XenoniumBrowser", Browser.Run(() => browser.StartPage(browser.Tab).Controls.OfType<Label>().Single().Text));
                browser.Menu("New Incognito Tab");
                Browser.Until(() => browser.Tabs.TabCount == 4 && browser.Caption == "Incognito Tab");
                Assert.Equal("XenoniumBrowser Incognito Tab", Browser.Run(() => browser.StartPage(browser.Tab).Controls.OfType<Label>().Single().Text));
                browser.Visit(server.Url("/short"));
                // "Inc (Incognito)" is exactly 15 characters, so unlike the longer captions it is
                // not cut.
                Assert.Equal("Inc (Incognito)", browser.Caption);

                // Selecting the first tab must put that tab's own address back in the URL bar.
                Browser.Run(() => browser.Tabs.SelectedIndex = 0);
                Assert.Equal(server.Url("/a"), browser.UrlText);
                var firstView = browser.View;
                // Each press lands 10 pixels left of the right edge of whichever tab is now first,
                // where the test expects its close mark. Four presses close all four tabs.
                for (int count = 4; count > 0; count--)
                {
                    Rectangle tab = Browser.Run(() => browser.Tabs.GetTabRect(0));
                    Browser.Raise(browser.Tabs, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, tab.Right - 10, tab.Top + 8, 0));
                }
                // Closing the last tab is expected to leave one fresh New Tab, and the closed
                // tab's view is expected to be disposed.
                Assert.Equal(1, Browser.Run(() => browser.Tabs.TabCount));
                Assert.Equal("New Tab", browser.Caption);
                Assert.True(Browser.Run(() => firstView.IsDisposed));
            }
        }

        [Fact]
        public void NewWindow_StartsASecondProcessOfTheProgram()
        {
            using (var browser = new Browser())
            {
                // Under the test host the running program is the host, which the new process runs.
                string program = Browser.Run(() => Application.ExecutablePath);
                // The click and the scan of child processes run in one call on the UI thread, so
                // the children are read as soon as the click returns.
                string[] started = Browser.Run(() =>
                {
                    browser.Field<ContextMenuStrip>("contextMenu").Items.OfType<ToolStripMenuItem>().First(i => i.Text == "New Window").PerformClick();
                    return Children();
                });
                // The test passes if any child's command line holds the program's path.
                Assert.Contains(started, command => command.Contains(program));
            }
        }

        /// <summary>The command lines of this process's children.</summary>
        private static string[] Children()
        {
            // Each /proc/<pid>/stat line holds the command name in parentheses, then the state,
            // then the parent's id. Split on spaces after the first ")", it gives an empty word,
            // the state and the parent id, hence index 2.
            string self = Process.GetCurrentProcess().Id.ToString();
            // A process can end between the listing and the read, and an IOException then drops
            // it. cmdline separates arguments with NUL bytes, which become spaces here.
            return Directory.GetDirectories("/proc").Select(d => Path.Combine(d, "stat")).Where(File.Exists)
                .Where(stat => { try { return File.ReadAllText(stat).Split(')')[1].Split(' ')[2] == self; } catch (IOException) { return false; } })
                .Select(stat => File.ReadAllText(Path.Combine(Path.GetDirectoryName(stat), "cmdline")).Replace('\0', ' ')).ToArray();
        }

        [Fact]
        public void PagesThatOpenAWindow_OpenItsAddressInANewTab()
        {
            using (var browser = new Browser())
            {
                // Visits /a and double-clicks the first entry of the view's link list, its only
                // link, which asks for /b in a new window.
                void FollowTheLink()
                {
                    browser.Visit(server.Url("/a"));
                    ListBox links = Browser.Run(() => browser.View.Controls.OfType<ListBox>().Single());
                    Browser.Run(() => links.SelectedIndex = 0);
                    Browser.Raise(links, "OnDoubleClick", EventArgs.Empty);
                }
                FollowTheLink();
                // The new-window request is expected to add a tab holding /b, making two tabs.
                Browser.Until(() => browser.Tabs.TabCount == 2);
                browser.UntilUrl(server.Url("/b"));
                // A page of an incognito tab opens an incognito tab.
                browser.Menu("New Incognito Tab");
                // From the incognito tab, the new tab makes four in all: the two earlier tabs, the
                // incognito tab and the opened one. The opened tab is expected to carry the
                // incognito suffix.
                FollowTheLink();
                Browser.Until(() => browser.Tabs.TabCount == 4 && browser.Caption == "B (Incognito)", "an incognito tab for B");
            }
        }

        [Fact]
        public void Bookmarks_AddOnceOpenManageAndKeep()
        {
            string bookmarks;
            string home;
            using (var browser = new Browser())
            {
                home = browser.Home;
                bookmarks = Path.Combine(browser.Folder, "bookmarks.txt");
                browser.Visit(server.Url("/a"));
                browser.Menu("Bookmarks", "Add Current Page");
                // Answer reads the message box's string fields and presses OK. Adding the same
                // page again must be refused, leaving a single "address|title" line in the file.
                Assert.Contains("Bookmark added!", Browser.Answer("OK"));
                browser.Menu("Bookmarks", "Add Current Page");
                Assert.Contains("This page is already bookmarked!", Browser.Answer("OK"));
                Assert.Equal(new[] { server.Url("/a") + "|A" }, File.ReadAllLines(bookmarks));

                browser.Visit(server.Url("/b"));
                // A bookmark appears in the menu under its title.
                browser.Menu("Bookmarks", "A");
                browser.UntilUrl(server.Url("/a"));
            }
            // A second window on the same folder must read the bookmark back.
            using (var browser = new Browser(home))
            {
                browser.Visit(server.Url("/b"));
                browser.Menu("Bookmarks", "Manage Bookmarks");
                Form manager = Browser.Dialog("Manage Bookmarks");
                Browser.Run(() => manager.Controls.OfType<ListBox>().Single().SelectedIndex = 0);
                // Posted rather than run, since Open may bring up something modal; the selected
                // tab is then expected to show /a.
                Browser.Post(() => manager.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Open").PerformClick());
                browser.UntilUrl(server.Url("/a"));

                browser.Menu("Bookmarks", "Manage Bookmarks");
                manager = Browser.Dialog("Manage Bookmarks");
                Browser.Run(() =>
                {
                    manager.Controls.OfType<ListBox>().Single().SelectedIndex = 0;
                    // Delete is expected to rewrite the file at once, before the manager closes.
                    manager.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Delete").PerformClick();
                    manager.Close();
                });
                Assert.Empty(File.ReadAllLines(bookmarks));
                // With its only bookmark gone, the menu is expected to drop back to three items.
                Assert.Equal(3, Browser.Run(() => browser.Field<ToolStripMenuItem>("bookmarksMenu").DropDownItems.Count));
            }
        }

        [Fact]
        public void History_RecordsNormalTabsListsNewestFirstAndClears()
        {
            server.Add("/c", "C");
            using (var browser = new Browser())
            {
                string history = Path.Combine(browser.Folder, "history.txt");
                browser.Visit(server.Url("/a"));
                browser.Visit(server.Url("/c"));
                // Neither a built-in page nor a page in an incognito tab is expected in
                // history.txt.
                browser.Visit("xenonium://cant_reach");
                browser.Menu("New Incognito Tab");
                browser.Visit(server.Url("/b"));
                // The first 20 characters of each line are skipped and not checked; the rest is
                // "address|title", oldest first.
                Assert.Equal(new[] { server.Url("/a") + "|A", server.Url("/c") + "|C" }, File.ReadAllLines(history).Select(l => l.Substring(20)));

                Browser.Run(() => browser.Tabs.SelectedIndex = 0);
                browser.Menu("Browsing History", "View History");
                ListView list = Browser.Run(() => Browser.Dialog("Browsing History").Controls.OfType<ListView>().Single());
                // The dialog lists entries newest first and keeps each entry's address in the
                // item's Tag.
                Assert.Equal(new[] { server.Url("/c"), server.Url("/a") }, Browser.Run(() => list.Items.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray()));
                Browser.Run(() => list.Items[1].Selected = true);
                // Double-clicking the second item, /a, is expected to open it in the selected tab.
                Browser.Raise(list, "OnDoubleClick", EventArgs.Empty);
                browser.UntilUrl(server.Url("/a"));

                browser.Menu("Browsing History", "Clear History");
                // The first box asks for confirmation and the second reports the result, after
                // which the file must be gone.
                Browser.Answer("Yes");
                Assert.Contains("History cleared!", Browser.Answer("OK"));
                Assert.False(File.Exists(history));
            }
        }

        [Fact]
        public void ClearCache_ClearsTheSelectedTabsProfileAndIncognitoIsApart()
        {
            // Sets cookie c=1 for the whole server; /echo titles its page by whether the request
            // carried that cookie.
            server.Routes["/set"] = request => Server.Page("Set", headers: "Set-Cookie: c=1; Path=/\r\n");
            server.Routes["/echo"] = request => Server.Page(request.Contains("c=1") ? "Cookie" : "None");
            string incognitoFolder;
            using (var browser = new Browser())
            {
                // Read before anything else, so the folder's removal can be checked after the
                // window closes.
                incognitoFolder = browser.Field<string>("incognitoCachePath");
                browser.Visit(server.Url("/set"));
                browser.Visit(server.Url("/echo"));
                Assert.Equal("Cookie", browser.Caption);
                browser.Menu("New Incognito Tab");
                // The incognito tab must not see the normal profile's cookie.
                browser.Visit(server.Url("/echo"));
                // The suffix is added before the 15-character cut.
                Assert.Equal("None (Incognito...", browser.Caption);
                Assert.True(Directory.Exists(incognitoFolder));

                // Clearing acts on the selected tab's profile, here the first, normal tab.
                Browser.Run(() => browser.Tabs.SelectedIndex = 0);
                browser.Menu("Browsing History", "Clear Cache & Cookies");
                Browser.Answer("Yes");
                Assert.Contains("Cache and cookies cleared!", Browser.Answer("OK"));
                browser.Click("btnRefresh");
                // After the reload the cookie is no longer sent, so /echo titles its page None.
                Browser.Until(() => browser.Caption == "None", "the cookie to be gone");
            }
            // The incognito folder is expected to be deleted once the window has closed.
            Assert.False(Directory.Exists(incognitoFolder));
        }

        [Fact]
        public void Downloads_AreSavedInTheFolderThatTheButtonAndMenuOpen()
        {
            // A raw answer with a Content-Disposition attachment header, so the view treats it as
            // a download named report.txt instead of a page.
            server.Routes["/file"] = request => "HTTP/1.1 200 OK\r\nContent-Disposition: attachment; filename=\"report.txt\"\r\nContent-Length: 5\r\nConnection: close\r\n\r\nhello";
            // A stand-in explorer.exe on PATH notes the folder that it is asked to open.
            string bin = Path.Combine(Path.GetTempPath(), "xenonium-bin-" + Guid.NewGuid());
            Directory.CreateDirectory(bin);
            // The script appends its arguments to a file named opened in the same temporary
            // folder; chmod makes it runnable.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$*\" >> {bin}/opened\n");
            Process.Start("chmod", $"+x {bin}/explorer.exe").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Placed ahead of the rest of PATH so this script is found first; the finally below
            // restores PATH even when the test fails.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (var browser = new Browser())
                {
                    string downloads = Path.Combine(browser.Folder, "downloads");
                    browser.Go(server.Url("/file"));
                    // A message box reports the start of the download, and it must be answered
                    // before the file can be checked.
                    Assert.Contains("Download started: report.txt", Browser.Answer("OK"));
                    Browser.Until(() => File.Exists(Path.Combine(downloads, "report.txt")) && File.ReadAllText(Path.Combine(downloads, "report.txt")) == "hello", "the download");
                    browser.Click("btnDownloads");
                    browser.Menu("Downloads");
                    // Both the button and the menu item must open the folder, so two lines are
                    // expected, each the downloads path.
                    Browser.Until(() => File.Exists(Path.Combine(bin, "opened")) && File.ReadAllLines(Path.Combine(bin, "opened")).Length == 2, "two folder openings");
                    Assert.All(File.ReadAllLines(Path.Combine(bin, "opened")), line => Assert.Equal(downloads, line));
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void Settings_ThemeSearchEngineAndWarningAreSavedAndReadBack()
        {
            string home;
            using (var browser = new Browser())
            {
                home = browser.Home;
                var menu = browser.Field<ContextMenuStrip>("contextMenu");
                // The dark theme is expected at start, with the drop-down drawn in
                // DarkColorTable's panel colour.
                Assert.Equal(Color.FromArgb(45, 45, 45), Browser.Run(() => ((ToolStripProfessionalRenderer)menu.Renderer).ColorTable.ToolStripDropDownBackground));
                browser.Menu("Settings", "Theme", "Light");
                // The light theme is expected to reach the window, the menu and the selected tab.
                Browser.Until(() => browser.Form.BackColor == SystemColors.Control && menu.BackColor == SystemColors.ControlLight && browser.Tab.BackColor == SystemColors.Control, "the light theme");
                browser.Visit(server.Url("/b"));
                // Clicked on the window's thread and waited for, so that a fault in the click fails the test.
                Browser.Run(() => browser.Field<ToolStripMenuItem>("googleMenu").PerformClick());
                Browser.Until(() => browser.Field<ToolStripMenuItem>("googleMenu").Checked && !browser.Field<ToolStripMenuItem>("duckMenu").Checked, "the Google tick");
                // The tab has already visited /b, so choosing a search engine must not bring back
                // the start page.
                Assert.False(Browser.Run(() => browser.StartPage(browser.Tab).Visible));
                browser.Menu("Settings", "Show HTTP Security Warning");
                Browser.Until(() => File.ReadAllText(Path.Combine(browser.Folder, "user_settings.jar")).Contains("ShowHttpWarning:False"));
            }
            // A new window on the same folder must come up in the light theme, with Google chosen
            // and the warning off.
            using (var browser = new Browser(home))
            {
                Assert.Equal(SystemColors.Control, Browser.Run(() => browser.Form.BackColor));
                Assert.Equal("https://www.google.com/search?q=", browser.Field<string>("currentSearchEngine"));
                Assert.True(Browser.Run(() => browser.Field<ToolStripMenuItem>("googleMenu").Checked));
                Assert.False(Browser.Run(() => browser.Field<ToolStripMenuItem>("httpWarningMenu").Checked));
            }
        }

        [Fact]
        public void VersionInfo_ShowsTheVersionMessage()
        {
            using (var browser = new Browser())
            {
                browser.Menu("Version Info");
                // Answer returns the box's texts, which must hold the version line.
                Assert.Contains("Version: XenoniumBrowser Version 2.0", Browser.Answer("OK"));
            }
        }

        [Fact]
        public void Session_KeepsNormalTabsAcrossStarts()
        {
            server.Add("/c", "C");
            string home, session;
            using (var browser = new Browser())
            {
                home = browser.Home;
                session = Path.Combine(browser.Folder, "session.txt");
                // The window ends with two normal tabs holding pages, an incognito tab, a tab on a
                // built-in page and an empty new tab. Only the first two are expected in the saved
                // session.
                browser.Visit(server.Url("/a"));
                browser.Click("btnNewTab");
                browser.Visit(server.Url("/b"));
                browser.Menu("New Incognito Tab");
                browser.Visit(server.Url("/c"));
                browser.Menu("New Tab");
                browser.Visit("xenonium://cant_reach");
                browser.Menu("New Tab");
            }
            // session.txt is expected once the window has closed, one address per line in tab
            // order.
            Assert.Equal(new[] { server.Url("/a"), server.Url("/b") }, File.ReadAllLines(session));
            using (var browser = new Browser(home))
            {
                // The file is expected to be deleted once read, and the tabs to reopen their
                // addresses.
                Assert.False(File.Exists(session));
                var views = browser.Field<System.Collections.Generic.Dictionary<TabPage, Microsoft.Web.WebView2.WinForms.WebView2>>("tabWebViews");
                // CoreWebView2 is null until a view is initialized, hence the ?. while the
                // restored tabs load.
                Browser.Until(() => browser.Tabs.TabPages.Cast<TabPage>().Select(t => views[t].CoreWebView2?.Source).SequenceEqual(new[] { server.Url("/a"), server.Url("/b") }), "the restored tabs");
            }
            // With a line that is not an address, the start is expected to drop it, open a single
            // New Tab and still delete the file.
            File.WriteAllText(session, "not an address" + Environment.NewLine);
            using (var browser = new Browser(home))
            {
                Assert.False(File.Exists(session));
                Assert.Equal("New Tab", Browser.Run(() => browser.Tabs.TabPages.Cast<TabPage>().Single().Text));
            }
        }
    }
}
