// A plain stand-in for CefSharp's WPF browser control (CefSharp is not served here): a control
// that keeps its address, handlers, settings and registered objects, and shows nothing.
namespace CefSharp.Wpf
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        public IBrowserSettings BrowserSettings { get; set; } = new Settings();

        public ILoadHandler LoadHandler { get; set; }

        public IContextMenuHandler MenuHandler { get; set; }

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public IRequestHandler RequestHandler { get; set; }

        public string Address { get; private set; }

        public bool IsDisposed { get; private set; }

        public bool CanExecuteJavascriptInMainFrame => false;

        /// <summary>
        /// The objects given to the page's scripts, by name.
        /// </summary>
        private readonly Dictionary<string, object> mJavascriptObjects = new Dictionary<string, object>();

        public event EventHandler<StatusMessageEventArgs> StatusMessage;

        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;

        public event EventHandler<LoadErrorEventArgs> LoadError;

        public event DependencyPropertyChangedEventHandler TitleChanged;

        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;

        public void Load(string url)
        {
            Address = url;
        }

        public void RegisterAsyncJsObject(string name, object objectToBind, BindingOptions options = null)
        {
            mJavascriptObjects[name] = objectToBind;
        }

        private class Settings : IBrowserSettings
        {
            public CefState FileAccessFromFileUrls { get; set; }

            public CefState JavascriptAccessClipboard { get; set; }
        }
    }
}
