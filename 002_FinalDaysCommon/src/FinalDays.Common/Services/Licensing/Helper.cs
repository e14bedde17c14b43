using System.Security.Cryptography;

namespace FinalDays.Common.Services.Licensing
{
    public static class LicenceHelper
    {
        public static LicenceProperties LicenceProperties { get; private set; }

        /// <summary>
        /// Replaces the shared properties with a fresh instance stamped with the current time.
        /// </summary>
        public static bool ValidateLicence()
        {
            LicenceProperties = new LicenceProperties();
            return true;
        }
    }
}
