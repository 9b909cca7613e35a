using System;


namespace Cluster
{
    /// <summary>
    /// This functions as the container for the main application instance.
    /// </summary>
    static class Launcher
    {
        #region Methods (Master)

        /// <summary>
        /// Primary launch function for the service.
        /// </summary>
        /// <param name="arguments">
        /// Array of command line launch arguments.
        /// </param>
        /// <returns>
        /// An integer representation of the application exit state.
        /// </returns>
        private static int Main(string[] arguments)
        {
            var fs = new ClusterMonitor.ClusterMonitorService();
            // The value Execute returns becomes the process exit code, and the arguments are
            // passed through unchanged.
            return fs.Execute(arguments);
        }

        #endregion

    }
}
