/*
 * Hosts the patcher's HTML interface in an embedded Chromium browser and keeps the configured
 * packages current. The window is its own CefSharp request, load, context-menu and life-span
 * handler. Navigations, resource loads, popups and protocol launches are checked against a domain
 * whitelist read from the UI folder's configuration.json, and outside http(s) links go to the
 * system browser. Calls into page JavaScript are queued and run one at a time on a background
 * thread once the page has loaded. A second background thread checks packages and registers
 * install, update or repair actions; it wakes when Configuration is set and on a half-hour timer.
 * Update work runs under the same update lock, and a UI or patcher update reloads the page or
 * hands off to SelfUpdate and closes the window.
 */
#region

using CefSharp;
using QuaraDex.CefSchemeHandlers;
using QuaraDex.Diagnostics;
using QuaraDex.Interop;
using Newtonsoft.Json;
using Melnoro.Artifacts;
using Melnoro.Core;
using Melnoro.Net;
using Melnoro.UI;
using Melnoro.Diff;
using ConfigurationStorage = Melnoro.Core.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

#endregion

namespace QuaraDex
{
    //--------------------------------------------------------------
    public partial class MainWindow : Window,
                                       IRequestHandler,
                                       ILoadHandler,
                                       IContextMenuHandler,
                                       IDisposable,
                                       ILifeSpanHandler
    {
        //--------------------------------------------------------------
        private class ScriptRequest
        {
            //--------------------------------------------------------------
            private string mScript;
            /// <summary>
            /// Arguments for the call as the caller passed them; only strings are altered, through
            /// EscapeArgs, and only when the request runs.
            /// </summary>
            private object[] mArgs;

            //--------------------------------------------------------------
            public ScriptRequest(string script, params object[] args)
            {
                mScript = script;
                mArgs = args;
            }

            //--------------------------------------------------------------
            public void Execute(CefSharp.Wpf.ChromiumWebBrowser browser)
            {
                // Logs before escaping, so the log shows the values as the caller passed them.
                LogExecute(mScript, mArgs);
                // This ExecuteScriptAsync overload takes a function name and its arguments; no
                // result is read here.
                browser.ExecuteScriptAsync(mScript, EscapeArgs(mArgs));
            }

            //--------------------------------------------------------------
            public static object[] EscapeArgs(object[] args)
            {
                // Returns a new array of the same length and leaves the caller's array untouched;
                // an empty array gives an empty result.
                var result = new object[args.Length];
                for (int i=0; i<args.Length; ++i)
                {
                    var arg = args[i];
                    // Each backslash in a string is doubled, so C:\Game becomes C:\\Game. Numbers,
                    // nulls and other objects are copied across unchanged.
                    if (arg is string stringArg)
                    {
                        result[i] = stringArg.Replace(@"\", @"\\");
                    }
                    else
                    {
                        result[i] = arg;
                    }
                }
                return result;
            }
        }

        //--------------------------------------------------------------
        private bool mIsLoading;
        /// <summary>
        /// Created on the first ExecuteScript call and never replaced; its loop runs for the rest
        /// of the process.
        /// </summary>
        private Thread mScriptThread;
        /// <summary>
        /// Why the window closed, sent as telemetry in UI_Closing. Session ending and closing keep
        /// a reason that is already set, but Close(reason) overwrites it.
        /// </summary>
        private CloseReason? mCloseReason;
        /// <summary>
        /// Read and written only through the Configuration property, under mConfigurationLock.
        /// </summary>
        private UIConfiguration mConfiguration;
        /// <summary>
        /// Object exposed to page script as "patcher"; created in InitializeChromium and released
        /// in DisposeChromium.
        /// </summary>
        private PatcherControls mControls;

        //--------------------------------------------------------------
        public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName,
                                    WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo,
                                    IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // Popups never open a Chromium window. Absolute http or https targets are handed to
            // Run.Execute with the Url flag, and anything else, such as a relative link or another
            // scheme, is only logged.
            Uri targetUri;
            if (Uri.TryCreate(targetUrl, UriKind.Absolute, out targetUri) &&
                (targetUri.Scheme == Uri.UriSchemeHttp || targetUri.Scheme == Uri.UriSchemeHttps))
            {
                Log.WriteLine(Severity.Diagnostic, "Cef.OnBeforePopup: opening in a new browser: '{0}'", targetUrl);
                Run.Execute(null, targetUri.AbsoluteUri, ProcessFlags.Url);
            }
            else
            {
                Log.WriteLine(Severity.Warn, "Cef.OnBeforePopup: Denied Url='{0}'", targetUrl);
            }
            newBrowser = null;
            // Returning true cancels the popup in CefSharp; newBrowser is null because no browser
            // is created.
            return true;
        }

        //--------------------------------------------------------------
        public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        //--------------------------------------------------------------
        public bool DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            // Returning false lets the browser close proceed normally.
            return false;
        }

        //--------------------------------------------------------------
        public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
        }

        //--------------------------------------------------------------
        private bool CanExecuteScript
        {
            get
            {
                // All four must hold before ScriptProcessorThread sends a script. mIsLoading comes
                // from OnLoadingStateChange, so scripts wait until the current navigation
                // finishes.
                return !mIsLoading
                    && !Browser.IsDisposed
                    && Browser.IsInitialized
                    && Browser.CanExecuteJavascriptInMainFrame;
            }
        }

        //--------------------------------------------------------------
        private static void LogExecute(string scriptName, object[] args)
        {
            // Builds text such as f('a', null, '3'). Each non-null argument is quoted from its
            // ToString with single quotes escaped, and nulls appear bare, so ("f", "it's", null)
            // gives f('it\'s', null).
            var command = new System.Text.StringBuilder();
            command.Append(scriptName)
                .Append("(");

            // A separator precedes every argument but the first. The output goes only to the log.
            var argumentWritten = false;
            foreach (var arg in args)
            {
                if (argumentWritten)
                {
                    command.Append(", ");
                }
                argumentWritten = true;
                if (arg == null)
                {
                    command.Append("null");
                }
                else
                {
                    command.Append("\'");
                    command.Append(arg.ToString().Replace("\'", "\\\'"));
                    command.Append("\'");
                }
            }

            command.Append(")");
            Log.WriteLine(Severity.Verbose, "Executing script: {0}", command.ToString());
        }

        //--------------------------------------------------------------
        public void ExecuteScript(string script, params object[] args)
        {
            // The queue doubles as the lock object, so starting the thread, enqueueing and
            // FlushScriptQueue never interleave.
            lock(mScriptQueue)
            {
                if (mScriptThread == null)
                {
                    mScriptThread = new System.Threading.Thread(new ThreadStart(ScriptProcessorThread));
                    mScriptThread.Name = "Javascript Queue";
                    // A background thread lets the process end even though its loop never returns.
                    mScriptThread.IsBackground = true;
                    mScriptThread.Start();
                }   

                // Queue up the request
                mScriptQueue.Enqueue(new ScriptRequest(script, args));

                // Notify the thread that a new request has been queued
                mScriptSignal.Release();
            }
        }

        //--------------------------------------------------------------
        private void ScriptProcessorThread()
        {
            // Each semaphore release lets one request through, so requests run in the order queued
            // and never two at once.
            while (true)
            {
                // Wait for a request
                mScriptSignal.WaitOne();

                // Wait for the browser to be ready
                while(!CanExecuteScript)
                {
                    // Polls every 10 ms until the page is ready. A request that arrives during a
                    // load waits here and holds back every later request.
                    Thread.Sleep(10);
                }

                // Pop the next request
                ScriptRequest request = null;
                // The queue may be empty even after a signal, because FlushScriptQueue removes
                // requests without taking back their semaphore counts. The null check below
                // absorbs those extra wake-ups.
                lock (mScriptQueue)
                {
                    if (mScriptQueue.Count > 0)
                    {
                        request = mScriptQueue.Dequeue();
                    }
                }

                // Execute the script if the request is valid
                if (request != null)
                {
                    // Runs on this background thread, not on the UI thread.
                    request.Execute(Browser);
                }
            }
        }

        //--------------------------------------------------------------
        private void FlushScriptQueue()
        {
            // Drops queued requests that have not started yet. The worker then wakes once for each
            // dropped request and finds nothing to run.
            lock (mScriptQueue)
            {
                mScriptQueue.Clear();
            }
        }

        //--------------------------------------------------------------
        private Queue<ScriptRequest> mScriptQueue = new Queue<ScriptRequest>();
        /// <summary>
        /// Counts queued requests for the worker; the initial count of 0 makes it wait until the
        /// first ExecuteScript.
        /// </summary>
        private Semaphore mScriptSignal = new Semaphore(0, int.MaxValue);

        //--------------------------------------------------------------
        public MainWindow() : this(null) { }

        //--------------------------------------------------------------
        private readonly HashSet<string> mValidDomains = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Guards mConfiguration.
        /// </summary>
        private readonly object mConfigurationLock = new object();
        /// <summary>
        /// Auto-reset: set by each Configuration assignment and consumed by one WaitAny in
        /// PackageUpdateThread.
        /// </summary>
        private readonly AutoResetEvent mConfigurationChanged = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once set it stays set and still ends PackageUpdateThread when another
        /// event is picked first.
        /// </summary>
        private readonly ManualResetEvent mApplicationExiting = new ManualResetEvent(false);
        /// <summary>
        /// Set by SignalRequery, which is called from the timer, LoadDirectory and ReloadUI.
        /// </summary>
        private readonly AutoResetEvent mRequeryEvent = new AutoResetEvent(false);
        /// <summary>
        /// Cancelled on exit; its token is passed to ArtifactTracker.ProcessArtifact in
        /// UpdateOrRepair.
        /// </summary>
        private readonly CancellationTokenSource mUpdateCancellationToken = new CancellationTokenSource();
        /// <summary>
        /// Serialises package checks, updates, clearing of local artifacts and access to
        /// mFoundVersions.
        /// </summary>
        private readonly object mUpdateLockObject = new object();
        /// <summary>
        /// 30 * 60 = 1800 seconds. The timer multiplies this by 1000 to get 1,800,000 ms, one check
        /// every half hour.
        /// </summary>
        private static readonly int DefaultQueryFrequencySeconds = 30 * 60;
        /// <summary>
        /// Pending install or update actions keyed by package name, or by context\name when a
        /// context is given; keys are compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, ContentAction_InstallUpdate> mFoundVersions = new Dictionary<string, ContentAction_InstallUpdate>(StringComparer.InvariantCultureIgnoreCase);

        //--------------------------------------------------------------
        public MainWindow(string path)
        {
            // InitializeComponent must run first, since InitializeChromium configures the Browser
            // element it creates.
            InitializeComponent();

            Icon = Melnoro.UI.IconHelper.CloneAsImageSource(Melnoro.UI.IconHelper.GetApplicationIcon());

            ConfigurationStorage.Get();
            ProcessMonitoring.InitializeProcessMonitoring();

            // InitializeChromium logs its own exceptions, so construction continues even if the
            // browser setup fails.
            InitializeChromium();

            UIDirectory = (string.IsNullOrEmpty(path) ||
                          !Directory.Exists(path))
                ? GetLocalUIDirectory()
                : path;

            // Records EndSession as the close reason when Windows ends the session.
            System.Windows.Application.Current.SessionEnding += Current_SessionEnding;
        }

        //--------------------------------------------------------------
        private void Current_SessionEnding(object sender, System.Windows.SessionEndingCancelEventArgs e)
        {
            // Keeps any reason already set, so an earlier Close(reason) is not overwritten.
            mCloseReason = mCloseReason.HasValue ? mCloseReason : CloseReason.EndSession;
        }

        //--------------------------------------------------------------
        private void UI_Loaded(object sender, RoutedEventArgs e)
        {
            // Loading waits for the Loaded event so the window and browser exist before the first
            // navigation.
            LoadDirectory(UIDirectory);
        }

        //--------------------------------------------------------------
        private void UI_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Ignored when the size is unchanged or the window is minimized.
            if (e.PreviousSize == e.NewSize || WindowState == System.Windows.WindowState.Minimized)
            {
                return;
            }

            // Recentres the window on the primary screen after each resize. A 1280-wide window on
            // a 1920-wide screen gets Left = (1920 - 1280) / 2 = 320, and a window larger than the
            // screen gets a negative offset.
            var width = System.Windows.SystemParameters.PrimaryScreenWidth;
            var height = System.Windows.SystemParameters.PrimaryScreenHeight;
            Left = (width - e.NewSize.Width) / 2;
            Top = (height - e.NewSize.Height) / 2;
        }

        //--------------------------------------------------------------
        private void UI_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Alt+F4 arrives as Key.System with the real key in SystemKey. Marking it handled and
            // closing with AltF4 makes sure the close carries that reason.
            if (e.Key == Key.System && e.SystemKey == Key.F4)
            {
                e.Handled = true;
                Close(CloseReason.AltF4);
            }
        }

        //--------------------------------------------------------------
        internal void Close(CloseReason reason)
        {
            // Set before Close so UI_Closing reports this reason.
            mCloseReason = reason;
            Close();
        }

        //--------------------------------------------------------------
        private void UI_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops the package thread and cancels running updates before the telemetry is sent.
            SignalApplicationExiting();

            // Unknown covers closes that set no reason.
            mCloseReason = mCloseReason.HasValue ? mCloseReason : CloseReason.Unknown;
            Patcher.Telemetry("patcher_closing", new KeyedEntry("reason", mCloseReason.Value.ToString()));
        }

        //--------------------------------------------------------------
        public void Dispose()
        {
            // Patcher.ShuttingDown is also called from SignalApplicationExiting when the window
            // closes.
            Patcher.ShuttingDown();

            DisposeChromium();
        }

        //--------------------------------------------------------------
        public void StartMove()
        {
            // DragMove must run on the UI thread while the mouse button is down. It returns when
            // the button is released, and then the previous override cursor is restored.
            this.MarshalAsync(() =>
            {
                Cursor previousCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Hand;
                DragMove();
                Mouse.OverrideCursor = previousCursor;
            });
        }

        //--------------------------------------------------------------
        public void ReportProgress(string progressType, long completed, long total, double speed, TimeSpan estimatedTimeRemaining)
        {
            // The page gets every update through the script queue, and the taskbar button is
            // updated on the UI thread alongside it.
            ExecuteScript("patcherReportProgress", progressType, completed, total, speed, estimatedTimeRemaining);
            this.MarshalAsync(() =>
            {
                // Any exception from the taskbar calls is swallowed, so a failure only leaves the
                // taskbar unchanged.
                try
                {
                    // Don't use last error here - it doesn't seem to always work
                    var info = new WindowInteropHelper(this);
                    if (info != null)
                    {
                        // When completed equals total, including 0 of 0, the bar is filled to 1 of
                        // 1 and then removed. Otherwise it shows completed of total, so 250 of
                        // 1000 shows a quarter.
                        if (completed == total)
                        {
                            TaskbarList.SetProgressValue(info.Handle, 1, 1);
                            TaskbarList.SetProgressState(info.Handle, TaskbarProgressFlag.NoProgress);
                        }
                        else
                        {
                            TaskbarList.SetProgressState(info.Handle, TaskbarProgressFlag.Normal);
                            TaskbarList.SetProgressValue(info.Handle, (ulong)completed, (ulong)total);
                        }
                    }
                }
                catch
                {
                }
            });
        }

        //--------------------------------------------------------------
        internal UIConfiguration Configuration
        {
            // Any assignment, even null or the same object, signals mConfigurationChanged and
            // wakes PackageUpdateThread.
            get { lock (mConfigurationLock) { return mConfiguration; } }
            private set { lock (mConfigurationLock) { mConfiguration = value; mConfigurationChanged.Set(); }}
        }

        //--------------------------------------------------------------
        public string UIDirectory { get; private set; }

        //--------------------------------------------------------------
        public static string GetLocalUIDirectory()
        {
            // Used as the default UIDirectory and by ReloadUI; Storage.GetLocation resolves it the
            // same way as a folder path.
            return "artifact://PatcherUI/";
        }

        //--------------------------------------------------------------
        public void InitializeChromium()
        {
            try
            {
                mControls = new PatcherControls();

                Browser.BrowserSettings.FileAccessFromFileUrls = CefState.Enabled;
                Browser.BrowserSettings.JavascriptAccessClipboard = CefState.Disabled;
                // RequestHandler is not set here; LoadDirectory assigns it before each load.
                Browser.LoadHandler = this;
                Browser.MenuHandler = this;
                Browser.LifeSpanHandler = this;
                Browser.StatusMessage += Browser_StatusMessage;
                Browser.ConsoleMessage += Browser_ConsoleMessage;
                Browser.LoadError += Browser_LoadError;
                Browser.TitleChanged += Browser_TitleChanged;

                // Page script reaches mControls through a global named patcher.
                Browser.RegisterAsyncJsObject("patcher", mControls, null);

                Browser.IsBrowserInitializedChanged += Browser_IsBrowserInitializedChanged;

            }
            catch (Exception e)
            {
                Log.WriteException(e);
            }
        }

        //--------------------------------------------------------------
        public void DisposeChromium()
        {
            // Setting the field to null after Dispose makes a second call do nothing.
            if (mControls != null)
            {
                mControls.Dispose();
                mControls = null;
            }
        }

        //--------------------------------------------------------------
        private void Browser_TitleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Only real titles replace the window title. An empty title, or one that is itself an
            // absolute URI, keeps the previous one.
            var title = e.NewValue.ToString();
            if (!string.IsNullOrEmpty(title) &&
                !Uri.IsWellFormedUriString(title, UriKind.Absolute))
            {
                Title = title;
            }
        }

        //--------------------------------------------------------------
        private void Browser_LoadError(object sender, LoadErrorEventArgs e)
        {
            // Also reached through OnLoadError.
            Log.WriteLine(Severity.Error, "Failed to load '{0}'. Error ({1}): {2}", e.FailedUrl, e.ErrorCode, e.ErrorText);
        }

        //--------------------------------------------------------------
        private void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            // Page console output is written at Info level, indented, with its source and line.
            if (!string.IsNullOrEmpty(e.Message))
            {
                Log.WriteLine(Severity.Info, "    {0}({1}) : {2}", e.Source, e.Line, e.Message);
            }
        }

        //--------------------------------------------------------------
        private void Browser_StatusMessage(object sender, StatusMessageEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Value))
            {
                Log.WriteLine(Severity.Verbose, "Browser Status Message: '{0}'", e.Value);
            }
        }

        //--------------------------------------------------------------
        private void Browser_IsBrowserInitializedChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {

        }

        //--------------------------------------------------------------
        public void LoadDirectory(string path)
        {
            try
            {
                // Kept in its own try so a failure here is logged and the load still goes ahead.
                Browser.RequestHandler = this;
            }
            catch (Exception exception)
            {
                Log.WriteException(exception);
            }

            try
            {
                var storage = Storage.GetLocation(path);
                UIConfiguration configuration = null;
                var configPath = storage.Combine(path, "configuration.json");
                // Without configuration.json the page can still load if index.html exists, but the
                // configuration is then null, which stops periodic package checks. If neither file
                // exists, the method returns with configuration, page and whitelist left as they
                // were.
                if (storage.Exists(configPath))
                {
                    var contents = storage.ReadAllText(configPath);
                    configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<UIConfiguration>(contents);
                }
                else
                {
                    Log.WriteLine(Severity.Warn, "A 'configuration.json' file was not found in '{0}'.", path);
                    if (!storage.Exists(path, "index.html"))
                    {
                        Log.WriteLine(Severity.Error, "A 'index.html' file was not found in '{0}'.", path);
                        return;
                    }
                }

                if (configuration != null)
                {
                    if (configuration.WindowDimensions != null &&
                        configuration.WindowDimensions.Length == 2)
                    {
                        // WindowDimensions holds width then height, and the Debug element's width
                        // is added to the width. With [800, 600] and a 0-wide Debug element the
                        // window is 800 by 600; arrays of any other length leave the size alone.
                        Width = configuration.WindowDimensions[0] + Debug.ActualWidth;
                        Height = configuration.WindowDimensions[1];
                    }

                    // The whitelist is replaced only when the configuration supplies one.
                    // Otherwise the previous entries stay in effect. IsPageAllowed reads it on
                    // the browser's threads, under the same lock.
                    if (configuration.DomainWhitelist != null)
                    {
                        lock (mValidDomains)
                        {
                            mValidDomains.Clear();
                            mValidDomains.AddRange(configuration.DomainWhitelist);
                        }
                    }
                }

                // Assigned even when null; the assignment signals the package thread.
                Configuration = configuration;

                // Queued calls were meant for the page being replaced.
                FlushScriptQueue();

                // If the current address is an artifact file, that page is reloaded in place,
                // bypassing the cache. Otherwise the new folder's index.html is loaded.
                var refreshPage = !string.IsNullOrEmpty(Browser.Address);
                if (refreshPage &&
                    ArtifactTracker.GetArtifactFile(Browser.Address) != null)
                {
                    Browser.Reload(true);
                }
                else
                {
                    Browser.Load(storage.Combine(path, "index.html"));
                }
                UIDirectory = path;

                // Cancels pending install actions from the previous configuration, starts the
                // package thread on first use, and asks it to check again at once.
                ClearFoundVersions();
                SignalRequery(null);
            }
            catch (Exception e)
            {
                Log.WriteException(e);
            }
        }

        //--------------------------------------------------------------
        public void RefreshPage()
        {
            // Reloads from the folder last loaded; does nothing before the first load.
            if (!string.IsNullOrEmpty(UIDirectory))
            {
                LoadDirectory(UIDirectory);
            }
        }

        //--------------------------------------------------------------
        public bool IsPageAllowed(string url)
        {
            // new Uri throws for relative or malformed URLs, so callers must pass absolute ones.
            var uri = new Uri(url);
            var domain = uri.GetComponents(UriComponents.Host, UriFormat.Unescaped);
            var scheme = uri.GetComponents(UriComponents.Scheme, UriFormat.Unescaped);
            
            // No whitelist - everything is valid
            // Whitelisted url scheme - everything is valid
            // Whitelisted exact domain - everything is valid
            // Whitelisted wildcared domain - looks for endsWith matching of domain
            lock (mValidDomains)
            {
                // Matching ignores case, and any scheme served by SchemeHandlerFactory passes
                // whatever its host. With *.example.org listed, a.example.org passes by the
                // .example.org suffix and example.org passes by the Substring(2) check.
                // badexample.org fails because the suffix includes the dot.
                var result = mValidDomains.Count == 0
                                || QuaraDex.CefSchemeHandlers.SchemeHandlerFactory.SupportsScheme(scheme)
                                || mValidDomains.Contains(domain)
                                || mValidDomains.Any(d => d[0] == '*' && d[1] == '.' &&
                                                          (domain.EndsWith(d.Substring(1), StringComparison.InvariantCultureIgnoreCase) ||
                                                           domain.Equals(d.Substring(2), StringComparison.InvariantCultureIgnoreCase)));
                return result;
            }
        }

        //--------------------------------------------------------------
        public void OnLoadingStateChange(IWebBrowser browserControl, LoadingStateChangedEventArgs loadingStateChangedArgs)
        {
            this.Marshal(() =>
            {
                // The flag is written on the UI thread and read by ScriptProcessorThread through
                // CanExecuteScript.
                mIsLoading = loadingStateChangedArgs.IsLoading;
            });
        }

        //--------------------------------------------------------------
        public void OnFrameLoadStart(IWebBrowser browserControl, FrameLoadStartEventArgs frameLoadStartArgs)
        {
        }

        //--------------------------------------------------------------
        public void OnFrameLoadEnd(IWebBrowser browserControl, FrameLoadEndEventArgs frameLoadEndArgs)
        {
        }

        //--------------------------------------------------------------
        public void OnLoadError(IWebBrowser browserControl, LoadErrorEventArgs loadErrorArgs)
        {
            Browser_LoadError(browserControl, loadErrorArgs);
        }

        //--------------------------------------------------------------
        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Emptying the model leaves no items, so no context menu appears.
            model.Clear();
        }

        //--------------------------------------------------------------
        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        //--------------------------------------------------------------
        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        //--------------------------------------------------------------
        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // Cancels any menu the browser would otherwise run.
            callback.Cancel();
            return false;
        }

        //--------------------------------------------------------------
        private void ClearFoundVersions()
        {
            // Resets allowed action priorities, then cancels every pending install action.
            ContentActions.ClearAllowedActionPriorities();
            lock(mUpdateLockObject)
            {
                // Cancels from a copied array, so entries removed from mFoundVersions while
                // cancelling do not disturb the loop.
                mFoundVersions.Select(foundVersion => foundVersion.Value)
                    .ToArray()
                    .ForEach(foundVersion =>
                    {
                        foundVersion.InternalCancel();
                    });
                mFoundVersions.Clear();
            }
            // Starts the package thread only on the first call.
            InitializePackageUpdates();
        }

        //--------------------------------------------------------------
        private Thread mPackageQueryThread = null;

        //--------------------------------------------------------------
        private void InitializePackageUpdates()
        {
            // A later call finds the thread already set and does nothing.
            if (mPackageQueryThread == null)
            {
                mPackageQueryThread = new Thread(PackageUpdateThread);
                mPackageQueryThread.Name = "Package Update Thread";
                mPackageQueryThread.IsBackground = true;
                mPackageQueryThread.Start();
            }
        }

        //--------------------------------------------------------------
        private void SignalApplicationExiting()
        {
            // The patcher is notified, then the package thread is woken to exit, then any running
            // ProcessArtifact is cancelled through the token.
            Patcher.ShuttingDown();
            mApplicationExiting.Set();
            mUpdateCancellationToken.Cancel();
        }

        //--------------------------------------------------------------
        private void SignalRequery(object arg)
        {
            // The unused argument matches TimerCallback, so the same method serves as the timer
            // callback.
            mRequeryEvent.Set();
        }

        //--------------------------------------------------------------
        private void PackageUpdateThread()
        {
            var exiting = false;
            // Waits until ProcessMonitoring finishes initialising before the first check.
            ProcessMonitoring.WaitForInitializationComplete();

            // A due time of 0 fires a first requery at once; after that the timer fires every
            // 1,800,000 ms.
            using (var timer = new Timer(SignalRequery, null, 0, DefaultQueryFrequencySeconds * 1000))
            {
                var waitHandles = new WaitHandle[] { mRequeryEvent, mConfigurationChanged, mApplicationExiting };

                while (!exiting)
                {
                    // WaitAny returns the lowest signalled index, so a pending requery or
                    // configuration change is handled before the exit event. Because the exit
                    // event is manual-reset, it is still seen on the next pass.
                    var index = WaitHandle.WaitAny(waitHandles);

                    // Check for a bad index value
                    if (index < 0 || index >= waitHandles.Length)
                    {
                        Log.WriteLine(Severity.Error, "Waiting for the events resulted in the out of range index value of {0}.", index);
                        Thread.Sleep(1000); // Wait a couple seconds so we don't slam the system.
                        continue;
                    }

                    // Check for shutdown event
                    var waitEvent = waitHandles[index] as EventWaitHandle;
                    if (waitEvent == mApplicationExiting)
                    {
                        exiting = true;
                        break;
                    }

                    // Check the configuration
                    var configuration = Configuration;
                    // With no configuration the timer stops. The next Configuration assignment
                    // wakes this loop, and the mConfigurationChanged branch below restarts the
                    // timer with a full half-hour delay.
                    if (configuration == null)
                    {
                        timer.Change(Timeout.Infinite, Timeout.Infinite);
                        continue;
                    }

                    // Check if the configuration changed
                    if (waitEvent == mConfigurationChanged)
                    {
                        // When the config is updated, set the timer
                        timer.Change(DefaultQueryFrequencySeconds * 1000, DefaultQueryFrequencySeconds * 1000);
                    }

                    // Update the configuration
                    ProcessConfiguration(configuration, PackageOperation.Check);
                }
            }
        }

        //--------------------------------------------------------------
        private string GetArtifactInfo(ArtifactName name)
        {
            // A null name gives "not present", and a missing changelist or build date shows as
            // <unknown>, for example "version '123' on '<unknown>'".
            if (name != null)
            {
                return string.Format("version '{0}' on '{1}'", 
                                        name.Changelist.HasValue ? name.Changelist.Value.ToString() : "<unknown>",
                                        name.BuildDate.HasValue ? name.BuildDate.Value.ToString() : "<unknown>");
            }
            return "not present";
        }

        //--------------------------------------------------------------
        private void ProcessConfiguration(UIConfiguration configuration, PackageOperation operation, string title = null)
        {
            // Background checks give up when the lock is busy and wait for the next signal; other
            // operations block until the lock is free.
            if (operation == PackageOperation.Check)
            {
                // Try to enter the lock object or return when we're busy - we'll just do the work next time around.
                if (!System.Threading.Monitor.TryEnter(mUpdateLockObject))
                {
                    return;
                }
            }
            else
            {
                System.Threading.Monitor.Enter(mUpdateLockObject);
            }

            try
            {
                // Entering again is allowed because Monitor locks are reentrant. The finally block
                // releases the outer entry taken above, and the early return below also passes
                // through it.
                lock (mUpdateLockObject)
                {
                    // With no default packages nothing is checked, not even the built-in Patcher
                    // entry.
                    if (configuration == null ||
                    configuration.DefaultPackages == null ||
                    configuration.DefaultPackages.Count == 0)
                    {
                    return;
                    }

                    // The built-in Patcher entry is appended with an override kind of Patcher, and
                    // all entries are sorted by Kind. When App.Get.DisablePatcherUpdates is set,
                    // only Game-kind packages remain.
                    var packages = configuration.DefaultPackages
                        .Concat(new[] { new KeyValuePair<string, PackageLocation>("Patcher", new PackageLocation
                        {
                            Location = "https://cdn.patcher.example/Game/Production/PatcherCode/package.json",
                            OverrideKind = ArtifactKind.Patcher,
                        }) })
                        .OrderBy(pair => pair.Value.Kind)
                        .Where( loc => !App.Get.DisablePatcherUpdates || loc.Value.Kind == ArtifactKind.Game )
                        .ToArray();

                    foreach (var package in packages)
                    {
                        if (!string.IsNullOrEmpty(package.Value.Location))
                        {
                            // An empty title checks every package; otherwise only the package
                            // whose key matches it, ignoring case.
                            if (string.IsNullOrEmpty(title) ||
                                title.Equals(package.Key, StringComparison.InvariantCultureIgnoreCase))
                            {
                                var info = ArtifactTracker.GetInfo(package.Key);
                                // A package with a process running in its install folder is
                                // skipped this round.
                                if (info != null &&
                                    info.AreProcessesRunning)
                                {
                                    Log.WriteLine(Severity.Verbose, "Skipping checking for an update to '{0}' as a process is running in its directory.", package.Key);
                                    continue;
                                }

                                CheckPackage(package.Key, configuration.ConfigurationContext, package.Value, operation);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(Severity.Error, "Unknown error while processing packages...");
                Log.WriteException(e);
            }
            finally
            {
                System.Threading.Monitor.Exit(mUpdateLockObject);
            }
        }

        //--------------------------------------------------------------
        internal void ClearAllPackages()
        {
            // Runs off the caller's thread. The lock keeps checks and updates out while local
            // artifacts for every configured package are removed, and ReloadUI runs after the lock
            // is released.
            Task.Run(() =>
            {
                lock (mUpdateLockObject)
                {
                    HideUIWhileSwitching();
                    ArtifactTracker.ClearLocalArtifacts(Configuration.DefaultPackages.Keys);
                }
                ReloadUI();
            });
        }

        //--------------------------------------------------------------
        private void HideUIWhileSwitching()
        {
            // Queued scripts are dropped so none reach the page while it is hidden and replaced.
            FlushScriptQueue();
            this.MarshalAsync(() =>
            {
                Browser.Visibility = System.Windows.Visibility.Hidden;
            });
        }

        //--------------------------------------------------------------
        private void ReloadUI()
        {
            this.MarshalAsync(() =>
            {
                // Always loads the built-in artifact UI location rather than the current
                // UIDirectory, then requests a fresh check and shows the browser again.
                LoadDirectory(MainWindow.GetLocalUIDirectory());
                SignalRequery(null);
                Browser.Visibility = System.Windows.Visibility.Visible;
            });
        }

        //--------------------------------------------------------------
        internal void UpdateOrRepair(string name, string context, ArtifactName current, Artifact remote, ArtifactKind kind, PackageOperation operation)
        {
            lock (mUpdateLockObject)
            {
                // Equal current and remote versions mean a repair; anything else is logged as an
                // update, including a first install where current is null.
                var type = (current != null && current.Equals(remote)) ? "Repairing" : "Updating";
                Log.WriteLine("{0} '{1}' from {2} to {3}", type, name, GetArtifactInfo(current), GetArtifactInfo(remote));

                // Cache off the original filesystem so we can clean up after ourselves
                var originalStorage = remote.IOLocation as WebStorage;

                // Buffer the downloaded content first to avoid a file handle lock while it is running
                var downloadPath = (originalStorage == null) ?
                    null :
                    (string.IsNullOrEmpty(context) ? 
                        System.IO.Path.Combine(Constants.ContentDirectory, "!download!", name) : 
                        System.IO.Path.Combine(Constants.ContentDirectory, "!download!", context, name));

                // If this is a remote location, set the download directory
                if (originalStorage != null)
                {
                    // Try to delete the output directory to clear the file handle locks
                    try
                    {
                        // Only remote web packages get a download folder. Name Game with context
                        // Live gives ContentDirectory\!download!\Live\Game, and with no context
                        // ContentDirectory\!download!\Game. Leftovers are deleted first, and a
                        // failure only logs a warning.
                        if (Directory.Exists(downloadPath))
                        {
                            Directory.Delete(downloadPath, true);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(Severity.Warn, "Couldn't clear the download directory '{0}'. It appears files are in use: {1}", downloadPath, e.Message);
                    }

                    // Downloads for this remote go into the folder computed above.
                    originalStorage.SetDownloadDirectory(downloadPath);
                }

                // Set by the completion callback and read right after ProcessArtifact returns, so
                // the reload below happens only if the callback has run by then.
                var reloadUI = false;
                ArtifactTracker.ProcessArtifact(name, context, current, remote, operation, kind, mUpdateCancellationToken.Token, 
                    (success) =>
                    {
                        if (success)
                        {
                            // A UI update hides the browser now and reloads it once processing
                            // returns.
                            if (kind == ArtifactKind.UI)
                            {
                                HideUIWhileSwitching();
                                reloadUI = true;
                            }
                            else if (kind == ArtifactKind.Patcher)
                            {
                                // A patcher update passes the new install folder to SelfUpdate,
                                // then closes the window through Marshal with reason SelfUpdate.
                                SelfUpdate.UpdateTo(ArtifactTracker.GetInstallDirectory(kind, name, remote));

                                this.Marshal(() => Close(CloseReason.SelfUpdate));
                            }
                        }
                    });

                if (reloadUI)
                {
                    ReloadUI();
                }

                // Clean up the previously-downloaded remote package
                if (originalStorage != null &&
                    System.IO.Directory.Exists(downloadPath))
                {
                    // Make sure we've freed up the file stream first
                    remote.DetachAll();
                    // Try to delete the output directory to clear the file handle locks
                    try
                    {
                        // DetachAll above releases the artifact's open streams first, so this
                        // delete can succeed; a failure is logged, not thrown.
                        System.IO.Directory.Delete(downloadPath, true);
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(Severity.Warn, "Couldn't clear the download directory '{0}' after update. It appears files are in use: {1}", downloadPath, e.Message);
                    }
                }

                // Logged again in the past tense, whether or not the callback reported success.
                type = (current != null && current.Equals(remote)) ? "Repaired" : "Updated";
                Log.WriteLine("{0} '{1}' from {2} to {3}", type, name, GetArtifactInfo(current), GetArtifactInfo(remote));
            }
        }

        //--------------------------------------------------------------
        private static void CleanFilesPostUpdate(string name, PackageLocation package)
        {
            // With no patterns there is nothing to clean.
            if (package.FilesToCleanOnUpdate == null ||
                package.FilesToCleanOnUpdate.Length == 0)
            {
                return;
            }

            try
            {
                var info = ArtifactTracker.GetInfo(name);
                if (info != null)
                {
                    // Patterns can use %ARTIFACT_PATH% for the package's install folder; the
                    // variable is set for this process only. If the package is not tracked, the
                    // variable is left unset and the pattern stays as written.
                    System.Environment.SetEnvironmentVariable("ARTIFACT_PATH", info.InstallPath);
                }
                foreach (var cleanPattern in package.FilesToCleanOnUpdate)
                {
                    string expandedPath = null;
                    try
                    {
                        expandedPath = System.Environment.ExpandEnvironmentVariables(cleanPattern);
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(Severity.Error, "Failed to expand the path '{0}' for cleanup post-update.", cleanPattern);
                        Log.WriteException(e);
                        continue;
                    }
                    if (!string.IsNullOrEmpty(expandedPath))
                    {
                        try
                        {
                            // Only existing files are deleted, so a pattern naming a folder or a
                            // missing file is skipped. Each failure is logged and the loop moves
                            // on to the next pattern.
                            if (System.IO.File.Exists(expandedPath))
                            {
                                System.IO.File.Delete(expandedPath);
                                Log.WriteLine("Post-update cleanup: '{0}' deleted.", expandedPath);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteLine(Severity.Error, "Failed to clean up the file at '{0}' after post-update.", expandedPath);
                            Log.WriteException(e);
                        }
                    }
                }
            }
            finally
            {
                // Setting null removes the variable again, even after an exception.
                System.Environment.SetEnvironmentVariable("ARTIFACT_PATH", null);
            }
        }

        //--------------------------------------------------------------
        private void CheckPackage(string name, string context, PackageLocation package, PackageOperation operation)
        {
            if (string.IsNullOrEmpty(package.Location))
            {
                Log.WriteLine(Severity.Warn, "The default package '{0}' has no location specified.", name);
                return;
            }

            Log.WriteLine(Severity.Verbose, "Checking for update of package: '{0}'", name);

            // Lookup the remote artifact
            try
            {
                // Only the first resolved path is used; an empty result throws and is logged by
                // the catch below.
                var path = PackageDetails.GetResolvedPaths(package.Location).First();
                var remote = Artifact.LoadFrom(path);
                if (remote == null)
                {
                    Log.WriteLine(Severity.Error, "A package could not be loaded from: '{0}'", path);
                    return;
                }

                // Lookup the current version
                ArtifactName current = null;

                // For the patcher the running build is the baseline, and only a strictly newer
                // remote goes further.
                if (package.Kind == ArtifactKind.Patcher)
                {
                    // For the patcher, prefer the currently executing version
                    current = Constants.PatcherFullName;

                    // Compare the remote to the current version
                    if (remote.CompareTo(current) <= 0)
                    {
                        Log.WriteLine("The current build of '{0}' is up to date at {1}", name, GetArtifactInfo(current));
                        return;
                    }
                }
                else 
                {
                    // Other packages are compared with their tracked install. An equal remote
                    // counts as up to date unless a repair was requested.
                    current = ArtifactTracker.Get(name);
                    if (current != null && 
                        current.Equals(remote) &&
                        operation != PackageOperation.Repair)
                    {
                        Log.WriteLine("The current build of '{0}' is up to date at {1}", name, GetArtifactInfo(current));
                        // Clears patch paths for the install folder of the up-to-date version.
                        ArtifactTracker.RemovePatchPaths(ArtifactTracker.GetInstallDirectory(package.Kind, name, current));

                        var info = ArtifactTracker.GetInfo(name);
                        // A tracked package marked RequiresRepair with a known remote location
                        // gets one repair action, unless an action named repair already exists.
                        // Finishing it runs the post-update cleanup.
                        if (info != null &&
                            info.State == LocalArtifactState.RequiresRepair &&
                            !string.IsNullOrEmpty(info.RemoteLocation))
                        {
                            var action = ContentActions.Find(name, "repair");
                            if (action == null)
                            {
                                var repairAction = new ContentAction_Repair(name, "repair", info, true);
                                repairAction.OnComplete += (_) =>
                                {
                                    CleanFilesPostUpdate(name, package);
                                };
                                ContentActions.Add(repairAction);
                            }
                        }
                        return;
                    }
                }

                // Check for patch file
                if (operation == PackageOperation.Check)
                {
                    // Only background checks record actions; Update and Repair operations stop
                    // after the comparison above.
                    ContentAction_InstallUpdate foundVersion = null;
                    // For example, context Live and name Game give the key Live\Game.
                    var key = string.IsNullOrEmpty(context) ? name : System.IO.Path.Combine(context, name);
                    // A new remote build creates an action, named install when nothing is tracked
                    // and update otherwise. An existing action is retargeted to a different
                    // remote, and one already targeting this remote is left alone.
                    if (!mFoundVersions.TryGetValue(key, out foundVersion) ||
                        !foundVersion.TargetName.Equals(remote))
                    {
                        // Update the found update
                        if (foundVersion == null)
                        {
                            var install = new ContentAction_InstallUpdate(name, (current == null) ? "install" : "update", current, remote, package.Kind);
                            // On completion the cleanup runs and the key is removed under the
                            // update lock, so the next check can register a new action.
                            install.OnComplete = (_) =>
                            {
                                CleanFilesPostUpdate(name, package);
                                lock(mUpdateLockObject)
                                {
                                    mFoundVersions.Remove(key);
                                }
                            };
                            mFoundVersions[key] = install;
                            ContentActions.Add(install);
                        }
                        else
                        {
                            foundVersion.TargetArtifact = remote;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteLine(Severity.Error, "Failed to retrieve the package information for '{0}'", name);
                Log.WriteException(e);
            }
        }

        //--------------------------------------------------------------
        public bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            // Only logs the challenge details.
            Log.WriteLine(Severity.Diagnostic, "Cef.GetAuthCredentials: Host='{0}', Port={1}, Realm='{2}', Scheme='{3}'", host, port, realm, scheme);
            return true;
        }

        //--------------------------------------------------------------
        public IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            // Returning null lets responses pass through unfiltered.
            Log.WriteLine(Severity.Diagnostic, "Cef.GetResourceResponseFilter: Url='{0}'", request.Url);
            return null;
        }

        //--------------------------------------------------------------
        private static string mBrowseAttemptUrl = null;
        /// <summary>
        /// mBrowseAttemptUrl is static and holds the last URL sent to the system browser, so
        /// OnBeforeResourceLoad can cancel that one load. In OnBeforeBrowse, returning true cancels
        /// the navigation.
        /// </summary>
        public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect)
        {
            // Don't allow forward or back
            if (request.TransitionType == (TransitionType.ForwardBack | TransitionType.Explicit))
            {
                // Only the exact ForwardBack | Explicit combination is blocked.
                Log.WriteLine(Severity.Diagnostic, "Cef.OnBeforeBrowse: forward and back are disabled.");
                return true;
            }

            // Check the url is valid
            var pageAllowed = IsPageAllowed(request.Url);

            // Allow externally opening
            if ((frame == null || !string.IsNullOrEmpty(frame.Url) || browser.IsPopup) &&
                    request.Url.StartsWith("http"))
            {
                // Applies to http and https URLs, since both start with "http", when there is no
                // frame, the frame already shows a page, or the browser is a popup. The first load
                // into an empty frame stays in the browser. This navigation is not cancelled here;
                // its first resource load is cancelled instead.
                Log.WriteLine(Severity.Diagnostic, "Cef.OnBeforeBrowse: opening in a new browser: '{0}'", request.Url);
                mBrowseAttemptUrl = request.Url;
                Run.Execute(null, request.Url, ProcessFlags.Url);
                return false;
            }

            // Every navigation that reaches this point clears the cache.
            CachingRequestHandler.ClearCache();

            if (pageAllowed && (frame == null || frame.Parent == null))
            {
                // An allowed load into the main frame resets the allowed action priorities.
                ContentActions.ClearAllowedActionPriorities();
            }
            else
            {
                Log.WriteLine(Severity.Diagnostic, "OnBeforeBrowse opening in new frame.");
            }
            
            Log.WriteLine(pageAllowed ? Severity.Diagnostic : Severity.Warn, "Cef.OnBeforeBrowse: {0} Url='{1}'", pageAllowed ? "Allowed" : "Denied", request.Url);
            // Denied URLs are cancelled by returning true.
            return !pageAllowed;
        }

        //--------------------------------------------------------------
        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            // If we attempted to browse off the page, don't load the resource for the site we're browsing to - on devices with slow network this shows white for too long
            if (!string.IsNullOrEmpty(mBrowseAttemptUrl) &&
                request.Url == mBrowseAttemptUrl)
            {
                // One-shot: the stored URL is cleared after its first match.
                Log.WriteLine("Cef.OnBeforeResourceLoad: Denied Url (from browse)='{0}'", request.Url);
                mBrowseAttemptUrl = null;
                if (callback != null)
                {
                    callback.Continue(false);
                }
                return CefReturnValue.Cancel;
            }

            // Check for valid domain requests
            var pageAllowed = IsPageAllowed(request.Url);
            Log.WriteLine(pageAllowed ? Severity.Diagnostic : Severity.Warn, "Cef.OnBeforeResourceLoad: {0} Url='{1}'", pageAllowed ? "Allowed" : "Denied", request.Url);

            if (callback != null)
            {
                // When a callback is given the decision goes through it, and ContinueAsync tells
                // CefSharp to wait for that decision; denied requests return Cancel.
                callback.Continue(pageAllowed);
            }
            if (!pageAllowed)
            {
                return CefReturnValue.Cancel;
            }

            return CefReturnValue.ContinueAsync;
        }

        //--------------------------------------------------------------
        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            // Every certificate error is refused.
            Log.WriteLine(Severity.Error, "Cef.OnCertificateError: Url='{0}'", requestUrl);
            if (callback != null)
            {
                callback.Continue(false);
            }
            return false;
        }

        //--------------------------------------------------------------
        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            Log.WriteLine(Severity.Diagnostic, "Cef.OnOpenUrlFromTab: Url='{0}'", targetUrl);

            // Returning false leaves the default handling in place.
            return false;
        }

        //--------------------------------------------------------------
        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
            Log.WriteLine(Severity.Error, "Cef.OnPluginCrashed: Plugin Path='{0}'", pluginPath);
        }

        //--------------------------------------------------------------
        public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            Uri protocolUri;
            // Only absolute, non-file URLs that pass IsPageAllowed are allowed, and returning true
            // lets the operating system launch the external handler.
            var allowed = Uri.TryCreate(url, UriKind.Absolute, out protocolUri) &&
                          protocolUri.Scheme != Uri.UriSchemeFile &&
                          IsPageAllowed(url);
            Log.WriteLine(allowed ? Severity.Diagnostic : Severity.Warn, "Cef.OnProtocolExecution: {0} Url='{1}'", allowed ? "Allowed" : "Denied", url);
            return allowed;
        }

        //--------------------------------------------------------------
        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            Log.WriteLine(Severity.Diagnostic, "Cef.OnQuotaRequest: Url='{0}'", originUrl);
            if (callback != null)
            {
                // Any requested storage size is granted.
                callback.Continue(true);
            }
            return true;
        }

        //--------------------------------------------------------------
        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
            Log.WriteLine(Severity.Warn, "Cef.OnRenderProcessTerminated: Status='{0}'", status);
        }

        //--------------------------------------------------------------
        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
            Log.WriteLine(Severity.Diagnostic, "Cef.OnRenderViewReady");
        }

        //--------------------------------------------------------------
        public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
            Log.WriteLine(Severity.Diagnostic, "Cef.OnResourceLoadComplete: Url='{0}'", request.Url);
        }

        //--------------------------------------------------------------
        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
        {
            Log.WriteLine(Severity.Diagnostic, "Cef.OnResourceRedirect: Request Url='{0}', New Url='{1}'", request.Url, newUrl);
        }

        //--------------------------------------------------------------
        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            Log.WriteLine(Severity.Diagnostic, "Cef.OnResourceResponse: Code={1}, Url='{0}'", request.Url, response.StatusCode);
            // Returning false leaves the request unchanged.
            return false;
        }

        //--------------------------------------------------------------
        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            Log.WriteLine(Severity.Diagnostic, "Cef.OnSelectClientCertificate: Host='{0}', Port={1}", host, port);

            // Returning false leaves certificate selection to the default handling.
            return false;
        }


    }
}
