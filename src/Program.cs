using System;
using TiaTool.Utilities;
using TiaTool.CLI;
using TiaTool.Core;

namespace TiaTool
{
    /// <summary>
    /// Entry point: parses options, opens or attaches to a project, imports sources or compiles,
    /// then always runs cleanup.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Outer handler catches failures that happen before or outside the TIA Portal work,
            // such as argument parsing or logger setup.
            try
            {
                // Display application version
                Logger.Info(AppConfig.AppVersion);
                Logger.Info("Starting application...");

                // Parse command-line arguments
                CommandLineOptions options = CommandLineParser.Parse(args);

                // Check for help request
                if (options.ShowHelp)
                {
                    CommandLineHelp.DisplayHelp();
                    return;
                }

                // Initialize TIA Portal operations
                TiaPortalOperations tiaOps = new TiaPortalOperations();

                // Store project reference for cleanup
                Siemens.Engineering.Project currentProject = null;

                // Inner handler logs the error and falls through to the finally block, so the
                // project and portal are released even when an operation throws.
                try
                {
                    // Open TIA Portal and get the project
                    if (!string.IsNullOrEmpty(options.TiaProjectPath))
                    {
                        // Open the project specified by path
                        currentProject = tiaOps.OpenProject(options.TiaProjectPath);
                        // A null project means the failure was already logged; returning here
                        // still runs CleanUp, which then disposes the portal started by
                        // OpenProject.
                        if (currentProject == null) return;

                        // Process external sources or compile the project
                        if (!string.IsNullOrEmpty(options.SourcePath))
                        {
                            // With a source path, ProcessExternalSources compiles after importing,
                            // so CompileProject is needed only when there is no source path.
                            tiaOps.ProcessExternalSources(currentProject, options.SourcePath);
                        }
                        else
                        {
                            tiaOps.CompileProject(currentProject);
                        }
                    }
                    else
                    {
                        // Connect to running TIA Portal instance
                        currentProject = tiaOps.ConnectToRunningInstance();
                        // A null result means there was no running instance or no open project;
                        // CleanUp then does nothing to the project and leaves the portal running.
                        if (currentProject == null) return;

                        // Process external sources or compile the project
                        if (!string.IsNullOrEmpty(options.SourcePath))
                        {
                            tiaOps.ProcessExternalSources(currentProject, options.SourcePath);
                        }
                        else
                        {
                            tiaOps.CompileProject(currentProject);
                        }
                    }

                    Logger.Info("Application completed successfully.");
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error during TIA Portal operations: {ex.Message}");
                    Logger.Error($"Stack trace: {ex.StackTrace}");
                }
                finally
                {
                    // Always ensure proper cleanup of TIA Portal resources
                    tiaOps.CleanUp(currentProject);
                }
            }
            catch (Exception ex)
            {
                // Only reached for exceptions thrown outside the inner try, since the inner catch
                // handles everything that happens during TIA Portal work.
                ExceptionHandler.HandleException(ex);
            }
        }
    }
}
