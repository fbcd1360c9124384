using System;
using Siemens.Engineering;
using TiaTool.Utilities;

namespace TiaTool.Core
{
    /// <summary>
    /// Manages TIA Portal projects including finding and accessing project resources
    /// </summary>
    public class ProjectManager
    {
        private readonly TiaPortal _tiaPortal;
        
        public ProjectManager(TiaPortal tiaPortal)
        {
            _tiaPortal = tiaPortal ?? throw new ArgumentNullException(nameof(tiaPortal));
        }
        
        /// <summary>
        /// Gets the first project from the TIA Portal instance
        /// </summary>
        /// <returns>First project or null if none found</returns>
        public Project GetFirstProject()
        {
            // Projects opened in that instance beyond the first are ignored; the order is what
            // Openness returns.
            if (_tiaPortal.Projects.Count > 0)
            {
                return _tiaPortal.Projects[0];
            }
            
            return null;
        }
    }
}
