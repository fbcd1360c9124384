using System;
using System.Collections.Generic;
using System.IO;
using TiaTool.Utilities;

namespace TiaTool.CLI
{
    /// <summary>
    /// Handles parsing of command-line arguments
    /// </summary>
    public static class CommandLineParser
    {
        /// <summary>
        /// Parses command-line arguments into a structured format
        /// </summary>
        /// <param name="args">Raw command-line arguments</param>
        /// <returns>Parsed command-line options</returns>
        public static CommandLineOptions Parse(string[] args)
        {
            // Help has priority: when help is requested, all other options are ignored.
            CommandLineOptions options = new();
            
            // Create a dictionary to store the parsed flags and their values
            Dictionary<string, string> flags = ParseRawArguments(args);
            
            // Check for help request first
            if (flags.ContainsKey("help") || flags.ContainsKey("h") || flags.ContainsKey("?"))
            {
                options.ShowHelp = true;
                return options;
            }

            // Process TIA project path
            if (flags.TryGetValue("tiaPath", out string tiaPath))
            {
                // Validate that it's a TIA Portal project file (.ap, .ap13-.ap19)
                if (IsValidTiaProjectFile(tiaPath))
                {
                    options.TiaProjectPath = tiaPath;
                }
                else
                {
                    // An invalid path is logged and dropped, so the run falls back to attaching to
                    // a running instance.
                    Logger.Error($"The specified file is not a valid TIA Portal project: {tiaPath}");
                }
            }

            // Process source path
            if (flags.TryGetValue("source", out string sourcePath))
            {
                options.SourcePath = sourcePath;
            }

            return options;
        }
        
        /// <summary>
        /// Parses raw command-line arguments into a dictionary of flags and values
        /// </summary>
        private static Dictionary<string, string> ParseRawArguments(string[] args)
        {
            // Keys are case-insensitive, so "--TiaPath" and "--tiapath" end up in the same entry.
            var flags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            for (int i = 0; i < args.Length; i++)
            {
                string currentArg = args[i];
                
                if (currentArg.StartsWith("--"))
                {
                    // Later repeats of a flag overwrite earlier ones. A value starting with a
                    // single '-' is still taken as a value.
                    string flagName = currentArg.Substring(2).ToLower();
                    
                    // Check if this flag has a value (next argument doesn't start with --)
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                    {
                        flags[flagName] = args[i + 1];
                        // Consuming the value here means a value that looks like a project path is
                        // never seen by the positional checks.
                        i++; // Skip the next argument since we've used it as a value
                    }
                    else
                    {
                        // Flag without value
                        flags[flagName] = string.Empty;
                    }
                }
                else if (currentArg is "-h" or "-?")
                {
                    flags[currentArg.Substring(1)] = string.Empty;
                }
                else if (i == 0 && IsValidTiaProjectFile(currentArg))
                {
                    // Special case: if the first argument is a file path and it's a valid TIA project file
                    // and no --tiaPath flag has been set, treat it as the TIA project path
                    flags["tiaPath"] = currentArg;
                }
                else if (i == 0 || (i == 1 && flags.ContainsKey("tiaPath")))
                {
                    // If it's the first non-flag argument or the second if tiaPath is already set,
                    // treat it as the source path (if not already set)
                    flags["source"] = currentArg;
                }
            }
            
            // Log found arguments
            if (flags.Count > 0)
            {
                Logger.Info("Parsed command line arguments:");
                foreach (var flag in flags)
                {
                    Logger.Info($"  --{flag.Key}: {flag.Value}");
                }
            }
            
            return flags;
        }

        /// <summary>
        /// Validates if a file path is a TIA Portal project file (.ap13 through .ap19)
        /// </summary>
        private static bool IsValidTiaProjectFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;
                
            // Lowercasing makes ".AP17" valid. Example: "p.ap17" gives "17", which is accepted,
            // while ".ap20" and ".apx" are rejected.
            string extension = Path.GetExtension(filePath).ToLower();
            
            // Standard TIA Portal project file extension
            if (extension == ".ap")
                return true;
                
            // Version-specific extensions (.ap13 through .ap19)
            if (extension.StartsWith(".ap"))
            {
                string versionPart = extension.Substring(3);
                if (int.TryParse(versionPart, out int version) && version >= 13 && version <= 19)
                    return true;
            }
            
            return false;
        }
    }
}
