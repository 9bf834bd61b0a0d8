/*
 * Acts as the bridge between the window's web page and the patcher. Each public method answers a
 * query (locale, versions, install state, configuration) or starts an action (launching,
 * repairing, confirming or cancelling content actions, closing and moving the window), mostly by
 * delegating to the artifact tracker, ContentActions, Patcher and the main window. In the other
 * direction, changes in whether a game's processes are running are pushed to the page through
 * ExecuteScript. The constructor subscribes to a static tracker event, so Dispose must be called
 * to unsubscribe, or the event keeps the instance alive.
 */
namespace QuaraDex.Interop
{
    using Melnoro.Core;
    using Melnoro.Net;
    using Melnoro.UI;
    using ConfigurationStorage = Melnoro.Core.Configuration;
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text.RegularExpressions;

    class PatcherControls :  IDisposable
    {
        /// <summary>
        /// Matches "culture=" or "locale=" followed by characters that are not whitespace or
        /// quotes. With ExplicitCapture, only the named group is captured, so "-x locale=fr-FR -y"
        /// yields "fr-FR".
        /// </summary>
        private static readonly String GetLocaleParamString = @"(culture|locale)=(?<locale>[^\s'""]+)";
        private static readonly Regex GetLocaleParam = new Regex(GetLocaleParamString, RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static MainWindow Window { get { return App.Get.Window; } }
        private ConfigurationStorage mPatcherConfig;
        /// <summary>
        /// This starts at construction time, so a launch within two seconds of creating this object
        /// is also skipped.
        /// </summary>
        private DateTime mLastRunAttempt = DateTime.Now;

        public PatcherControls()
        {
            mPatcherConfig = ConfigurationStorage.Get();
            // The saved setting is read only while the level is still 0, so a level already set
            // elsewhere is not overridden. Only a value that parses as true, ignoring case, turns
            // verbose logging on.
            if (Log.VerboseLevel == 0)
            {
                String verbose = mPatcherConfig["VerboseLogging"];
                Boolean isVerbose;
                if (!String.IsNullOrEmpty(verbose)
                    && Boolean.TryParse(verbose, out isVerbose)
                    && isVerbose)
                {
                    Log.VerboseLevel = 1;
                }
            }

            ArtifactTracker.ProcessesRunningChanged += ArtifactTracker_ProcessesRunningChanged;
        }

        public void Dispose()
        {
            ArtifactTracker.ProcessesRunningChanged -= ArtifactTracker_ProcessesRunningChanged;
        }

        private void ArtifactTracker_ProcessesRunningChanged(String name, Boolean areRunning)
        {
            // Events can arrive before the window exists or after it is gone; they are dropped
            // then.
            if (Window != null)
            {
                Window.ExecuteScript("patcherUpdateGameIsRunning", name, areRunning);
            }
        }

        public String GetSystemLocale()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        public Boolean GetVerboseLogging()
        {
            return Log.VerboseLevel != 0;
        }

        public void SetVerboseLogging(Boolean newValue)
        {
            Log.VerboseLevel = (UInt32)(newValue ? 1 : 0);
            // The value is stored as "True" or "False", which the constructor's Boolean.TryParse
            // reads back.
            mPatcherConfig["VerboseLogging"] = newValue.ToString();
        }

        public Boolean GetGameIsRunning(string name)
        {
            ArtifactInfo ai = ArtifactTracker.GetInfo(name);
            if (ai == null)
            {
                // An artifact the tracker doesn't know is reported as not running.
                return false;
            }

            return ai.AreProcessesRunning;
        }

        public string GetInstallDirectory(String name)
        {
            return Path.Combine(Constants.ContentDirectory, name);
        }

        /// <summary>
        /// Returns false when the configuration, the default packages or the named entry is
        /// missing. Returns true when there are no paths to clear or every existing path was
        /// deleted.
        /// </summary>
        public Boolean ClearUserConfiguration(String name)
        {
            UIConfiguration config = App.Get.Window.Configuration;
            if (config == null)
            {
                Log.WriteLine(Severity.Error, "The configuration information isn't yet available.");

                return false;
            }

            if (config.DefaultPackages == null)
            {
                Log.WriteLine(Severity.Error, "The default packages aren't configured in the configuration.");
                return false;
            }

            PackageLocation pkgLoc = null;
            if (!config.DefaultPackages.TryGetValue(name, out pkgLoc)
                || pkgLoc == null)
            {
                Log.WriteLine(Severity.Error, "Information for '{0}' isn't found in the configuration.", name);

                return false;
            }

            if (pkgLoc.ConfigurationPaths == null)
            {
                // Nothing to do.
                return true;
            }

            foreach (String configPath in pkgLoc.ConfigurationPaths)
            {
                try
                {
                    // Environment variables in the configured path, such as %LOCALAPPDATA%, are
                    // expanded before checking whether it exists.
                    String expanded = Environment.ExpandEnvironmentVariables(configPath);

                    if (!String.IsNullOrEmpty(expanded))
                    {
                        if (File.Exists(expanded) || Directory.Exists(expanded))
                        {
                            try
                            {
                                Log.WriteLine(@"Deleting the local application data for '{0}' at '{1}'", name, expanded);
                                Pathing.SafeDelete(expanded);
                                continue;
                            }
                            catch (Exception ex)
                            {
                                Log.WriteLine(Severity.Warn, "Failed to delete the local application data for '{0}' at '{1}'", name, expanded);
                                Log.WriteException(Severity.Warn, ex);
                                // The first deletion that fails stops the loop, so later paths are
                                // left untouched and the caller sees false.
                                return false;
                            }
                        }
                        else
                        {
                            Log.WriteLine(@"No local application data for '{0}' at '{1}' to delete.", name, expanded);
                        }
                    }
                }
                catch
                {
                    // Ignore
                }
            }

            return true;
        }

        public void RequestInstallDirectoryChange(String name, String operation, String description, String jsCallbackName)
        {
            Log.WriteLine(Severity.Error, @"Changing the installation directory is not supported.");
        }

        public Boolean ConfirmAction(String name, String operation, String javascriptCallback)
        {
            ContentActions.Confirm(name, operation, javascriptCallback);
            // Always true; this does not report whether ContentActions found or confirmed the
            // action.
            return true;
        }

        public Boolean CancelAction(String name, String operation, String javascriptCallback)
        {
            ContentActions.Cancel(name, operation, javascriptCallback);
            return true;
        }

        public Boolean InternalCancelAction(String name, String operation)
        {
            return false;
        }

        public String GetDeployState()
        {
            // Any non-network deployment is reported as "Local".
            if (Patcher.IsNetwork)
            {
                return "Network";
            }

            return "Local";
        }

        public String GetCurrentVersion()
        {
            return Patcher.DeployedVersion;
        }

        public String GetUpdateLocation()
        {
            return Constants.UpdateLocation;
        }

        /// <summary>
        /// Returns -2 for an artifact the tracker doesn't know, -1 when it has no changelist, and
        /// otherwise the changelist cast to Int32.
        /// </summary>
        public Int32 GetVersion(String name)
        {
            Melnoro.Artifacts.Artifact artifact = ArtifactTracker.Get(name);
            if (artifact == null)
            {
                return -2;
            }

            if (!artifact.Changelist.HasValue)
            {
                return -1;
            }

            return (Int32)artifact.Changelist.Value;
        }

        public Boolean IsRepairRequired(String name)
        {
            return ArtifactTracker.GetState(name) == LocalArtifactState.RequiresRepair;
        }

        public void Close()
        {
            // Closing is handed to MarshalAsync rather than done directly on the calling thread,
            // and it returns without waiting.
            Window.MarshalAsync(() => Window.Close(CloseReason.Button));
        }

        public void Minimize()
        {
            Window.MarshalAsync(() => Window.WindowState = System.Windows.WindowState.Minimized);
        }

        public void Telemetry(String eventName, String message)
        {
            // The message is sent under the key "Event", with eventName as the telemetry event.
            Patcher.Telemetry(eventName, new KeyedEntry("Event", message));
        }
        
        private static String GetLocaleFromParams(String args)
        {
            // Launches without arguments have no locale.
            var match = GetLocaleParam.Match(args ?? String.Empty);
            if (!match.Success)
            {
                return null;
            }

            return match.Groups["locale"].Value;
        }

        /// <summary>
        /// Launches an application through its storage location and records a "patcher_run"
        /// telemetry event that says whether it started or failed.
        /// </summary>
        public void Execute(String application, String args)
        {
            if (String.IsNullOrEmpty(application))
            {
                Log.WriteLine(Severity.Error, @"Failed to run: '{0}'", application);
                return;
            }

            // Attempts less than two seconds after the previous one are dropped. This covers the
            // first attempt after construction and attempts after failed launches, because the
            // timestamp below is updated before the launch is tried.
            if ((DateTime.Now - mLastRunAttempt).TotalSeconds < 2)
            {
                Log.WriteLine(Severity.Warn, "Skipping launch attempt of '{0}', it is within the 2 second cool down period of launching.", application);
                return;
            }

            mLastRunAttempt = DateTime.Now;

            IStorage applicationStorage = Storage.GetLocation(application);

            // Second parameter contains the arguments that were passed to the launching client.
            try
            {
                if (applicationStorage != null
                    && applicationStorage.CanExecute)
                {
                    // Executing a file directly.
                    IRunningProcess rp = applicationStorage.ExecuteCompleteArguments(application, ProcessFlags.NoCapture, args);
                    if (rp != null)
                    {
                        // The application is recorded as a lowercase file name without its
                        // extension, so "C:\Game\Game.EXE" becomes "game". The locale is null when
                        // the arguments carry none.
                        Patcher.Telemetry(@"patcher_run", new KeyedEntry("application", Path.GetFileNameWithoutExtension(application).ToLowerInvariant()), new KeyedEntry("locale", GetLocaleFromParams(args)), new KeyedEntry("result", @"started"));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex);
            }

            // Reached on every failure path: no storage location, a location that can't execute, a
            // null process, or a thrown exception.
            Patcher.Telemetry(@"patcher_run", new KeyedEntry("application", Path.GetFileNameWithoutExtension(application).ToLowerInvariant()), new KeyedEntry("locale", GetLocaleFromParams(args)), new KeyedEntry("result", @"failed"));

            Log.WriteLine(Severity.Error, @"Failed to run: '{0}'", application);
        }

        /// <summary>
        /// Sets a general configuration value in the patcher.
        /// </summary>
        /// <param name="key">The configuration name to set.</param>
        /// <param name="value">The configuration value to set.</param>
        public void SetConfig(String key, String value)
        {
            mPatcherConfig[key] = value;
        }

        /// <summary>
        /// Gets a general configuration value in the configuration.
        /// </summary>
        /// <param name="key">The key to retrieve.</param>
        /// <returns>The configuration value or null if none found.</returns>
        public String GetConfig(String key)
        {
            return mPatcherConfig[key];
        }


        /// <summary>
        /// Starts a repair on the provided artifact name.
        /// </summary>
        /// <param name="title">Name of the artifact.</param>
        public Boolean Repair(String title)
        {
            ArtifactInfo info = ArtifactTracker.GetInfo(title);
            if (info == null)
            {
                Log.WriteLine(@"Could not get the artifact information required for '{0}' to repair. Is it installed yet?", title);

                return false;
            }

            if (String.IsNullOrEmpty(info.RemoteLocation))
            {
                Log.WriteLine(@"The original source location for '{0}' isn't set preventing repair. Is this an old installation?", title);

                return false;
            }

            // True means the repair action was queued, not that it has finished. The action is
            // queued as not required.
            ContentActions.Add(new ContentAction_Repair(title, "repair", info, required: false));

            return true;
        }

        public String SuspendAllowedPendingActions()
        {
            // Returns the string that ContentActions gives back when clearing;
            // ResumeAllowedPendingActions takes this as suspendedActions.
            return ContentActions.ClearAllowedActionPriorities();
        }

        public void ResumeAllowedPendingActions(String suspendedActions)
        {
            ContentActions.ResumeAllowedActionPriorities(suspendedActions);
        }

        public void ChangeAllowedPendingActions(String name, Boolean allow)
        {
            ContentActions.ChangeAllowedActionPriority(name, allow);
        }

        public void Report(String category, String message)
        {
            // A category that does not parse as a Severity name is logged at Info.
            Log.WriteLine(EnumHelper.Parse<Severity>(category) ?? Severity.Info, message);
        }

        public void StartWindowMove()
        {
            Window.StartMove();
        }
    }
}
