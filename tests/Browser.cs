using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Every form lives on the one UI thread below, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XenoniumBrowser.Tests
{
    /// <summary>
    /// One Form1, shown in its own per-user folder and driven on a single UI thread through its
    /// own buttons, menu items and text boxes, as a person would.
    /// </summary>
    public sealed class Browser : IDisposable
    {
        private static readonly Control ui = StartUiThread();
        public readonly string Home;
        public readonly Form1 Form;

        public Browser(string home = null)
        {
            Home = home ?? Path.Combine(Path.GetTempPath(), "xenonium-test-" + Guid.NewGuid());
            // Mono's ApplicationData follows XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
            Form = Run(() => { var form = new Form1(); form.Show(); return form; });
        }

        public string Folder => Path.Combine(Home, "XenoniumBrowser");
        public TabControl Tabs => Field<TabControl>("tabControl");
        public TabPage Tab => Run(() => Tabs.SelectedTab);
        public string UrlText => Run(() => Field<TextBox>("urlBar").Text);
        public string Caption => Run(() => Tab.Text);
        public Panel StartPage(TabPage tab) => Run(() => Field<Dictionary<TabPage, Panel>>("tabStartPages")[tab]);
        public Microsoft.Web.WebView2.WinForms.WebView2 View => Run(() => Field<Dictionary<TabPage, Microsoft.Web.WebView2.WinForms.WebView2>>("tabWebViews")[Tab]);

        private static Control StartUiThread()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        }

        /// <summary>Runs on the UI thread; a window that stays busy, say behind an unexpected message box, fails the test.</summary>
        public static T Run<T>(Func<T> func)
        {
            if (!ui.InvokeRequired) return func();
            IAsyncResult call = ui.BeginInvoke(func);
            if (!call.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20))) throw new TimeoutException("The window stayed busy");
            return (T)ui.EndInvoke(call);
        }

        public static void Run(Action action) => Run(() => { action(); return 0; });
        /// <summary>Queues a click that may open a modal box, without waiting for it.</summary>
        public static void Post(Action action) => ui.BeginInvoke(action);

        public T Field<T>(string name) => (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        public object Call(string name, params object[] args) => Run(() => typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args));

        /// <summary>Raises a control's protected event method, as the window system would.</summary>
        public static void Raise(Control control, string method, EventArgs args) =>
            Run(() => typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args }));

        public void Type(TextBox box, string text) => Run(() => Enter(box, text));

        /// <summary>
        /// Types into the URL bar and presses Enter; the bar is then emptied, so that it shows an
        /// address again only when the navigation commits.
        /// </summary>
        public void Go(string text) => Run(() => { Enter(Field<TextBox>("urlBar"), text); Field<TextBox>("urlBar").Text = ""; });

        private static void Enter(TextBox box, string text)
        {
            box.Text = text;
            Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        }

        public void Click(string button) => Post(() => Field<Button>(button).PerformClick());

        public void Menu(params string[] path) => Post(() =>
        {
            ToolStripItemCollection items = Field<ContextMenuStrip>("contextMenu").Items;
            ToolStripMenuItem item = null;
            foreach (string text in path)
            {
                item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Trim() == text);
                items = item.DropDownItems;
            }
            item.PerformClick();
        });

        public static void Until(Func<bool> condition, string what = "condition")
        {
            for (var watch = System.Diagnostics.Stopwatch.StartNew(); !Run(condition); Thread.Sleep(50))
                if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("Waited in vain for " + what);
        }

        /// <summary>Goes to an address and waits until the URL bar shows it.</summary>
        public void Visit(string url)
        {
            Go(url);
            UntilUrl(url);
        }

        public void UntilUrl(string url) => Until(() => Field<TextBox>("urlBar").Text == url, "the URL bar to show " + url);

        /// <summary>Waits for the open dialog other than this window, and returns it.</summary>
        public static Form Dialog(string title = null)
        {
            Form dialog = null;
            Until(() => (dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => !(f is Form1) && f.Visible && (title == null || f.Text == title))) != null, "a dialog");
            return dialog;
        }

        /// <summary>Presses a button of the open message box and returns the box's texts.</summary>
        public static string Answer(string button)
        {
            Form box = Dialog();
            string answer = Run(() =>
            {
                string texts = string.Join("\n", box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box)));
                box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
                return texts;
            });
            Until(() => !Application.OpenForms.Cast<Form>().Contains(box), "the box to close");
            return answer;
        }

        /// <summary>Closes the window, and any box that a failed test left open.</summary>
        public void Dispose() => Run(() => { foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList()) form.Close(); });
    }

    /// <summary>
    /// Serves pages on a free 127.0.0.1 port. Each request target maps to a raw HTTP answer, and
    /// Hits counts the requests of each target.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly Dictionary<string, Func<string, string>> Routes = new Dictionary<string, Func<string, string>>();
        public readonly Dictionary<string, int> Hits = new Dictionary<string, int>();

        public Server()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

        public static string Page(string title, string body = "", string status = "200 OK", string headers = "")
        {
            string html = $"<html><head><title>{title}</title></head><body>{body}</body></html>";
            return $"HTTP/1.1 {status}\r\nContent-Type: text/html\r\n{headers}Content-Length: {Encoding.UTF8.GetByteCount(html)}\r\nConnection: close\r\n\r\n{html}";
        }

        /// <summary>A loopback port that nothing listens on: a connection there is refused.</summary>
        public static int ClosedPort()
        {
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            return port;
        }

        public void Add(string target, string title, string body = "") => Routes[target] = request => Page(title, body);

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Answer(client));
            }
        }

        private async Task Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var request = new StringBuilder();
                var buffer = new byte[4096];
                int read;
                while (!request.ToString().Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    request.Append(Encoding.UTF8.GetString(buffer, 0, read));
                string target = request.ToString().Split(' ')[1];
                lock (Hits) Hits[target] = Hits.TryGetValue(target, out int hits) ? hits + 1 : 1;
                string answer = Routes.TryGetValue(target, out var route) ? route(request.ToString()) : Page("Missing", status: "404 Not Found");
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        public void Dispose() => listener.Stop();
    }
}
