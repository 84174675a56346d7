using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace XenoniumBrowser.Tests
{
    /// <summary>One short test a job of shared/JOBS.md, through Form1 as the program joins it.</summary>
    public class JobTests
    {
        [Fact]
        public void Start_OpensOneTabOnItsStartPageWithTheFolderWritten()
        {
            using (var browser = new Browser())
            {
                Assert.Equal(1, Browser.Run(() => browser.Tabs.TabCount));
                Assert.Equal("New Tab", browser.Caption);
                Assert.True(Browser.Run(() => browser.StartPage(browser.Tab).Visible));
                Assert.Equal(System.Drawing.Color.FromArgb(30, 30, 30), Browser.Run(() => browser.Form.BackColor));
                Assert.True(Directory.Exists(Path.Combine(browser.Folder, "downloads")));
                Assert.Equal(new[] { "bad_gateway.html", "cant_reach.html", "no_internet.html", "not_found.html", "not_secure.html" },
                    Directory.GetFiles(Path.Combine(browser.Folder, "pages", "browser_pages")).Select(Path.GetFileName).OrderBy(n => n));
            }
        }
    }
}
