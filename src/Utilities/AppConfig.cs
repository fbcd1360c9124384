using System.Collections.Generic;

namespace TiaTool.Utilities
{
    /// <summary>
    /// Application-wide configuration constants and settings
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// List of supported file extensions for external sources
        /// </summary>
        public static readonly List<string> SupportedFileExtensions = new List<string>
        {
            "*.db",   // Data Blocks
            "*.udt",  // User Defined Types
            "*.scl",  // Structured Control Language
            "*.awl"   // Awl Language
        };

        /// <summary>
        /// Console output separator for visual clarity
        /// </summary>
        public static readonly string ConsoleSeparator = "-------------------------------------------------------------";

        /// <summary>
        /// Application version information
        /// </summary>
        public static readonly string AppVersion = "TIA Openness Tool v1.0.0";
    }
}
