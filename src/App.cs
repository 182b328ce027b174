using System;
using System.IO;
using System.Windows;
using CefSharp.Wpf;

namespace samp_online.components.classes
{
    public static class App
    {
        [STAThread]
        public static void Main()
        {
            // the page beside the exe, in a borderless window that stays invisible until the page calls initialize
            var Browser = new ChromiumWebBrowser { Address = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "index.html")).AbsoluteUri };
            new ChromiumActivity(Browser);
            new Application().Run(new Window { Content = Browser, WindowStyle = WindowStyle.None, AllowsTransparency = true, Opacity = 0, Width = 800, Height = 500 });
        }
    }
}
