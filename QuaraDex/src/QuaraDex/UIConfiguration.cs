namespace QuaraDex
{
    using System.Collections.Generic;

    /// <summary>
    /// The page's configuration.json, as the window reads it.
    /// </summary>
    internal class UIConfiguration
    {
        /// <summary>
        /// The packages the page offers, by name.
        /// </summary>
        public Dictionary<string, PackageLocation> DefaultPackages { get; set; }

        /// <summary>
        /// Kept apart from the packages' download folders of other contexts.
        /// </summary>
        public string ConfigurationContext { get; set; }

        /// <summary>
        /// The width and height of the page.
        /// </summary>
        public double[] WindowDimensions { get; set; }

        /// <summary>
        /// The domains the page may load from; "*.domain" takes the domain and its subdomains.
        /// </summary>
        public string[] DomainWhitelist { get; set; }
    }

    /// <summary>
    /// Where a package is published, and what it is.
    /// </summary>
    internal class PackageLocation
    {
        /// <summary>
        /// The package.json of the package.
        /// </summary>
        public string Location { get; set; }

        public ArtifactKind? OverrideKind { get; set; }

        /// <summary>
        /// A game unless the configuration says otherwise.
        /// </summary>
        public ArtifactKind Kind => OverrideKind ?? ArtifactKind.Game;

        /// <summary>
        /// Paths deleted after an update; %ARTIFACT_PATH% is the install folder.
        /// </summary>
        public string[] FilesToCleanOnUpdate { get; set; }

        /// <summary>
        /// The folders and files of the user's own data, which the page may ask to delete.
        /// </summary>
        public string[] ConfigurationPaths { get; set; }
    }
}
