using System.Runtime.InteropServices;

namespace FinalDays.Common.Helpers
{
    /// <summary>
    /// Runtime details for the system information written to the log.
    /// </summary>
    public static class VersionHelper
    {
        /// <summary>
        /// The .NET runtime the game runs on, e.g. ".NET 10.0.0".
        /// </summary>
        public static string GetDotNet45PlusVersion()
        {
            return RuntimeInformation.FrameworkDescription;
        }
    }
}
