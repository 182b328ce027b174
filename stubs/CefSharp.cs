// Stand-in for CefSharp, which is not served here: a browser that renders no page.
// Scripts sent to the page are written to standard output.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> Objects = new Dictionary<string, object>();

        public void Register(string Name, object Value, bool IsAsync)
        {
            Objects[Name] = Value;
        }
    }
}

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser
    {
        public string Address { get; set; }

        public CefSharp.JavascriptObjectRepository JavascriptObjectRepository { get; } = new CefSharp.JavascriptObjectRepository();

        public void ExecuteScriptAsync(string Script)
        {
            Console.WriteLine(Script);
        }
    }
}
