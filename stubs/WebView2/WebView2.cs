// Stand-in for the Edge WebView2 runtime's Windows Forms control, which Linux lacks: it shows a
// page plainly, its text without markup above a list of its links, and runs no script.
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly ListBox links = new ListBox { Dock = DockStyle.Bottom, Height = 150, BackColor = SystemColors.Window };

        public WebView2()
        {
            Controls.Add(text);
            Controls.Add(links);
            // A double-click or Enter on a link follows it.
            links.DoubleClick += (s, e) => Follow();
            links.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Follow(); };
        }

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment, SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
                CoreWebView2.SourceChanged += (s, e) =>
                {
                    text.Text = CoreWebView2.PageText;
                    links.Items.Clear();
                    foreach (var link in CoreWebView2.Links) links.Items.Add(link);
                };
            }
            return Task.FromResult(0);
        }

        private void Follow()
        {
            if (links.SelectedItem is CoreWebView2Link link) CoreWebView2.Follow(link);
        }
    }
}
