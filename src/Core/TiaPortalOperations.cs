using System;
using System.IO;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using TiaTool.Utilities;
using TiaTool.Services;

namespace TiaTool.Core
{
    /// <summary>
    /// Handles TIA Portal operations including opening, connecting to projects, and performing actions
    /// </summary>
    public class TiaPortalOperations
    {
        private TiaPortal _tiaPortal;
        private bool _createdNewTiaPortal = false;

        /// <summary>
        /// Gets whether this instance created a new TIA Portal instance (true) or connected to an existing one (false)
        /// </summary>
        public bool CreatedNewTiaPortal => _createdNewTiaPortal;
        
        /// <summary>
        /// Gets the current TIA Portal instance
        /// </summary>
        public TiaPortal TiaPortal => _tiaPortal;

        /// <summary>
        /// Opens a TIA Portal project by specifying the project path
        /// </summary>
        /// <param name="projectPath">Path to the TIA Portal project file (.ap, .ap13-.ap19)</param>
        /// <returns>Opened engineering project</returns>
        public Project OpenProject(string projectPath)
        {
            // An empty string also raises ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(projectPath))
                throw new ArgumentNullException(nameof(projectPath));

            // Checked before starting the portal, so a bad path never starts a TIA Portal process.
            if (!File.Exists(projectPath))
            {
                Logger.Error($"The specified project file does not exist: {projectPath}");
                return null;
            }

            Logger.Info($"Project path provided: {projectPath}");
            Logger.Info("Starting TIA Portal in the background...");

            // Start TIA Portal without UI
            _tiaPortal = new TiaPortal(TiaPortalMode.WithoutUserInterface);
            // Set right after the portal is created, before Open, so CleanUp disposes this portal
            // even if opening fails or returns null.
            _createdNewTiaPortal = true;
            _shouldCloseProject = true;

            // Open the project
            try
            {
                Logger.Info($"Opening project: {projectPath}");
                FileInfo projectFile = new(projectPath);
                Project openedProject = _tiaPortal.Projects.Open(projectFile);

                if (openedProject is not null)
                {
                    Logger.Info($"Successfully opened project: {openedProject.Name}");
                    return openedProject;
                }
                else
                {
                    Logger.Error("Failed to open the project.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error opening project: {ex.Message}");
                Logger.Error($"Stack trace: {ex.StackTrace}");
                // Returns null and does not rethrow; the portal stays alive until the caller runs
                // CleanUp.
                return null;
            }
        }

        /// <summary>
        /// Connects to a running TIA Portal instance and gets the first project
        /// </summary>
        /// <returns>Connected project</returns>
        public Project ConnectToRunningInstance()
        {
            TiaPortalConnectionManager connectionManager = new();
            // A previous portal held in _tiaPortal is replaced here without being disposed.
            _tiaPortal = connectionManager.ConnectToFirstRunningInstance();

            if (_tiaPortal is null)
            {
                Logger.Error("No running TIA Portal instances found.");
                return null;
            }

            Logger.Info("Connected to the first running TIA Portal instance.");
            // Set only after attaching succeeds; CleanUp never disposes a portal that this tool
            // did not start.
            _createdNewTiaPortal = false;
            _shouldCloseProject = false;

            // Get the first project from the running instance
            ProjectManager projectManager = new(_tiaPortal);
            Project project = projectManager.GetFirstProject();

            if (project is null)
            {
                Logger.Error("No project is currently opened in the TIA Portal instance.");
                return null;
            }

            Logger.Info($"Connected to project: {project.Name}");
            return project;
        }

        /// <summary>
        /// Processes external source files in the PLC
        /// </summary>
        /// <param name="project">TIA Portal project</param>
        /// <param name="sourcePath">Path to external source files</param>
        public void ProcessExternalSources(Project project, string sourcePath)
        {
            // Checks only its arguments; no PLC software, like no external source files, is logged
            // and returned, not thrown.
            if (project is null)
                throw new ArgumentNullException(nameof(project));

            if (string.IsNullOrEmpty(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));

            Logger.Info($"Processing external source files from: {sourcePath}");

            // Find PLC software in the project
            PlcManager plcManager = new(project);
            PlcSoftware plcSoftware = plcManager.FindPlcSoftware();

            if (plcSoftware is null)
            {
                Logger.Error("No PLC software found in the project.");
                return;
            }

            Logger.Info($"PLC software found: {plcSoftware.Name}");

            // Process external source files
            ExternalSourceProcessor externalSourceProcessor = new(plcSoftware);
            externalSourceProcessor.ProcessExternalSourceFiles(sourcePath);
        }

        /// <summary>
        /// Compiles the entire TIA project
        /// </summary>
        /// <param name="project">TIA Portal project</param>
        public void CompileProject(Project project)
        {
            if (project is null)
                throw new ArgumentNullException(nameof(project));

            Logger.Info("Compiling the entire project...");

            // Find PLC software in the project
            PlcManager plcManager = new(project);
            PlcSoftware plcSoftware = plcManager.FindPlcSoftware();

            if (plcSoftware is null)
            {
                Logger.Error("No PLC software found in the project.");
                return;
            }

            // Compile the project
            PlcCompiler compiler = new(plcSoftware);
            compiler.CompileEntireProject();
        }
        
        /// <summary>
        /// Cleans up resources and disconnects from TIA Portal
        /// </summary>
        /// <param name="project">TIA Portal project to close if needed</param>
        public void CleanUp(Project project)
        {
            // Only close the project if we opened it (not if it was already open)
            if (project is not null && _shouldCloseProject)
            {
                // Close runs without saving first, so changes are kept only if they were saved
                // elsewhere.
                Logger.Info("Closing project...");
                project.Close();
            }
            else if (project is not null && !_shouldCloseProject)
            {
                Logger.Info("Leaving project open as it was already open before we connected.");
            }
            
            if (_tiaPortal is not null)
            {
                if (_createdNewTiaPortal)
                {
                    // We created this instance, so dispose it
                    Logger.Info("Disposing TIA Portal instance...");
                    // Disposing ends the background portal that this tool started. Attached
                    // portals are left running.
                    _tiaPortal.Dispose();
                }
                else
                {
                    // This was an existing instance, don't dispose it
                    Logger.Info("Disconnecting from TIA Portal instance (leaving it running)...");
                }
                
                Logger.Info("Disconnected from TIA Portal.");
            }
        }

        // Tracks whether the project should be closed during clean-up
        private bool _shouldCloseProject = false;
    }
}
