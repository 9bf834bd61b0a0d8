#region

using CefSharp;
using QuaraDex.CefSchemeHandlers;
using Melnoro.Core;
using Melnoro.Net;
using Melnoro.UI;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

#endregion

namespace QuaraDex
{
    //--------------------------------------------------------------
    /// <summary>
    /// The launcher's start and the services its parts share: the log, the storages, the browser
    /// and telemetry.
    /// </summary>
    internal static class Patcher
    {
        /// <summary>
        /// The Configuration values that point telemetry at its server; without an end point no
        /// event is sent.
        /// </summary>
        public const string TelemetryEndPointSetting = "TelemetryEndPoint";
        public const string TelemetryTokenSetting = "TelemetryToken";

        private static readonly Lazy<Melnoro.Net.Telemetry> mTelemetry = new Lazy<Melnoro.Net.Telemetry>(CreateTelemetry);
        private static FileLog mFileLog;

        //--------------------------------------------------------------
        /// <summary>
        /// The change number of the running launcher build.
        /// </summary>
        public static uint BuildChangelist
        {
            get { return Constants.PatcherFullName.Changelist.GetValueOrDefault(); }
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Whether the launcher runs from a network share rather than a local drive.
        /// </summary>
        public static bool IsNetwork
        {
            get
            {
                var folder = new Uri(Constants.ExecutableDirectory);
                return folder.IsUnc || new DriveInfo(Path.GetPathRoot(Constants.ExecutableDirectory)).DriveType == DriveType.Network;
            }
        }

        //--------------------------------------------------------------
        /// <summary>
        /// The name of the running launcher build.
        /// </summary>
        public static string DeployedVersion
        {
            get { return Constants.PatcherFullName.BaseName; }
        }

        //--------------------------------------------------------------
        /// <summary>
        /// The program's real start, from SingleInstance in the first instance: sets up the log,
        /// the storages, the browser and telemetry, then runs the application until it ends.
        /// </summary>
        public static void Initialize(string[] args)
        {
            mFileLog = FileLog.Create(Constants.PatcherLog);
            Log.WriteLine("Running {0} (pid={1}) from '{2}' with {3} argument(s).", DeployedVersion, Process.GetCurrentProcess().Id, Constants.ExecutableDirectory, args.Length);

            Storage.RegisterProvider(new WebStorageProvider(Path.Combine(Constants.ContentDirectory, "!download!")));
            Storage.RegisterProvider(new ArtifactStorageProvider());
            Storage.RegisterProvider(new ResourceStorageProvider());

            var settings = new CefSettings();
            settings.LogFile = Constants.ChromiumLog;
            foreach (CefCustomScheme scheme in SchemeHandlerFactory.GetSchemeHandlers)
            {
                settings.RegisterScheme(scheme);
            }

            Cef.Initialize(settings);
            CloudFlareTelemetry.Configure(mTelemetry.Value);

            App.Main();
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Raises the main window above the others, from any thread.
        /// </summary>
        public static void ActivateMainWindow()
        {
            MainWindow window = App.Get?.Window;
            if (window == null)
            {
                return;
            }

            window.Marshal(() =>
            {
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Activate();
            });
        }

        //--------------------------------------------------------------
        /// <summary>
        /// The window's markup uses no shared resources, so there is nothing to merge.
        /// </summary>
        public static void ConfigureResourceDictionary()
        {
        }

        //--------------------------------------------------------------
        /// <summary>
        /// Sends the events still queued and shuts the browser down.
        /// </summary>
        public static void OnExit()
        {
            if (mTelemetry.IsValueCreated)
            {
                mTelemetry.Value?.Flush();
            }

            Cef.Shutdown();
            Log.WriteLine("The patcher has exited.");
        }

        //--------------------------------------------------------------
        public static void Telemetry(string eventName, params KeyedEntry[] entries)
        {
            mTelemetry.Value?.ReportPairs(eventName, entries);
        }

        //--------------------------------------------------------------
        /// <summary>
        /// From now on only events of the main thread are sent.
        /// </summary>
        public static void ShuttingDown()
        {
            if (mTelemetry.IsValueCreated)
            {
                mTelemetry.Value?.ShuttingDown();
            }
        }

        //--------------------------------------------------------------
        private static Melnoro.Net.Telemetry CreateTelemetry()
        {
            Configuration settings = Configuration.Get();
            string endPoint = settings[TelemetryEndPointSetting];
            if (string.IsNullOrEmpty(endPoint))
            {
                Log.WriteLine(Severity.Notice, "No telemetry end point is set ('{0}'), so no events are sent.", TelemetryEndPointSetting);
                return null;
            }

            return new Melnoro.Net.Telemetry(endPoint, settings[TelemetryTokenSetting]);
        }
    }

    //--------------------------------------------------------------
    /// <summary>
    /// Hands the launcher over to a newer build of itself.
    /// </summary>
    internal static class SelfUpdate
    {
        public const string PendingUpdateFileName = "PendingPatcherUpdate.txt";

        //--------------------------------------------------------------
        /// <summary>
        /// Marks the update as pending in the content folder, where PatcherUpdate removes the
        /// mark once it has copied the new build over this one, and starts the new build's
        /// PatcherUpdate with this launcher's folder and executable.
        /// </summary>
        public static void UpdateTo(string newPatcherDirectory)
        {
            File.WriteAllText(Path.Combine(Constants.ContentDirectory, PendingUpdateFileName), newPatcherDirectory);
            string patcherUpdate = Path.Combine(newPatcherDirectory, "PatcherUpdate.exe");
            Log.WriteLine("Updating the patcher from '{0}' with '{1}'.", newPatcherDirectory, patcherUpdate);
            Run.Execute(newPatcherDirectory, patcherUpdate, ProcessFlags.NoCapture, null, Constants.ExecutableDirectory, Environment.ProcessPath);
        }
    }
}
