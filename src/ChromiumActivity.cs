using System.Windows;
using CefSharp.Wpf;

namespace samp_online.components.classes
{
    public class ChromiumActivity
    {
        private readonly ChromiumWebBrowser Browser;

        public ChromiumActivity(ChromiumWebBrowser Browser)
        {
            this.Browser = Browser;
            // let the page call _RemoteActivity
            Browser.JavascriptObjectRepository.Register("callback", new JavascriptCallback(this), true);
        }

        public ChromiumWebBrowser GetBrowser()
        {
            return Browser;
        }

        // the browser calls these off the UI thread
        public void InitializeWindow()
        {
            // show the main window once the page has loaded
            Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow.Opacity = 1);
        }

        public void CollapseWindow()
        {
            Application.Current.Dispatcher.Invoke(() => Application.Current.MainWindow.WindowState = WindowState.Minimized);
        }

        public void ShutdownChromium()
        {
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
    }
}
