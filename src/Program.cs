using System;
using System.Windows.Forms;

namespace XenoniumBrowser
{
    /// <summary>
    /// Starts the browser: one Form1 window, whose constructor restores the saved session.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
