/*
 * Writes the version line and usage text straight to the console rather than through Logger, so
 * help output never reaches the log file. Main calls it when the parser reports a help flag, then
 * returns without touching TIA Portal.
 */
using TiaTool.Utilities;

namespace TiaTool.CLI
{
    /// <summary>
    /// Provides command-line help information
    /// </summary>
    public static class CommandLineHelp
    {
        /// <summary>
        /// Displays help information for the command-line application
        /// </summary>
        public static void DisplayHelp()
        {
            // Main has already logged this same version string before parsing, so it appears twice
            // when help is shown.
            System.Console.WriteLine(AppConfig.AppVersion);
            System.Console.WriteLine("TIA Openness Tool - A utility for working with TIA Portal projects and external source files");
            System.Console.WriteLine();
            System.Console.WriteLine("Usage:");
            System.Console.WriteLine("  dotnet run [options]");
            System.Console.WriteLine();
            System.Console.WriteLine("Options:");
            // Mirrors the parser's check of ".ap" or ".ap" plus a number from 13 to 19. For
            // example, project.ap17 is taken, while project.ap12 is logged as an error and left
            // unset, so the run attaches to a running instance instead.
            System.Console.WriteLine("  --tiaPath <path>     Path to a TIA Portal project file (.ap, .ap13 through .ap19)");
            System.Console.WriteLine("                       If provided, the application will start TIA Portal in the background");
            System.Console.WriteLine("                       and open the specified project.");
            System.Console.WriteLine();
            // A folder is searched with its subfolders for .db, .udt, .scl and .awl files, while a
            // single file is used whatever its extension.
            System.Console.WriteLine("  --source <path>      Path to a folder containing external source files or to a single file");
            System.Console.WriteLine("                       The application will process these files and add them to the PLC.");
            System.Console.WriteLine();
            // A help flag wins over every other option because the parser checks for it first.
            System.Console.WriteLine("  --help, -h, -?       Display this help information");
            System.Console.WriteLine();
            System.Console.WriteLine("Examples:");
            System.Console.WriteLine("  dotnet run --tiaPath \"C:\\path\\to\\project.ap19\"");
            System.Console.WriteLine("    Opens the specified TIA Portal project and compiles it");
            System.Console.WriteLine();
            System.Console.WriteLine("  dotnet run --tiaPath \"C:\\path\\to\\project.ap19\" --source \"C:\\path\\to\\sources\"");
            System.Console.WriteLine("    Opens the specified TIA Portal project and processes the external source files");
            System.Console.WriteLine();
            System.Console.WriteLine("  dotnet run --source \"C:\\path\\to\\sources\"");
            System.Console.WriteLine("    Connects to a running TIA Portal instance and processes the external source files");
            System.Console.WriteLine();
            System.Console.WriteLine("  dotnet run");
            System.Console.WriteLine("    Connects to a running TIA Portal instance and compiles the open project");
        }
    }
}
