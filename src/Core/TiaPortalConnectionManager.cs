using System.Collections.Generic;
using Siemens.Engineering;
using TiaTool.Utilities;

namespace TiaTool.Core
{
    /// <summary>
    /// Manages connections to TIA Portal instances
    /// </summary>
    public class TiaPortalConnectionManager
    {
        /// <summary>
        /// Connects to the first running TIA Portal instance
        /// </summary>
        /// <returns>TIA Portal instance or null if none found</returns>
        public TiaPortal ConnectToFirstRunningInstance()
        {
            try
            {
                // Attaching to the instance may be refused by the Openness firewall, which raises
                // the EngineeringSecurityException handled below.
                IList<TiaPortalProcess> processes = TiaPortal.GetProcesses();
                
                if (processes.Count == 0)
                {
                    // No instances found
                    return null;
                }
                
                // Attach to the first running instance
                return processes[0].Attach();
            }
            catch (EngineeringSecurityException ex)
            {
                Logger.Error("Security exception: The connection was not allowed by the TIA Portal Openness firewall.");
                Logger.Error($"Details: {ex.Message}");
                // Errors are logged here and turned into null, so the caller only reports that no
                // instance was found.
                return null;
            }
            catch (EngineeringException ex)
            {
                Logger.Error($"Engineering exception: {ex.Message}");
                return null;
            }
        }
    }
}
