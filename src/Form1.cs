/*
 * Runs a tabbed web browser window built on WebView2. Each tab starts as a start-page panel and
 * gets its own WebView2 control on its first navigation, and every route to a page goes through
 * NavigateTab. Four dictionaries keyed by TabPage hold the per-tab state, and closing a tab clears
 * all four together. Settings, bookmarks, history and the list of open tabs are plain text files
 * under one folder in roaming application data; the constructor reads them and later code writes
 * them as they change or when the form closes. Normal tabs share one on-disk profile, while
 * incognito tabs share a second profile in a temporary folder that is deleted on exit.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace XenoniumBrowser
{
    public class Form1 : Form
    {
        // UI Components
        private Panel topPanel;
        private TextBox urlBar;
        private Button btnBack, btnForward, btnRefresh, btnNewTab, btnHome, btnDownloads, btnSettings;
        private TabControl tabControl;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem themesMenu, searchEngineMenu, bookmarksMenu, historyMenu;
        private ToolStripMenuItem lightThemeMenu, darkThemeMenu;
        private ToolStripMenuItem duckMenu, googleMenu, yandexMenu, yahooMenu;
        private ToolStripMenuItem clearHistoryMenu, clearCacheMenu;
        private ToolStripMenuItem httpWarningMenu;

        // Paths
        private string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XenoniumBrowser");
        /// <summary>
        /// These locations are all set in the constructor from basePath. Settings, history,
        /// bookmarks and the session are line-based text files; downloadsPath and pagesPath are
        /// folders that the constructor creates.
        /// </summary>
        private string settingsPath, historyPath, bookmarksPath, downloadsPath, sessionPath, pagesPath;
        /// <summary>
        /// normalCachePath lives under basePath and persists between runs. incognitoCachePath is in
        /// the temporary folder, and OnFormClosing deletes it.
        /// </summary>
        private string normalCachePath, incognitoCachePath;
        /// <summary>
        /// GetNormalEnv and GetIncognitoEnv create these lazily, on the first navigation of a tab
        /// of that kind. Every later tab of the same kind then reuses the same environment.
        /// </summary>
        private CoreWebView2Environment? normalEnv, incognitoEnv;

        // Settings
        private string currentTheme = "Dark";
        /// <summary>
        /// Holds a query prefix, not a full URL. NavigateTab appends the escaped search text
        /// directly to it, so the prefix must end with the query parameter and its '='.
        /// </summary>
        private string currentSearchEngine = "https://duckduckgo.com/?q=";
        private bool showHttpWarning = true;

        // Colors
        private Color darkBack = Color.FromArgb(30, 30, 30);
        /// <summary>
        /// TabControl_DrawItem uses darkPanel to fill the selected tab and darkTab to fill the
        /// unselected ones. The light colours pair up the same way.
        /// </summary>
        private Color darkPanel = Color.FromArgb(45, 45, 45);
        private Color darkTab = Color.FromArgb(40, 40, 40);
        private Color lightBack = SystemColors.Control;
        private Color lightPanel = SystemColors.ControlLight;
        private Color lightTab = Color.White;

        // Data
        private List<string> bookmarksList = new List<string>();
        /// <summary>
        /// Holds the last Source that SourceChanged recorded for each tab. OnFormClosing falls back
        /// to it when a tab's live view has no http source.
        /// </summary>
        private Dictionary<TabPage, string> tabUrls = new Dictionary<TabPage, string>();
        /// <summary>
        /// Each tab's start panel stays in the tab after the web view is added and is only hidden
        /// or shown, which lets Home bring it back.
        /// </summary>
        private Dictionary<TabPage, Panel> tabStartPages = new Dictionary<TabPage, Panel>();
        /// <summary>
        /// A tab has an entry only once it has navigated, so no entry means the tab is still on its
        /// start page. NavigateTab removes the entry again if WebView2 setup fails.
        /// </summary>
        private Dictionary<TabPage, Microsoft.Web.WebView2.WinForms.WebView2> tabWebViews = new Dictionary<TabPage, Microsoft.Web.WebView2.WinForms.WebView2>();
        /// <summary>
        /// AddNewTab sets a tab's flag before anything else reads it. The flag picks the
        /// environment, the start-page title and the caption suffix, and it decides whether history
        /// is recorded and whether the tab is saved in the session.
        /// </summary>
        private Dictionary<TabPage, bool> isIncognito = new Dictionary<TabPage, bool>();

        /// <summary>
        /// Builds the window in a fixed order: paths and folders, then saved settings and
        /// bookmarks, then menus, toolbar and tab control. Theme, menu ticks and session restore
        /// come last, because they touch controls made earlier.
        /// </summary>
        public Form1()
        {
            this.Text = "XenoniumBrowser";
            this.WindowState = FormWindowState.Maximized;
            this.ShowIcon = false;
            this.Size = new Size(1200, 800);

            // Setup paths
            settingsPath = Path.Combine(basePath, "user_settings.jar");
            historyPath = Path.Combine(basePath, "history.txt");
            bookmarksPath = Path.Combine(basePath, "bookmarks.txt");
            downloadsPath = Path.Combine(basePath, "downloads");
            sessionPath = Path.Combine(basePath, "session.txt");
            pagesPath = Path.Combine(basePath, "pages", "browser_pages");
            normalCachePath = Path.Combine(basePath, "WebView2Cache");
            // Each window gets a new GUID, so every running window has its own incognito folder
            // and closing one window does not delete another's.
            incognitoCachePath = Path.Combine(Path.GetTempPath(), "XenoniumIncognito_" + Guid.NewGuid());

            // The pages folder must exist before CreateErrorPages writes into it. CreateDirectory
            // also creates the intermediate "pages" folder.
            if (!Directory.Exists(basePath)) Directory.CreateDirectory(basePath);
            if (!Directory.Exists(downloadsPath)) Directory.CreateDirectory(downloadsPath);
            if (!Directory.Exists(pagesPath)) Directory.CreateDirectory(pagesPath);
            CreateErrorPages();

            // Settings are loaded before the menus exist. The loaded values reach the check marks
            // further down, through the theme check, UpdateSearchEngineTicks and
            // httpWarningMenu.Checked.
            if (File.Exists(settingsPath)) LoadSettings();
            if (File.Exists(bookmarksPath)) LoadBookmarks();

            contextMenu = new ContextMenuStrip();
            var newTab = new ToolStripMenuItem("New Tab");
            newTab.Click += (s, e) => AddNewTab();
            var newIncognito = new ToolStripMenuItem("New Incognito Tab");
            newIncognito.Click += (s, e) => AddNewTab(incognito: true);
            var newWindow = new ToolStripMenuItem("New Window");
            // Starts another copy of the executable as a separate process. That process runs this
            // constructor again, including its own session restore and a new incognito folder.
            newWindow.Click += (s, e) => Process.Start(Application.ExecutablePath);
            contextMenu.Items.Add(newTab);
            contextMenu.Items.Add(newIncognito);
            contextMenu.Items.Add(newWindow);
            contextMenu.Items.Add(new ToolStripSeparator());

            bookmarksMenu = new ToolStripMenuItem("Bookmarks");
            // Submenus open to the left because the menu is shown from the settings button at the
            // right edge of the toolbar.
            bookmarksMenu.DropDownDirection = ToolStripDropDownDirection.Left;
            var addBookmark = new ToolStripMenuItem("  Add Current Page");
            addBookmark.Click += AddBookmark_Click;
            var manageBookmarks = new ToolStripMenuItem("  Manage Bookmarks");
            manageBookmarks.Click += ManageBookmarks_Click;
            bookmarksMenu.DropDownItems.Add(addBookmark);
            bookmarksMenu.DropDownItems.Add(manageBookmarks);
            // This separator is the third drop-down item. RefreshBookmarksMenu keeps the first
            // three items and rebuilds only what follows them.
            bookmarksMenu.DropDownItems.Add(new ToolStripSeparator());
            contextMenu.Items.Add(bookmarksMenu);

            historyMenu = new ToolStripMenuItem("Browsing History");
            historyMenu.DropDownDirection = ToolStripDropDownDirection.Left;
            var viewHistory = new ToolStripMenuItem("  View History");
            viewHistory.Click += ViewHistory_Click;
            clearHistoryMenu = new ToolStripMenuItem("  Clear History");
            clearHistoryMenu.Click += ClearHistory_Click;
            clearCacheMenu = new ToolStripMenuItem("  Clear Cache & Cookies");
            clearCacheMenu.Click += ClearCache_Click;
            historyMenu.DropDownItems.AddRange(new ToolStripItem[] { viewHistory, clearHistoryMenu, clearCacheMenu });
            contextMenu.Items.Add(historyMenu);
            contextMenu.Items.Add(new ToolStripSeparator());

            var downloadsMenu = new ToolStripMenuItem("Downloads");
            // Explorer is started with the downloads folder as its argument. Nothing happens if
            // that folder no longer exists.
            downloadsMenu.Click += (s, e) => { if (Directory.Exists(downloadsPath)) Process.Start("explorer.exe", downloadsPath); };
            contextMenu.Items.Add(downloadsMenu);
            contextMenu.Items.Add(new ToolStripSeparator());

            var versionMenu = new ToolStripMenuItem("Version Info");
            versionMenu.DropDownDirection = ToolStripDropDownDirection.Left;
            versionMenu.Click += (sender, e) =>
            {
                MessageBox.Show(
                    "Version: XenoniumBrowser Version 2.0\n" +
                    "Developed by: Tallgrass Studio\n" +
                    "Released by: Tallgrass Studio\n\n" +
                    "©2026 Tallgrass Studio, All Rights Reserved.",
                    "Version Info",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            };
            contextMenu.Items.Add(versionMenu);
            contextMenu.Items.Add(new ToolStripSeparator());

            var settings = new ToolStripMenuItem("Settings");
            settings.DropDownDirection = ToolStripDropDownDirection.Left;
            themesMenu = new ToolStripMenuItem("  Theme");
            themesMenu.DropDownDirection = ToolStripDropDownDirection.Left;
            lightThemeMenu = new ToolStripMenuItem("    Light") { CheckOnClick = true };
            darkThemeMenu = new ToolStripMenuItem("    Dark") { CheckOnClick = true };
            // SetTheme sets both theme ticks itself, which overrides the CheckOnClick toggle.
            // Clicking the already ticked item therefore leaves it ticked.
            lightThemeMenu.Click += (s, e) => SetTheme("Light", lightThemeMenu);
            darkThemeMenu.Click += (s, e) => SetTheme("Dark", darkThemeMenu);
            themesMenu.DropDownItems.Add(lightThemeMenu);
            themesMenu.DropDownItems.Add(darkThemeMenu);

            searchEngineMenu = new ToolStripMenuItem("  Default Search Engine");
            searchEngineMenu.DropDownDirection = ToolStripDropDownDirection.Left;
            duckMenu = new ToolStripMenuItem("    DuckDuckGo") { CheckOnClick = true };
            googleMenu = new ToolStripMenuItem("    Google") { CheckOnClick = true };
            yandexMenu = new ToolStripMenuItem("    Yandex") { CheckOnClick = true };
            yahooMenu = new ToolStripMenuItem("    Yahoo") { CheckOnClick = true };
            // Each item passes its full query prefix, and SetSearchEngine leaves only the clicked
            // item ticked.
            duckMenu.Click += (s, e) => SetSearchEngine("https://duckduckgo.com/?q=", duckMenu);
            googleMenu.Click += (s, e) => SetSearchEngine("https://www.google.com/search?q=", googleMenu);
            yandexMenu.Click += (s, e) => SetSearchEngine("https://yandex.com/search/?text=", yandexMenu);
            yahooMenu.Click += (s, e) => SetSearchEngine("https://search.yahoo.com/search?p=", yahooMenu);
            searchEngineMenu.DropDownItems.AddRange(new ToolStripItem[] { duckMenu, googleMenu, yandexMenu, yahooMenu });

            // Checked starts true here, but the constructor later overwrites it from
            // showHttpWarning once settings are applied. The click handler copies the toggled tick
            // into the flag and saves at once.
            httpWarningMenu = new ToolStripMenuItem("  Show HTTP Security Warning") { CheckOnClick = true, Checked = true };
            httpWarningMenu.Click += (s, e) => { showHttpWarning = httpWarningMenu.Checked; SaveSettings(); };

            settings.DropDownItems.Add(themesMenu);
            settings.DropDownItems.Add(searchEngineMenu);
            settings.DropDownItems.Add(httpWarningMenu);
            contextMenu.Items.Add(settings);

            // Top Panel
            topPanel = new Panel() { Dock = DockStyle.Top, Height = 45 };
            // The buttons sit at fixed left offsets 45 px apart, and the URL bar starts at 285.
            // btnSettings gets no Left here because UpdateUrlBarWidth places it and sizes the URL
            // bar.
            btnBack = new Button() { Text = "←", Width = 40, Left = 10, Top = 8, Height = 30, ForeColor = Color.White };
            btnForward = new Button() { Text = "→", Width = 40, Left = 55, Top = 8, Height = 30, ForeColor = Color.White };
            btnRefresh = new Button() { Text = "⟳", Width = 40, Left = 100, Top = 8, Height = 30, ForeColor = Color.White };
            btnHome = new Button() { Text = "⌂", Width = 40, Left = 145, Top = 8, Height = 30, ForeColor = Color.White };
            btnNewTab = new Button() { Text = "+", Width = 40, Left = 190, Top = 8, Height = 30, ForeColor = Color.White };
            btnDownloads = new Button() { Text = "↓", Width = 40, Left = 235, Top = 8, Height = 30, ForeColor = Color.White };
            urlBar = new TextBox() { Left = 285, Top = 10, Height = 25, Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
            btnSettings = new Button() { Text = "⋯", Width = 40, Top = 8, Height = 30, ForeColor = Color.White, Font = new Font("Segoe UI", 14, FontStyle.Bold) };
            // The menu opens with its right edge at the button's bottom-right corner. The point
            // passed is the button's own width and height, in the button's client coordinates.
            btnSettings.Click += (s, e) => contextMenu.Show(btnSettings, new Point(btnSettings.Width, btnSettings.Height), ToolStripDropDownDirection.BelowLeft);

            btnBack.Click += BtnBack_Click;
            btnForward.Click += BtnForward_Click;
            btnRefresh.Click += BtnRefresh_Click;
            btnHome.Click += BtnHome_Click;
            btnNewTab.Click += BtnNewTab_Click;
            btnDownloads.Click += BtnDownloads_Click;
            urlBar.KeyDown += UrlBar_KeyDown;
            topPanel.Controls.AddRange(new Control[] { btnBack, btnForward, btnRefresh, btnHome, btnNewTab, btnDownloads, urlBar, btnSettings });

            // Tab Control
            tabControl = new TabControl() { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed };
            // Owner drawing lets TabControl_DrawItem paint the close glyph on each tab.
            // TabControl_MouseDown hit-tests that same spot.
            tabControl.DrawItem += TabControl_DrawItem;
            tabControl.MouseDown += TabControl_MouseDown;
            tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;

            // WinForms docks controls in reverse order of addition, so topPanel, added last, takes
            // the top strip and tabControl fills the rest. Swapping the two Add calls would let
            // tabControl fill the whole client area with the toolbar on top of it.
            this.Controls.Add(tabControl);
            this.Controls.Add(topPanel);
            // Keeps btnSettings pinned to the right edge and the URL bar stretched up to it.
            this.Resize += (s, e) => UpdateUrlBarWidth();

            // Any saved theme value other than "Dark" is treated as light.
            if (currentTheme == "Dark") ApplyDarkTheme(); else ApplyLightTheme();
            darkThemeMenu.Checked = currentTheme == "Dark"; lightThemeMenu.Checked = !darkThemeMenu.Checked;
            UpdateSearchEngineTicks();
            httpWarningMenu.Checked = showHttpWarning;
            RefreshBookmarksMenu();
            // Session restore runs after theming, so restored tabs pick up the loaded theme
            // colours and search engine as they are created.
            RestorePreviousSession();
            UpdateUrlBarWidth();
        }

        /// <summary>
        /// CreateAsync runs once, and ??= caches the result, so all normal tabs share one
        /// environment and one profile folder. The null first argument selects the installed
        /// WebView2 runtime.
        /// </summary>
        private async Task<CoreWebView2Environment> GetNormalEnv()
        {
            normalEnv ??= await CoreWebView2Environment.CreateAsync(null, normalCachePath);
            return normalEnv;
        }

        /// <summary>
        /// Works like GetNormalEnv but is rooted in the temporary incognito folder, which keeps
        /// incognito cookies and cache apart from normal tabs.
        /// </summary>
        private async Task<CoreWebView2Environment> GetIncognitoEnv()
        {
            incognitoEnv ??= await CoreWebView2Environment.CreateAsync(null, incognitoCachePath);
            return incognitoEnv;
        }

        /// <summary>
        /// The settings button ends 10 px short of the right edge, so its left side is 50 px in, and
        /// the URL bar stretches up to 8 px before it. For example, a 1200 px client width gives
        /// btnSettings.Left = 1150 and urlBar.Width = 1150 - 285 - 8 = 857.
        /// </summary>
        private void UpdateUrlBarWidth()
        {
            btnSettings.Left = this.ClientSize.Width - btnSettings.Width - 10;
            urlBar.Width = btnSettings.Left - urlBar.Left - 8;
        }

        private void CreateErrorPages()
        {
            string noInternetPage = Path.Combine(pagesPath, "no_internet.html");
            if (!File.Exists(noInternetPage))
            {
                string html = @"<!DOCTYPE html>
<html>
<head>
    <meta charset='UTF-8'>
    <title>No Internet Connection</title>
    <style>
        body {
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
            display: flex;
            justify-content: center;
            align-items: center;
            height: 100vh;
            margin: 0;
            color: white;
        }
        .container {
            text-align: center;
            padding: 40px;
            background: rgba(255, 255, 255, 0.1);
            border-radius: 20px;
            backdrop-filter: blur(10px);
            box-shadow: 0 8px 32px 0 rgba(31, 38, 135, 0.37);
        }
        h1 { font-size: 72px; margin: 0; animation: pulse 2s infinite; }
        h2 { font-size: 32px; margin: 20px 0; }
        p { font-size: 18px; margin: 20px 0; opacity: 0.9; }
        .icon { font-size: 120px; margin-bottom: 20px; }
        @keyframes pulse { 0%, 100% { opacity: 1; } 50% { opacity: 0.5; } }
    </style>
</head>
<body>
    <div class='container'>
        <div class='icon'>📡</div>
        <h1>Oops!</h1>
        <h2>No Internet Connection</h2>
        <p>Please check your network connection and try again.</p>
        <p style='font-size: 14px; margin-top: 40px;'>XenoniumBrowser</p>
    </div>
</body>
</html>";
                File.WriteAllText(noInternetPage, html);
            }

            string badGatewayPage = Path.Combine(pagesPath, "bad_gateway.html");
            if (!File.Exists(badGatewayPage))
            {
                string html = @"<!DOCTYPE html>
<html>
<head>
    <meta charset='UTF-8'>
    <title>Bad Gateway</title>
    <style>
        body {
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            background: linear-gradient(135deg, #f093fb 0%, #f5576c 100%);
            display: flex;
            justify-content: center;
            align-items: center;
            height: 100vh;
            margin: 0;
            color: white;
        }
        .container {
            text-align: center;
            padding: 40px;
            background: rgba(255, 255, 255, 0.1);
            border-radius: 20px;
            backdrop-filter: blur(10px);
            box-shadow: 0 8px 32px 0 rgba(31, 38, 135, 0.37);
        }
        h1 { font-size: 72px; margin: 0; }
        h2 { font-size: 32px; margin: 20px 0; }
        p { font-size: 18px; margin: 20px 0; opacity: 0.9; }
        .icon { font-size: 120px; margin-bottom: 20px; }
    </style>
</head>
<body>
    <div class='container'>
        <div class='icon'>🚫</div>
        <h1>502</h1>
        <h2>Bad Gateway</h2>
        <p>The server encountered a temporary error.</p>
        <p>Please try again in a few moments.</p>
        <p style='font-size: 14px; margin-top: 40px;'>XenoniumBrowser</p>
    </div>
</body>
</html>";
                File.WriteAllText(badGatewayPage, html);
            }

            string notFoundPage = Path.Combine(pagesPath, "not_found.html");
            if (!File.Exists(notFoundPage))
            {
                string html = @"<!DOCTYPE html>
<html>
<head>
    <meta charset='UTF-8'>
    <title>Page Not Found</title>
    <style>
        body {
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            background: linear-gradient(135deg, #fa709a 0%, #fee140 100%);
            display: flex;
            justify-content: center;
            align-items: center;
            height: 100vh;
            margin: 0;
            color: white;
        }
        .container {
            text-align: center;
            padding: 40px;
            background: rgba(255, 255, 255, 0.1);
            border-radius: 20px;
            backdrop-filter: blur(10px);
            box-shadow: 0 8px 32px 0 rgba(31, 38, 135, 0.37);
        }
        h1 { font-size: 72px; margin: 0; }
        h2 { font-size: 32px; margin: 20px 0; }
        p { font-size: 18px; margin: 20px 0; opacity: 0.9; }
        .icon { font-size: 120px; margin-bottom: 20px; }
    </style>
</head>
<body>
    <div class='container'>
        <div class='icon'>🔍</div>
        <h1>404</h1>
        <h2>Page Not Found</h2>
        <p>The page you're looking for doesn't exist.</p>
        <p>Please check the URL and try again.</p>
        <p style='font-size: 14px; margin-top: 40px;'>XenoniumBrowser</p>
    </div>
</body>
</html>";
                File.WriteAllText(notFoundPage, html);
            }

            string cantReachPage = Path.Combine(pagesPath, "cant_reach.html");
            if (!File.Exists(cantReachPage))
            {
                string html = @"<!DOCTYPE html>
<html>
<head>
    <meta charset='UTF-8'>
    <title>Site Can't Be Reached</title>
    <style>
        body {
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            background: linear-gradient(135deg, #4facfe 0%, #00f2fe 100%);
            display: flex;
            justify-content: center;
            align-items: center;
            height: 100vh;
            margin: 0;
            color: white;
        }
        .container {
            text-align: center;
            padding: 40px;
            background: rgba(255, 255, 255, 0.1);
            border-radius: 20px;
            backdrop-filter: blur(10px);
            box-shadow: 0 8px 32px 0 rgba(31, 38, 135, 0.37);
        }
        h1 { font-size: 48px; margin: 0; }
        h2 { font-size: 32px; margin: 20px 0; }
        p { font-size: 18px; margin: 20px 0; opacity: 0.9; }
        .icon { font-size: 120px; margin-bottom: 20px; }
    </style>
</head>
<body>
    <div class='container'>
        <div class='icon'>🌐</div>
        <h1>Site Can't Be Reached</h1>
        <h2>This site can't be reached</h2>
        <p>The website may be temporarily unavailable or moved permanently.</p>
        <p>Please check your connection and try again.</p>
        <p style='font-size: 14px; margin-top: 40px;'>XenoniumBrowser</p>
    </div>
</body>
</html>";
                File.WriteAllText(cantReachPage, html);
            }

            string notSecurePage = Path.Combine(pagesPath, "not_secure.html");
            if (!File.Exists(notSecurePage))
            {
                string html = @"<!DOCTYPE html>
<html>
<head>
    <meta charset='UTF-8'>
    <title>Can't Open This Page</title>
    <style>
        body {
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            background: linear-gradient(135deg, #ff9a56 0%, #ff6a88 100%);
            display: flex;
            justify-content: center;
            align-items: center;
            height: 100vh;
            margin: 0;
            color: white;
        }
        .container {
            text-align: center;
            padding: 50px;
            background: rgba(255, 255, 255, 0.15);
            border-radius: 25px;
            backdrop-filter: blur(15px);
            box-shadow: 0 10px 40px 0 rgba(31, 38, 135, 0.4);
            max-width: 600px;
        }
        h1 { 
            font-size: 64px; 
            margin: 0; 
            text-shadow: 2px 2px 4px rgba(0,0,0,0.3);
        }
        h2 { 
            font-size: 36px; 
            margin: 25px 0 15px 0; 
            font-weight: 600;
        }
        p { 
            font-size: 18px; 
            margin: 15px 0; 
            opacity: 0.95; 
            line-height: 1.6;
        }
        .icon { 
            font-size: 140px; 
            margin-bottom: 25px; 
            animation: shake 2s infinite;
        }
        .warning-box {
            background: rgba(255, 255, 255, 0.2);
            padding: 20px;
            border-radius: 15px;
            margin: 25px 0;
            border-left: 5px solid #fff;
        }
        .button-container {
            margin-top: 30px;
            display: flex;
            gap: 15px;
            justify-content: center;
        }
        a {
            padding: 12px 30px;
            font-size: 16px;
            border: none;
            border-radius: 10px;
            cursor: pointer;
            font-weight: 600;
            transition: all 0.3s ease;
            text-decoration: none;
            display: inline-block;
        }
        .btn-back {
            background: white;
            color: #ff6a88;
        }
        .btn-back:hover {
            transform: translateY(-2px);
            box-shadow: 0 5px 15px rgba(255,255,255,0.3);
        }
        @keyframes shake { 
            0%, 100% { transform: rotate(0deg); } 
            10%, 30%, 50%, 70%, 90% { transform: rotate(-10deg); }
            20%, 40%, 60%, 80% { transform: rotate(10deg); }
        }
    </style>
</head>
<body>
    <div class='container'>
        <div class='icon'>⚠️</div>
        <h1>XenoniumBrowser can't open this page</h1>
        <div class='warning-box'>
            <p><strong>Warning:</strong> This website uses HTTP instead of HTTPS.</p>
            <p>Your connection is not encrypted. Information you submit could be intercepted by attackers.</p>
        </div>
        <p style='font-size: 16px;'>It's recommended to only visit HTTPS websites for your security.</p>
        <div class='button-container'>
            <a href='javascript:history.back()' class='btn-back'>← Go Back</a>
        </div>
        <p style='font-size: 14px; margin-top: 40px; opacity: 0.8;'>XenoniumBrowser</p>
    </div>
</body>
</html>";
                File.WriteAllText(notSecurePage, html);
            }
        }

        /// <summary>
        /// Reopens the pages that OnFormClosing saved, one normal tab each, in file order. The last
        /// restored tab ends up selected because AddNewTab selects each tab it creates.
        /// </summary>
        private void RestorePreviousSession()
        {
            if (File.Exists(sessionPath))
            {
                try
                {
                    string[] lines = File.ReadAllLines(sessionPath);
                    bool restoredAny = false;

                    foreach (var line in lines)
                    {
                        // Lines that do not start with "http" are skipped. A file holding only
                        // such lines yields a single empty tab instead.
                        if (!string.IsNullOrWhiteSpace(line) && line.StartsWith("http"))
                        {
                            AddNewTab(line, false);
                            restoredAny = true;
                        }
                    }

                    if (!restoredAny)
                    {
                        AddNewTab();
                    }

                    // The file is removed once read, and OnFormClosing writes it again at the next
                    // exit.
                    File.Delete(sessionPath);
                }
                catch
                {
                    // If reading or restoring throws partway, tabs already opened stay open, one
                    // more empty tab is added, and the session file is left on disk.
                    AddNewTab();
                }
            }
            else
            {
                AddNewTab();
            }
        }

        /// <summary>
        /// Runs the base handler first, then writes the session file, then deletes the incognito
        /// profile folder. Any exception while writing the session is swallowed, so that step
        /// cannot stop the form from closing.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            try
            {
                var normalPages = new List<string>();
                foreach (TabPage tab in tabControl.TabPages)
                {
                    string? url = null;
                    // The live Source is preferred. tabUrls is the fallback when the view is
                    // missing or its Source is not http; it can still hold an earlier http
                    // address, because SourceChanged only updates it while the tab is selected.
                    if (tabWebViews.ContainsKey(tab) && tabWebViews[tab].CoreWebView2 != null && !string.IsNullOrEmpty(tabWebViews[tab].CoreWebView2.Source) && tabWebViews[tab].CoreWebView2.Source.StartsWith("http"))
                        url = tabWebViews[tab].CoreWebView2.Source;
                    else if (tabUrls.ContainsKey(tab) && tabUrls[tab].StartsWith("http"))
                        url = tabUrls[tab];

                    // A tab missing from isIncognito counts as normal. Tabs flagged incognito are
                    // not written.
                    if (url != null && (!isIncognito.ContainsKey(tab) || !isIncognito[tab]))
                        normalPages.Add(url);
                }
                // When no tab can be saved, an old session file is deleted, so the next start
                // opens one empty tab.
                if (normalPages.Count > 0)
                    File.WriteAllLines(sessionPath, normalPages);
                else if (File.Exists(sessionPath))
                    File.Delete(sessionPath);
            }
            catch { }

            // The incognito profile folder is deleted on exit, after the web views are disposed so
            // that the engine lets go of its files. A failure is ignored.
            if (Directory.Exists(incognitoCachePath))
            {
                foreach (var webView in tabWebViews.Values) webView.Dispose();
                try { Directory.Delete(incognitoCachePath, true); } catch { }
            }
        }

        /// <summary>
        /// Builds a new start panel using the current theme colours, with a search box bound to
        /// this tab. SetSearchEngine calls it again to replace existing panels.
        /// </summary>
        private Panel CreateStartPage(TabPage tabPage)
        {
            Panel startPage = new Panel() { Dock = DockStyle.Fill, BackColor = currentTheme == "Dark" ? darkBack : lightBack };
            // isIncognito must already contain this tab, which AddNewTab guarantees by setting it
            // before calling here.
            string pageTitle = isIncognito.ContainsKey(tabPage) && isIncognito[tabPage] ? "XenoniumBrowser Incognito Tab" : "XenoniumBrowser";
            Label logoLabel = new Label()
            {
                Text = pageTitle,
                Font = new Font("Segoe UI", 32, FontStyle.Bold),
                ForeColor = currentTheme == "Dark" ? Color.White : Color.Black,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter
            };
            TextBox searchBox = new TextBox()
            {
                Width = 600,
                Height = 40,
                Font = new Font("Segoe UI", 16),
                BackColor = currentTheme == "Dark" ? Color.FromArgb(60, 60, 60) : Color.White,
                ForeColor = currentTheme == "Dark" ? Color.White : Color.Black,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Enter sends the trimmed text to NavigateTab for the captured tab, not for whichever
            // tab is selected. Empty input is ignored.
            searchBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Marks the key as handled so the text box does not process the Enter press
                    // any further.
                    e.SuppressKeyPress = true;
                    string query = searchBox.Text.Trim();
                    if (!string.IsNullOrEmpty(query))
                        NavigateTab(tabPage, query);
                }
            };
            // Centres both controls whenever the panel is resized. For a 1000 x 700 panel, the
            // logo top is 700/2 - 100 = 250, and the 600 px search box sits at left (1000 - 600) /
            // 2 = 200, 40 px below the logo.
            startPage.Resize += (s, e) =>
            {
                logoLabel.Left = (startPage.Width - logoLabel.Width) / 2;
                logoLabel.Top = (startPage.Height / 2) - 100;
                searchBox.Left = (startPage.Width - searchBox.Width) / 2;
                searchBox.Top = logoLabel.Bottom + 40;
            };
            startPage.Controls.Add(logoLabel);
            startPage.Controls.Add(searchBox);
            return startPage;
        }

        private bool IsLocalhost(string url)
        {
            try
            {
                var uri = new Uri(url);
                string host = uri.Host.ToLower();
                return host == "localhost" || host == "127.0.0.1" ||
                       host.StartsWith("192.168.") ||
                       host.StartsWith("10.") ||
                       host.StartsWith("172.16.") ||
                       host.EndsWith(".local");
            }
            catch { return false; }
        }

        /// <summary>
        /// The single navigation entry point for the start page box, the URL bar, bookmarks,
        /// history, restored sessions and new-window requests. The tab's WebView2 is created and
        /// wired only on its first navigation. Until then the tab shows just its start page.
        /// </summary>
        private async void NavigateTab(TabPage tabPage, string query)
        {
            // The start page is hidden first, so the web view alone fills the tab from here on.
            if (tabStartPages.ContainsKey(tabPage))
                tabStartPages[tabPage].Visible = false;

            Microsoft.Web.WebView2.WinForms.WebView2 webView;
            // An existing view is reused with its history intact. This is how a query typed after
            // Home continues in the same browser instance.
            if (tabWebViews.ContainsKey(tabPage))
            {
                webView = tabWebViews[tabPage];
                webView.Visible = true;
            }
            else
            {
                // A view is created once per tab. The awaited setup below yields the UI thread,
                // and the query is navigated only after setup finishes.
                webView = new Microsoft.Web.WebView2.WinForms.WebView2()
                {
                    Dock = DockStyle.Fill,
                    BackColor = currentTheme == "Dark" ? darkBack : lightBack
                };
                tabPage.Controls.Add(webView);
                tabWebViews[tabPage] = webView;

                try
                {
                    // The indexer read relies on AddNewTab having set the tab's flag. Incognito
                    // tabs get the temporary-folder environment.
                    var env = await (isIncognito[tabPage] ? GetIncognitoEnv() : GetNormalEnv());
                    await webView.EnsureCoreWebView2Async(env);
                    // Turns the status bar off and keeps default context menus and DevTools on for
                    // every page loaded in this view.
                    webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = true;

                    // These handlers are attached once per view, right after setup, and each one
                    // captures this tab and view. The title and source handlers act only while
                    // this tab is selected.
                    webView.CoreWebView2.DocumentTitleChanged += (s, e) =>
                    {
                        if (tabControl.SelectedTab == tabPage)
                        {
                            string title = webView.CoreWebView2.DocumentTitle;
                            // An empty title, or one containing about:blank, leaves the caption
                            // unchanged.
                            if (!string.IsNullOrEmpty(title) && !title.Contains("about:blank"))
                            {
                                if (isIncognito.ContainsKey(tabPage) && isIncognito[tabPage])
                                    title += " (Incognito)";
                                // The caption is capped at 15 characters plus "...". For example,
                                // "Example Domain (Incognito)" becomes "Example Domain ...", so a
                                // long title loses the incognito suffix.
                                if (title.Length > 15) title = title.Substring(0, 15) + "...";
                                tabPage.Text = title;
                            }
                        }
                    };

                    webView.CoreWebView2.SourceChanged += (s, e) =>
                    {
                        if (tabControl.SelectedTab == tabPage)
                        {
                            string source = webView.CoreWebView2.Source;
                            if (source.StartsWith("file:///") && source.Contains("browser_pages"))
                            {
                                string fileName = Path.GetFileNameWithoutExtension(new Uri(source).LocalPath);
                                urlBar.Text = "xenonium://" + fileName;
                            }
                            else
                            {
                                urlBar.Text = source;
                            }
                            tabUrls[tabPage] = source;
                            // Every source change in a normal tab is added to history, except
                            // local pages. AddToHistory also drops about:blank.
                            if (!source.Contains("browser_pages"))
                            {
                                if (!isIncognito.ContainsKey(tabPage) || !isIncognito[tabPage])
                                    AddToHistory(source, webView.CoreWebView2.DocumentTitle);
                            }
                        }
                    };

                    // Runs before each navigation the view starts, including the ones these
                    // handlers start themselves, and can cancel a navigation in order to redirect
                    // it.
                    webView.CoreWebView2.NavigationStarting += (s, e) =>
                    {
                        if (e.Uri.StartsWith("xenonium://"))
                        {
                            e.Cancel = true;
                            string pageName = e.Uri.Replace("xenonium://", "");
                            string pageFile = Path.Combine(pagesPath, pageName + ".html");
                            // IsInsidePagesFolder rejects names such as ../x, whose resolved path
                            // leaves pagesPath.
                            if (IsInsidePagesFolder(pageFile) && File.Exists(pageFile))
                            {
                                webView.CoreWebView2.Navigate("file:///" + pageFile.Replace("\\", "/"));
                            }
                        }
                        else if (showHttpWarning && e.Uri.StartsWith("http://") && !IsLocalhost(e.Uri))
                        {
                            if (!e.Uri.Contains("browser_pages"))
                            {
                                e.Cancel = true;
                                string notSecurePage = Path.Combine(pagesPath, "not_secure.html");
                                webView.CoreWebView2.Navigate("file:///" + notSecurePage.Replace("\\", "/"));
                            }
                        }
                    };

                    // Pages never open their own windows. Each request becomes a new tab through
                    // AddNewTab, incognito when the requesting tab is, and a request with an empty
                    // URI is dropped.
                    webView.CoreWebView2.NewWindowRequested += (s, e) =>
                    {
                        e.Handled = true;
                        if (!string.IsNullOrEmpty(e.Uri))
                            AddNewTab(e.Uri, isIncognito.ContainsKey(tabPage) && isIncognito[tabPage]);
                    };
                    webView.CoreWebView2.DownloadStarting += (s, e) =>
                    {
                        // Only the file name of the engine's proposed path is kept and joined to
                        // downloadsPath, so each download lands in that folder. The message
                        // appears when the download begins, not when it finishes.
                        e.ResultFilePath = Path.Combine(downloadsPath, Path.GetFileName(e.ResultFilePath));
                        MessageBox.Show($"Download started: {Path.GetFileName(e.ResultFilePath)}", "Download", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    };
                    // Only failed navigations are handled, and the HTTP status is tested before
                    // the network error. A null path or a missing page file leaves the engine's
                    // own result on screen.
                    webView.CoreWebView2.NavigationCompleted += (s, e) =>
                    {
                        if (!e.IsSuccess)
                        {
                            string errorPageFile = null;
                            if (e.HttpStatusCode == 404)
                                errorPageFile = Path.Combine(pagesPath, "not_found.html");
                            else if (e.HttpStatusCode == 502)
                                errorPageFile = Path.Combine(pagesPath, "bad_gateway.html");
                            else
                                errorPageFile = GetErrorPage(e.WebErrorStatus);

                            if (!string.IsNullOrEmpty(errorPageFile) && File.Exists(errorPageFile))
                            {
                                webView.CoreWebView2.Navigate("file:///" + errorPageFile.Replace("\\", "/"));
                            }
                        }
                    };
                }
                catch (Exception ex)
                {
                    // The half-made view is dropped, so the next navigation in this tab tries again.
                    tabWebViews.Remove(tabPage); webView.Dispose();
                    MessageBox.Show($"WebView2 initialization error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            if (query.StartsWith("xenonium://"))
            {
                string pageName = query.Replace("xenonium://", "");
                string pageFile = Path.Combine(pagesPath, pageName + ".html");
                if (!IsInsidePagesFolder(pageFile) || !File.Exists(pageFile))
                    pageFile = Path.Combine(pagesPath, "not_found.html");

                webView.CoreWebView2.Navigate("file:///" + pageFile.Replace("\\", "/"));
                return;
            }

            string url;
            if (query.StartsWith("http://") || query.StartsWith("https://"))
                url = query;
            else if (query.Contains(".") && !query.Contains(" "))
                url = "https://" + query;
            else
                url = currentSearchEngine + Uri.EscapeDataString(query);

            webView.CoreWebView2.Navigate(url);
        }

        /// <summary>
        /// Resolves both paths to full form and requires the target to start with the pages folder
        /// plus a separator, compared without regard to case. Any path error returns false.
        /// </summary>
        private bool IsInsidePagesFolder(string path)
        {
            try
            {
                // The trailing separator stops a sibling folder such as browser_pages2 from
                // matching just because its name begins with the same text.
                string root = Path.GetFullPath(pagesPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// A cancelled navigation (one that NavigationStarting redirects, or that a newer one
        /// replaces) gets no page. Anything not listed falls through to cant_reach, the same page
        /// used for timeouts and DNS failures.
        /// </summary>
        private string GetErrorPage(CoreWebView2WebErrorStatus errorStatus)
        {
            switch (errorStatus)
            {
                case CoreWebView2WebErrorStatus.Timeout:
                case CoreWebView2WebErrorStatus.ConnectionAborted:
                case CoreWebView2WebErrorStatus.ConnectionReset:
                case CoreWebView2WebErrorStatus.CannotConnect:
                case CoreWebView2WebErrorStatus.HostNameNotResolved:
                    return Path.Combine(pagesPath, "cant_reach.html");
                case CoreWebView2WebErrorStatus.Disconnected:
                    return Path.Combine(pagesPath, "no_internet.html");
                case CoreWebView2WebErrorStatus.ServerUnreachable:
                case CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse:
                    return Path.Combine(pagesPath, "bad_gateway.html");
                case CoreWebView2WebErrorStatus.OperationCanceled:
                    return null;
                default:
                    return Path.Combine(pagesPath, "cant_reach.html");
            }
        }

        /// <summary>
        /// Stores the theme and recolours the controls through the matching Apply method. It then
        /// ticks the matching item, saves, and repaints the tab strip.
        /// </summary>
        private void SetTheme(string theme, ToolStripMenuItem clicked)
        {
            currentTheme = theme;
            if (theme == "Dark") { ApplyDarkTheme(); darkThemeMenu.Checked = true; lightThemeMenu.Checked = false; }
            else { ApplyLightTheme(); lightThemeMenu.Checked = true; darkThemeMenu.Checked = false; }
            SaveSettings();
            tabControl.Invalidate();
        }

        /// <summary>
        /// Besides storing the prefix, this rebuilds every tab's start page. The existing panel is
        /// removed and a new one, shown only where the old one was, is put in the same dictionary
        /// slot; the loop runs over a copy, since that slot changes.
        /// </summary>
        private void SetSearchEngine(string url, ToolStripMenuItem clickedItem)
        {
            currentSearchEngine = url;
            duckMenu.Checked = googleMenu.Checked = yandexMenu.Checked = yahooMenu.Checked = false;
            clickedItem.Checked = true;
            SaveSettings();

            foreach (var kvp in tabStartPages.ToList())
            {
                TabPage page = kvp.Key;
                Panel oldStart = kvp.Value;
                page.Controls.Remove(oldStart);
                Panel newStart = CreateStartPage(page);
                newStart.Visible = oldStart.Visible;
                page.Controls.Add(newStart);
                tabStartPages[page] = newStart;
                // Controls.Add places the new panel behind the existing web view. BringToFront
                // puts it on top, so that whenever the panel is visible it covers the view.
                if (tabWebViews.ContainsKey(page)) newStart.BringToFront();
            }
        }

        /// <summary>
        /// Ticks follow the stored prefix by substring. A prefix read from settings that matches
        /// none of the four leaves all of them clear.
        /// </summary>
        private void UpdateSearchEngineTicks()
        {
            duckMenu.Checked = currentSearchEngine.Contains("duckduckgo");
            googleMenu.Checked = currentSearchEngine.Contains("google");
            yandexMenu.Checked = currentSearchEngine.Contains("yandex");
            yahooMenu.Checked = currentSearchEngine.Contains("yahoo");
        }

        /// <summary>
        /// Creates and selects a tab with its start page. With a URL it navigates at once;
        /// otherwise it clears the URL bar for the empty tab.
        /// </summary>
        private void AddNewTab(string? url = null, bool incognito = false)
        {
            var page = new TabPage(incognito ? "Incognito Tab" : "New Tab")
            {
                BackColor = currentTheme == "Dark" ? darkBack : lightBack
            };
            // isIncognito must be set before CreateStartPage, which picks the title from it, and
            // before NavigateTab runs. That method reads isIncognito[tabPage] with the
            // indexer and would throw KeyNotFoundException for a tab that is missing from the
            // dictionary.
            isIncognito[page] = incognito;
            tabControl.TabPages.Add(page);
            // Selecting the tab raises SelectedIndexChanged before the start page exists. That
            // handler finds no web view and empties the URL bar.
            tabControl.SelectedTab = page;
            var startPage = CreateStartPage(page);
            page.Controls.Add(startPage);
            tabStartPages[page] = startPage;

            // NavigateTab is async void, so this call returns while WebView2 is still being set
            // up. Session restore therefore opens all its tabs without waiting for any of them.
            if (!string.IsNullOrEmpty(url))
            {
                NavigateTab(page, url);
            }
            else
            {
                urlBar.Text = "";
            }
        }

        /// <summary>
        /// Returns null for a tab still on its start page or one whose setup failed. Callers guard
        /// against this with ?. before using the view.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 GetCurrentWebView()
        {
            if (tabControl.SelectedTab != null && tabWebViews.ContainsKey(tabControl.SelectedTab))
                return tabWebViews[tabControl.SelectedTab];
            return null;
        }

        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tabControl.SelectedTab != null)
            {
                var webView = GetCurrentWebView();
                if (webView?.CoreWebView2 != null && webView.Visible)
                {
                    string source = webView.CoreWebView2.Source;
                    if (source.StartsWith("file:///") && source.Contains("browser_pages"))
                    {
                        string fileName = Path.GetFileNameWithoutExtension(source);
                        urlBar.Text = "xenonium://" + fileName;
                    }
                    else
                    {
                        urlBar.Text = source;
                    }
                }
                else
                {
                    urlBar.Text = "";
                }
            }
        }

        /// <summary>
        /// Paints each tab: the selected tab in the panel colour, the others in the tab colour, and
        /// the caption vertically centred. It then draws a red × whose position must match the
        /// close box tested in TabControl_MouseDown.
        /// </summary>
        private void TabControl_DrawItem(object? sender, DrawItemEventArgs e)
        {
            var tabRect = tabControl.GetTabRect(e.Index);
            Color normalTabColor = currentTheme == "Dark" ? darkTab : lightTab;
            Color textColor = currentTheme == "Dark" ? Color.White : Color.Black;
            using (var brush = new SolidBrush(e.Index == tabControl.SelectedIndex ? (currentTheme == "Dark" ? darkPanel : lightPanel) : normalTabColor))
                e.Graphics.FillRectangle(brush, tabRect);
            TextRenderer.DrawText(e.Graphics, tabControl.TabPages[e.Index].Text, e.Font, tabRect, textColor, TextFormatFlags.VerticalCenter);
            // The × font uses the tab font's family at 10 pt bold and is created and disposed on
            // every paint.
            using (var closeFont = new Font(e.Font.FontFamily, 10, FontStyle.Bold))
                e.Graphics.DrawString("×", closeFont, Brushes.Red, tabRect.Right - 18, tabRect.Top + 3);
        }

        /// <summary>
        /// Looks for the tab whose 15 x 15 close box, 18 px in from the right edge and 3 px down,
        /// contains the click point. Only a click inside such a box closes a tab.
        /// </summary>
        private void TabControl_MouseDown(object sender, MouseEventArgs e)
        {
            for (int i = 0; i < tabControl.TabPages.Count; i++)
            {
                Rectangle tabRect = tabControl.GetTabRect(i);
                Rectangle closeButton = new Rectangle(tabRect.Right - 18, tabRect.Top + 3, 15, 15);
                if (closeButton.Contains(e.Location))
                {
                    TabPage tab = tabControl.TabPages[i];
                    // All per-tab dictionaries drop the tab before it leaves the control, and the
                    // tab is then disposed with its WebView2. Closing the last tab immediately
                    // opens a fresh one, so there is always at least one tab.
                    tabUrls.Remove(tab);
                    tabStartPages.Remove(tab);
                    tabWebViews.Remove(tab);
                    isIncognito.Remove(tab);
                    tabControl.TabPages.RemoveAt(i);
                    tab.Dispose();
                    if (tabControl.TabPages.Count == 0) AddNewTab();
                    break;
                }
            }
        }

        /// <summary>
        /// Recolours the form, toolbar, buttons, URL bar, menu, tab pages and start panels. The
        /// menu walk recurses into submenus through SetMenuItemColors.
        /// </summary>
        private void ApplyDarkTheme()
        {
            this.BackColor = darkBack;
            topPanel.BackColor = darkPanel;
            tabControl.BackColor = darkTab;
            contextMenu.BackColor = darkPanel;
            contextMenu.ForeColor = Color.White;
            // DarkColorTable is passed to the professional renderer for the menu's dark drawing.
            // The light theme switches back to the renderer's default table.
            contextMenu.Renderer = new ToolStripProfessionalRenderer(new DarkColorTable());
            foreach (ToolStripItem item in contextMenu.Items)
                if (item is ToolStripMenuItem menuItem)
                    SetMenuItemColors(menuItem, Color.White, darkPanel);
            btnBack.BackColor = btnForward.BackColor = btnRefresh.BackColor = btnHome.BackColor = btnNewTab.BackColor = btnDownloads.BackColor = btnSettings.BackColor = darkPanel;
            btnBack.ForeColor = btnForward.ForeColor = btnRefresh.ForeColor = btnHome.ForeColor = btnNewTab.ForeColor = btnDownloads.ForeColor = btnSettings.ForeColor = Color.White;
            urlBar.BackColor = Color.FromArgb(60, 60, 60); urlBar.ForeColor = Color.White;
            // Tab pages and their start panels get the new back colour here; web views are left as
            // they are.
            foreach (TabPage page in tabControl.TabPages)
            {
                page.BackColor = darkBack;
                if (tabStartPages.ContainsKey(page)) tabStartPages[page].BackColor = darkBack;
            }
            tabControl.Invalidate();
        }

        private void ApplyLightTheme()
        {
            this.BackColor = lightBack;
            topPanel.BackColor = lightPanel;
            tabControl.BackColor = lightTab;
            contextMenu.BackColor = lightPanel;
            contextMenu.ForeColor = Color.Black;
            contextMenu.Renderer = new ToolStripProfessionalRenderer();
            foreach (ToolStripItem item in contextMenu.Items)
                if (item is ToolStripMenuItem menuItem)
                    SetMenuItemColors(menuItem, Color.Black, lightPanel);
            btnBack.BackColor = btnForward.BackColor = btnRefresh.BackColor = btnHome.BackColor = btnNewTab.BackColor = btnDownloads.BackColor = btnSettings.BackColor = lightPanel;
            btnBack.ForeColor = btnForward.ForeColor = btnRefresh.ForeColor = btnHome.ForeColor = btnNewTab.ForeColor = btnDownloads.ForeColor = btnSettings.ForeColor = Color.Black;
            urlBar.BackColor = Color.White; urlBar.ForeColor = Color.Black;
            foreach (TabPage page in tabControl.TabPages)
            {
                page.BackColor = lightBack;
                if (tabStartPages.ContainsKey(page)) tabStartPages[page].BackColor = lightBack;
            }
            tabControl.Invalidate();
        }

        /// <summary>
        /// Recursive, so every nested drop-down item gets the same colours however deep it sits.
        /// </summary>
        private void SetMenuItemColors(ToolStripMenuItem item, Color foreColor, Color backColor)
        {
            item.ForeColor = foreColor; item.BackColor = backColor;
            foreach (ToolStripItem subItem in item.DropDownItems)
            { subItem.ForeColor = foreColor; subItem.BackColor = backColor;
              if (subItem is ToolStripMenuItem subMenu) SetMenuItemColors(subMenu, foreColor, backColor); }
        }

        /// <summary>
        /// Back and Forward check CanGoBack and CanGoForward first. All three buttons do nothing
        /// when the selected tab has no ready view.
        /// </summary>
        private void BtnBack_Click(object sender, EventArgs e)
        { var wv = GetCurrentWebView(); if (wv?.CoreWebView2 != null && wv.CoreWebView2.CanGoBack) wv.CoreWebView2.GoBack(); }
        private void BtnForward_Click(object sender, EventArgs e)
        { var wv = GetCurrentWebView(); if (wv?.CoreWebView2 != null && wv.CoreWebView2.CanGoForward) wv.CoreWebView2.GoForward(); }
        private void BtnRefresh_Click(object sender, EventArgs e)
        { var wv = GetCurrentWebView(); wv?.CoreWebView2?.Reload(); }

        /// <summary>
        /// Home does not discard the page: the view is only hidden and the start panel raised. The
        /// next navigation in this tab reuses the same view and its history.
        /// </summary>
        private void BtnHome_Click(object sender, EventArgs e)
        {
            if (tabControl.SelectedTab != null)
            {
                if (tabWebViews.ContainsKey(tabControl.SelectedTab))
                    tabWebViews[tabControl.SelectedTab].Visible = false;
                if (tabStartPages.ContainsKey(tabControl.SelectedTab))
                {
                    tabStartPages[tabControl.SelectedTab].Visible = true;
                    tabStartPages[tabControl.SelectedTab].BringToFront();
                }
                // The caption goes back to the initial text that AddNewTab gave the tab.
                tabControl.SelectedTab.Text = isIncognito.ContainsKey(tabControl.SelectedTab) && isIncognito[tabControl.SelectedTab] ? "Incognito Tab" : "New Tab";
                urlBar.Text = "";
            }
        }

        private void BtnNewTab_Click(object sender, EventArgs e) => AddNewTab();
        private void BtnDownloads_Click(object sender, EventArgs e) { if (Directory.Exists(downloadsPath)) Process.Start("explorer.exe", downloadsPath); }

        /// <summary>
        /// Enter navigates the selected tab with the trimmed URL bar text; empty text does nothing.
        /// </summary>
        private void UrlBar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                string query = urlBar.Text.Trim();
                if (!string.IsNullOrEmpty(query) && tabControl.SelectedTab != null)
                    NavigateTab(tabControl.SelectedTab, query);
            }
        }

        /// <summary>
        /// Bookmarks the page in a visible view as one "url|title" string, using the URL as the
        /// title when the page has none. Nothing happens while a start page is showing.
        /// </summary>
        private void AddBookmark_Click(object? sender, EventArgs e)
        {
            var webView = GetCurrentWebView();
            if (webView?.CoreWebView2 != null && webView.Visible)
            {
                string url = webView.CoreWebView2.Source; string title = webView.CoreWebView2.DocumentTitle;
                if (string.IsNullOrEmpty(title)) title = url;
                // Duplicates are found by the "url|" prefix, so adding the same URL again under a
                // new title is still refused.
                if (!bookmarksList.Any(b => b.StartsWith(url + "|")))
                { bookmarksList.Add(url + "|" + title); SaveBookmarks(); RefreshBookmarksMenu(); MessageBox.Show("Bookmark added!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                else MessageBox.Show("This page is already bookmarked!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Opens a modal list whose rows are in the same order as bookmarksList. Delete and Open
        /// use the selected row index directly as the bookmarksList index.
        /// </summary>
        private void ManageBookmarks_Click(object? sender, EventArgs e)
        {
            Form bookmarkForm = new Form() { Text = "Manage Bookmarks", Size = new Size(600, 400), StartPosition = FormStartPosition.CenterParent };
            ListBox listBox = new ListBox() { Dock = DockStyle.Fill };
            // Only the text between the first and second '|' is shown as the title. A line without
            // '|' shows the whole line.
            foreach (string bm in bookmarksList) { string[] parts = bm.Split('|'); listBox.Items.Add(parts.Length > 1 ? parts[1] : parts[0]); }
            Panel btnPanel = new Panel() { Dock = DockStyle.Bottom, Height = 40 };
            Button btnDelete = new Button() { Text = "Delete", Left = 10, Top = 5, Width = 80 };
            Button btnOpen = new Button() { Text = "Open", Left = 100, Top = 5, Width = 80 };
            // The entry is removed from both lists at the same index, which keeps them aligned.
            // The list is then saved and the menu rebuilt.
            btnDelete.Click += (s, ev) => { if (listBox.SelectedIndex >= 0) { bookmarksList.RemoveAt(listBox.SelectedIndex); listBox.Items.RemoveAt(listBox.SelectedIndex); SaveBookmarks(); RefreshBookmarksMenu(); } };
            // Opens the bookmark in the selected tab, not a new one, then closes the dialog.
            btnOpen.Click += (s, ev) => { if (listBox.SelectedIndex >= 0) { string url = bookmarksList[listBox.SelectedIndex].Split('|')[0]; if (tabControl.SelectedTab != null) NavigateTab(tabControl.SelectedTab, url); bookmarkForm.Close(); } };
            btnPanel.Controls.AddRange(new Control[] { btnDelete, btnOpen });
            bookmarkForm.Controls.Add(listBox); bookmarkForm.Controls.Add(btnPanel); bookmarkForm.ShowDialog();
        }

        /// <summary>
        /// Removes every item after the first three and adds one per bookmark, so repeated calls
        /// never duplicate entries.
        /// </summary>
        private void RefreshBookmarksMenu()
        {
            while (bookmarksMenu.DropDownItems.Count > 3) bookmarksMenu.DropDownItems.RemoveAt(3);
            foreach (string bm in bookmarksList)
            {
                string[] parts = bm.Split('|'); string title = parts.Length > 1 ? parts[1] : parts[0]; string url = parts[0];
                // Titles longer than 30 characters are cut to 30 and followed by "...".
                ToolStripMenuItem item = new ToolStripMenuItem("  " + (title.Length > 30 ? title.Substring(0, 30) + "..." : title));
                // Each item captures its own url, and a click navigates the selected tab.
                item.Click += (s, e) => { if (tabControl.SelectedTab != null) NavigateTab(tabControl.SelectedTab, url); };
                bookmarksMenu.DropDownItems.Add(item);
            }
        }

        /// <summary>
        /// Appends one "yyyy-MM-dd HH:mm:ss|url|title" line per call, in local time. Write errors
        /// are ignored.
        /// </summary>
        private void AddToHistory(string url, string title)
        {
            try { if (!url.Contains("about:blank") && !url.Contains("browser_pages")) { string entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}|{url}|{title}"; File.AppendAllText(historyPath, entry + Environment.NewLine); } } catch { }
        }

        private void ViewHistory_Click(object? sender, EventArgs e)
        {
            Form historyForm = new Form() { Text = "Browsing History", Size = new Size(700, 500), StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedSingle, ShowIcon = false };
            ListView listView = new ListView() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            listView.Columns.Add("Date/Time", 150); listView.Columns.Add("Title", 250); listView.Columns.Add("URL", 280);
            // Reads the whole file, reverses it and keeps 100 lines, so the newest 100 entries
            // come first. Rows with fewer than three fields are skipped, and each row's URL is
            // kept in Tag for opening.
            if (File.Exists(historyPath)) { foreach (string line in File.ReadAllLines(historyPath).Reverse().Take(100)) { string[] parts = line.Split('|'); if (parts.Length >= 3) { ListViewItem item = new ListViewItem(parts[0]); item.SubItems.Add(parts[2]); item.SubItems.Add(parts[1]); item.Tag = parts[1]; listView.Items.Add(item); } } }
            // A double-click opens the row's URL in the selected tab and closes the dialog.
            listView.DoubleClick += (s, ev) => { if (listView.SelectedItems.Count > 0 && tabControl.SelectedTab != null) { string url = listView.SelectedItems[0].Tag as string; NavigateTab(tabControl.SelectedTab, url); historyForm.Close(); } };
            historyForm.Controls.Add(listView); historyForm.ShowDialog();
        }

        /// <summary>
        /// Deletes the history file after confirmation. AddToHistory creates it again with the next
        /// entry.
        /// </summary>
        private void ClearHistory_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to clear browsing history?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { try { if (File.Exists(historyPath)) File.Delete(historyPath); MessageBox.Show("History cleared!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch (Exception ex) { MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); } }
        }

        /// <summary>
        /// Clears only the current view's profile: from a normal tab that is the shared normal
        /// profile, from an incognito tab the incognito one. With no ready view, nothing is cleared
        /// and no message appears.
        /// </summary>
        private async void ClearCache_Click(object? sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to clear cache and cookies?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try { var webView = GetCurrentWebView(); if (webView?.CoreWebView2 != null) { await webView.CoreWebView2.Profile.ClearBrowsingDataAsync(); MessageBox.Show("Cache and cookies cleared!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information); } }
                catch (Exception ex) { MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Writes three "Key:value" lines; the bool is written via ToString as True or False, which
        /// bool.Parse reads back. Errors are ignored, so if the file cannot be written the settings
        /// stay in memory only.
        /// </summary>
        private void SaveSettings() { try { using (StreamWriter writer = new StreamWriter(settingsPath)) { writer.WriteLine("Theme:" + currentTheme); writer.WriteLine("DefaultS.Engine:" + currentSearchEngine); writer.WriteLine("ShowHttpWarning:" + showHttpWarning); } } catch { } }
        private void LoadSettings()
        {
            // The Substring offsets are the prefix lengths: 6 for "Theme:" and 16 for each of the
            // other two. An unparsable ShowHttpWarning value throws, which ends the read and keeps
            // only values read before it.
            try { foreach (string line in File.ReadAllLines(settingsPath)) { if (line.StartsWith("Theme:")) currentTheme = line.Substring(6); else if (line.StartsWith("DefaultS.Engine:")) currentSearchEngine = line.Substring(16); else if (line.StartsWith("ShowHttpWarning:")) showHttpWarning = bool.Parse(line.Substring(16)); } } catch { }
        }
        /// <summary>
        /// Writes one "url|title" line per bookmark, in bookmarksList order.
        /// </summary>
        private void SaveBookmarks() { try { File.WriteAllLines(bookmarksPath, bookmarksList); } catch { } }
        /// <summary>
        /// If the read fails, the list stays empty as initialised.
        /// </summary>
        private void LoadBookmarks() { try { bookmarksList = File.ReadAllLines(bookmarksPath).ToList(); } catch { } }
    }
}
