/*
 * Logs an exception that escaped Main's outer try, picking the wording by type. A security
 * exception gets the Openness firewall message, other engineering exceptions log only their
 * message, and anything else logs its message plus stack trace.
 */
using System;
using Siemens.Engineering;

namespace TiaTool.Utilities
{
    public static class ExceptionHandler
    {
        public static void HandleException(Exception ex)
        {
            if (ex is EngineeringSecurityException engineeringSecurityException)
            {
                Logger.Error("Security exception: The connection was not allowed by the TIA Portal Openness firewall.");
                Logger.Error($"Details: {engineeringSecurityException.Message}");
            }
            else if (ex is EngineeringException engineeringException)
            {
                Logger.Error($"Engineering exception: {engineeringException.Message}");
            }
            else
            {
                Logger.Error($"General exception: {ex.Message}");
                Logger.Error($"Stack trace: {ex.StackTrace}");
            }
        }
    }
}
