namespace TiaTool.CLI
{
    /// <summary>
    /// Data structure for parsed command-line arguments
    /// </summary>
    public class CommandLineOptions
    {
        /// <summary>
        /// TIA Portal project file path
        /// </summary>
        public string TiaProjectPath { get; set; }
        
        /// <summary>
        /// External source files path (file or directory)
        /// </summary>
        public string SourcePath { get; set; }
        
        /// <summary>
        /// Indicates if help was requested
        /// </summary>
        public bool ShowHelp { get; set; }
    }
}
