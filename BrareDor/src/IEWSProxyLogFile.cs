using System;

/// <summary>
/// Log file interface that provides classes using it an ability to write to a log file.
/// </summary>
namespace PRINELOR
{
    /// <summary>
    /// InterFace to log info/errors
    /// </summary>
    public interface IEWSProxyLogFile
    {
        /// <summary>
        /// Logs informational messages.
        /// </summary>
        /// <param name="strMessage">Message.</param>
        void LogInfo(String strMessage);

        /// <summary>
        /// Logs error messages.
        /// </summary>
        /// <param name="strMessage">Message.</param>
        void LogError(String strMessage);
    }
}
