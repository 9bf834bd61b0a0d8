// A plain stand-in for CefSharp, the Chromium browser control, which is not served here: the
// types and members the launcher uses, with no browser behind them. Interfaces and enums keep the
// shapes the launcher's handlers implement and read.
namespace CefSharp
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;

    public enum CefState { Enabled, Disabled }

    public enum CefReturnValue { Cancel, ContinueAsync }

    [Flags]
    public enum TransitionType : uint
    {
        Explicit = 1,
        ForwardBack = 0x01000000,
    }

    public enum WindowOpenDisposition { }

    public enum CefErrorCode { }

    public enum CefTerminationStatus { }

    public enum UrlRequestStatus { }

    public enum CefMenuCommand { }

    public enum CefEventFlags { }

    public interface IWebBrowser
    {
        string Address { get; }

        void Load(string url);
    }

    public interface IBrowser
    {
        bool IsPopup { get; }
    }

    public interface IFrame
    {
        string Url { get; }

        IFrame Parent { get; }
    }

    public interface IRequest
    {
        string Url { get; }

        TransitionType TransitionType { get; }

        NameValueCollection Headers { get; }
    }

    public interface IResponse
    {
        int StatusCode { get; }
    }

    public interface ICallback
    {
        void Continue();

        void Cancel();
    }

    public interface IRequestCallback
    {
        void Continue(bool allow);
    }

    public interface IRunContextMenuCallback
    {
        void Cancel();
    }

    public interface IMenuModel
    {
        bool Clear();
    }

    public interface IBrowserSettings
    {
        CefState FileAccessFromFileUrls { get; set; }

        CefState JavascriptAccessClipboard { get; set; }
    }

    public interface IPopupFeatures { }

    public interface IWindowInfo { }

    public interface IContextMenuParams { }

    public interface IAuthCallback { }

    public interface ISslInfo { }

    public interface IResponseFilter { }

    public interface ISelectClientCertificateCallback { }

    public interface IResourceHandler { }

    public class BindingOptions { }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect);
        bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath);
        CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
        bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
        void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status);
        bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);
        void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl);
        bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url);
        void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser);
        bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength);
    }

    public interface ILoadHandler
    {
        void OnLoadingStateChange(IWebBrowser browserControl, LoadingStateChangedEventArgs loadingStateChangedArgs);
        void OnFrameLoadStart(IWebBrowser browserControl, FrameLoadStartEventArgs frameLoadStartArgs);
        void OnFrameLoadEnd(IWebBrowser browserControl, FrameLoadEndEventArgs frameLoadEndArgs);
        void OnLoadError(IWebBrowser browserControl, LoadErrorEventArgs loadErrorArgs);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser browserControl, IBrowser browser);
        bool DoClose(IWebBrowser browserControl, IBrowser browser);
        void OnBeforeClose(IWebBrowser browserControl, IBrowser browser);
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; set; }
    }

    public class FrameLoadStartEventArgs : EventArgs { }

    public class FrameLoadEndEventArgs : EventArgs { }

    public class LoadErrorEventArgs : EventArgs
    {
        public string FailedUrl { get; set; }

        public CefErrorCode ErrorCode { get; set; }

        public string ErrorText { get; set; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public string Source { get; set; }

        public int Line { get; set; }
    }

    public class StatusMessageEventArgs : EventArgs
    {
        public string Value { get; set; }
    }

    /// <summary>
    /// Makes the resource handler for a request of a registered scheme.
    /// </summary>
    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }

        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }

        public bool IsStandard { get; set; }

        public bool IsLocal { get; set; }

        public bool IsSecure { get; set; }
    }

    public class CefSettings
    {
        private readonly List<CefCustomScheme> mCustomSchemes = new List<CefCustomScheme>();

        public string LogFile { get; set; }

        public void RegisterScheme(CefCustomScheme scheme)
        {
            // The scheme is only added to a private list that nothing reads, so its handler
            // factory is never called, whereas CefSharp registers the scheme with the browser.
            mCustomSchemes.Add(scheme);
        }
    }

    /// <summary>
    /// The browser process, which the stand-in does not start.
    /// </summary>
    public static class Cef
    {
        public static bool Initialize(CefSettings settings)
        {
            // The settings, including any registered schemes and LogFile, are ignored and the
            // result is always true, unlike CefSharp, which starts the browser process and returns
            // false when that fails.
            return true;
        }

        public static void Shutdown()
        {
        }
    }

    /// <summary>
    /// The answer to a request: status, MIME type, headers, length and body, as a handler sets
    /// them.
    /// </summary>
    public class ResourceHandler : IResourceHandler
    {
        public ResourceHandler(string mimeType, Stream stream)
        {
            MimeType = mimeType;
            Stream = stream;
        }

        public int StatusCode { get; set; } = 200;

        public string MimeType { get; set; }

        public long? ResponseLength { get; set; }

        public Stream Stream { get; set; }

        public bool AutoDisposeStream { get; set; }

        public NameValueCollection Headers { get; } = new NameValueCollection();

        /// <summary>
        /// Starts answering the request; the callback is continued once the answer is set.
        /// </summary>
        /// <returns>Whether the request is handled.</returns>
        public virtual bool ProcessRequestAsync(IRequest request, ICallback callback)
        {
            callback.Continue();
            return true;
        }
    }

    public static class WebBrowserExtensions
    {
        /// <summary>
        /// Calls a script function of the page with the arguments.
        /// </summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string methodName, params object[] args)
        {
        }

        public static void Reload(this IWebBrowser browser, bool ignoreCache)
        {
            // ignoreCache is ignored and the address is simply loaded again, whereas CefSharp's
            // Reload passes the flag on to the browser.
            browser.Load(browser.Address);
        }
    }
}
