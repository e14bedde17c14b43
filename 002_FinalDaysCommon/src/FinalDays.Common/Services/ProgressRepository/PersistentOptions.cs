using System;
using System.Xml.Serialization;
using FinalDays.Common.Cryptography;

namespace FinalDays.Common.Services.ProgressRepository
{
    /// <summary>
    /// Options kept in the save file rather than in the settings: gore level, parental password and analytics consent.
    /// </summary>
    public class PersistentOptions
    {
        private GoreLevelType _goreLevel = GoreLevelType.BloodAndGore;

        [XmlElement("goreLevel")]
        public GoreLevelType GoreLevel
        {
            get { return _goreLevel; }
            set { _goreLevel = Enum.IsDefined(value) ? value : GoreLevelType.BloodAndGore; }
        }

        [XmlElement("analyticsEnabled")]
        public bool AnalyticsEnabled { get; set; } = true;

        [XmlElement("passwordHash")]
        public string PasswordHash { get; set; }

        [XmlElement("passwordSalt")]
        public string PasswordSalt { get; set; }

        [XmlIgnore]
        public bool HasPassword => !string.IsNullOrEmpty(PasswordHash);

        public void SetPasswordHash(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                PasswordHash = null;
                PasswordSalt = null;
                return;
            }

            PasswordHash = PasswordHasher.HashPassword(password, out string salt);
            PasswordSalt = salt;
        }

        public bool DoesPasswordMatchHash(string password)
        {
            return HasPassword && PasswordHasher.DoesPasswordMatch(password, PasswordSalt, PasswordHash);
        }
    }
}
