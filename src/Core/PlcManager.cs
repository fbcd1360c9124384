using System;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using TiaTool.Utilities;

namespace TiaTool.Core
{
    /// <summary>
    /// Manages PLC software components and operations
    /// </summary>
    public class PlcManager
    {
        private readonly Project _project;
        
        public PlcManager(Project project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
        }
        
        /// <summary>
        /// Finds the first PLC software in the project
        /// </summary>
        /// <returns>PLC software object or null if not found</returns>
        public PlcSoftware FindPlcSoftware()
        {
            // Returns the first PLC found in device order; in projects with several PLCs the
            // others are never used.
            foreach (Device device in _project.Devices)
            {
                // Searches only the top-level DeviceItems of each device, without walking nested
                // items.
                foreach (DeviceItem deviceItem in device.DeviceItems)
                {
                    SoftwareContainer softwareContainer = deviceItem
                        .GetService<SoftwareContainer>();
                    
                    if (softwareContainer is not null && 
                        softwareContainer.Software is PlcSoftware plcSoftware)
                    {
                        return plcSoftware;
                    }
                }
            }
            
            return null;
        }
    }
}
