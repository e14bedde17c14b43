using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;
using System.IO;

namespace FinalDays.Common.Services.Licensing
{
    /// <summary>
    /// Does all validation in the constructor. On the first failing step it logs, sets Message and
    /// returns, leaving IsValidated false.
    /// </summary>
    public class LicenceLoader
    {
        private readonly LicenceFile _licenceFile;

        public LicenceProperties LicenceProperties
        {
            // Null when the file was missing, unreadable or failed to parse.
            get { return _licenceFile?.LicenceProperties; }
        }

        public string Message { get; private set; }

        public bool IsValidated { get; private set; }

        public LicenceLoader()
        {
            if (!File.Exists(LicenceFile.LicenceFileName))
            {
                Logger.Instance.Error("Licence file not found!");
                Message = "The licence file was not found. Make sure you have copied your licence file into the Final Days directory.";
                return;
            }

            string xmlContents;
            try
            {
                xmlContents = File.ReadAllText(LicenceFile.LicenceFileName);
            }
            catch (System.Exception exception)
            {
                Logger.Instance.Error("Error reading licence file!", exception);
                Message = "There was an error reading the licence file!";
                return;
            }

            try
            {
                _licenceFile = LicenceFile.FromXmlString(xmlContents);
            }
            catch (System.Exception exception)
            {
                Logger.Instance.Error("Error parsing licence file!", exception);
                Logger.Instance.Debug("Licence contents:\r\n" + xmlContents);
                Message = "There was an error reading the licence file!";
                return;
            }
            // This runs before the signature check, so details of an unverified file also reach
            // the log.
            Logger.Instance.Info("Licence details:\r\n" +
                                 $"  Name: {_licenceFile.LicenceProperties.Name}\r\n" +
                                 $"  User name: {_licenceFile.LicenceProperties.UserName}\r\n" +
                                 $"  Expiry: {_licenceFile.LicenceProperties.ExpiryDateString}");

            // The signature is checked before expiry, so the expiry date is only trusted once it
            // is known to be signed.
            if (!LicenceVerifier.IsLicenceFileValid(_licenceFile))
            {
                Logger.Instance.Error("Invalid licence!");
                Logger.Instance.Debug("Licence contents:\r\n" + xmlContents);
                Message = "The licence is invalid!";
                return;
            }

            // The expiry day itself already counts as expired, because the comparison is >=
            // against today's date.
            if (System.DateTime.Today >= _licenceFile.LicenceProperties.ExpiryDate)
            {
                Logger.Instance.Error($"Expired licence! (Expiry date: {_licenceFile.LicenceProperties.ExpiryDate})");
                Message = "The licence has expired.";
                return;
            }

            Logger.Instance.Info("Licence validated.");
            IsValidated = true;
        }
    }
}
