/*
 * Fixed build-wide values: the patchline, telemetry target, version and update identifiers, and
 * directories derived from where the executable lives.
 */
namespace QuaraDex
{
    using Melnoro.Artifacts;
    using System;
    using System.IO;
    using System.Reflection;

    static class Constants
    {
        public static String TelemetryTarget
        {
            get
            {
                // The explicit target, lowercased, takes precedence whenever it is non-empty;
                // otherwise the patchline name is lowercased and used.
                return String.IsNullOrEmpty(ExplicitTelemetryTarget)
                    ? PatchlineName.ToLowerInvariant()
                    : ExplicitTelemetryTarget.ToLowerInvariant();
            }
        }

        public const String PatchlineName = @"Production";
        public const String PatcherUI_InternalVersion = @"PatcherUI_2018-05-23_23-14-39-34";

        public static readonly ArtifactName PatcherFullName = new ArtifactName(@"https://cdn.gamepatcher.example/Game/Production/PatcherCode/Patcher-2018-05-23_23-38-13-86194");

        public const String RootNamespace = @"QuaraDex";
        public static readonly String BuildConfiguration = @"Shipping";

        /// <summary>
        /// The content directory is the parent of the executable's folder, and the log files and
        /// per-game install paths are placed under it.
        /// </summary>
        public static readonly String ContentDirectory = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        public static readonly String ExecutableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static readonly String ChromiumLog = Path.Combine(ContentDirectory, @"chromium.log");
        public static readonly String PatcherLog = Path.Combine(ContentDirectory, @"patcher.log");

        public const String UpdateLocation = @"https://cdn.gamepatcher.example/Game/Production/PatcherCode/package.json";

        public const String ExplicitTelemetryTarget = @"prod";
    }
}
