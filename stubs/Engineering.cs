// A plain stand-in for TIA Portal's Openness API (Siemens.Engineering.dll), which needs TIA Portal
// on Windows. It holds only what TiaTool calls: portals, projects read from a plain XML file,
// devices and their PLCs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;

namespace Siemens.Engineering
{
    public enum TiaPortalMode
    {
        WithoutUserInterface
    }

    public class EngineeringException : Exception
    {
        public EngineeringException(string message) : base(message) { }
    }

    public class EngineeringSecurityException : EngineeringException
    {
        public EngineeringSecurityException(string message) : base(message) { }
    }

    public class TiaPortal : IDisposable
    {
        /// <summary>
        /// The mode is ignored and no TIA Portal process starts, unlike Openness, where this
        /// constructor launches one.
        /// </summary>
        public TiaPortal(TiaPortalMode mode) { }

        public ProjectComposition Projects { get; } = new();

        /// <summary>
        /// The running portal: one when TIA_STANDIN_OPEN_PROJECT names the project file it has open.
        /// </summary>
        public static IList<TiaPortalProcess> GetProcesses()
        {
            string projectPath = Environment.GetEnvironmentVariable("TIA_STANDIN_OPEN_PROJECT");
            return string.IsNullOrEmpty(projectPath) ? [] : [new TiaPortalProcess(projectPath)];
        }

        public void Dispose()
        {
            while (Projects.Count > 0)
            {
                Projects[0].Close();
            }
        }
    }

    public class TiaPortalProcess
    {
        private readonly string _projectPath;

        internal TiaPortalProcess(string projectPath)
        {
            _projectPath = projectPath;
        }

        /// <summary>
        /// Unlike Openness, which connects to the running portal, this makes a new portal and opens
        /// the named file only if it exists; a missing file gives a portal with no projects.
        /// </summary>
        public TiaPortal Attach()
        {
            TiaPortal portal = new(TiaPortalMode.WithoutUserInterface);
            if (File.Exists(_projectPath))
            {
                portal.Projects.Open(new FileInfo(_projectPath));
            }
            return portal;
        }
    }

    public class ProjectComposition
    {
        private readonly List<Project> _projects = [];

        public int Count => _projects.Count;

        public Project this[int index] => _projects[index];

        /// <summary>
        /// Reads a project file such as
        /// &lt;Project&gt;&lt;Device&gt;&lt;DeviceItem Plc="PLC_1"/&gt;&lt;/Device&gt;&lt;/Project&gt;.
        /// </summary>
        public Project Open(FileInfo path)
        {
            XElement root;
            try
            {
                root = XDocument.Load(path.FullName).Root;
            }
            catch (Exception ex)
            {
                throw new EngineeringException($"The project '{path.FullName}' can't be opened: {ex.Message}");
            }
            if (root.Name != "Project")
            {
                throw new EngineeringException($"The file '{path.FullName}' is not a project.");
            }

            Project project = new(Path.GetFileNameWithoutExtension(path.Name), this);
            foreach (XElement device in root.Elements("Device"))
            {
                project.Devices.Add(new Device(device.Elements("DeviceItem")
                    .Select(item => new DeviceItem((string)item.Attribute("Plc")))));
            }
            _projects.Add(project);
            return project;
        }

        internal void Remove(Project project) => _projects.Remove(project);
    }

    public class Project
    {
        private readonly ProjectComposition _owner;

        internal Project(string name, ProjectComposition owner)
        {
            Name = name;
            _owner = owner;
        }

        public string Name { get; }

        public List<Device> Devices { get; } = [];

        /// <summary>
        /// Nothing is written back to the project file.
        /// </summary>
        public void Close() => _owner.Remove(this);
    }
}

namespace Siemens.Engineering.HW
{
    public class Device
    {
        internal Device(IEnumerable<DeviceItem> deviceItems)
        {
            DeviceItems = deviceItems.ToList();
        }

        public List<DeviceItem> DeviceItems { get; }
    }

    public class DeviceItem
    {
        private readonly SoftwareContainer _softwareContainer;

        internal DeviceItem(string plcName)
        {
            if (plcName is not null)
            {
                _softwareContainer = new SoftwareContainer(new PlcSoftware(plcName));
            }
        }

        public T GetService<T>() where T : class => _softwareContainer as T;
    }
}

namespace Siemens.Engineering.HW.Features
{
    public class SoftwareContainer
    {
        internal SoftwareContainer(Software software)
        {
            Software = software;
        }

        public Software Software { get; }
    }
}
