/*
 * Unlock notification states whose XmlEnum attributes make XML serialization write and read the
 * numbers 0, 1, 2 and 99 instead of member names.
 */
using System.Xml.Serialization;

namespace FinalDays.Common.Services.ProgressRepository
{
    public enum UnlockNotificationType
    {
        /// <summary>
        /// Saved XML stores this attribute text rather than the member name, so renaming a member
        /// keeps existing files readable.
        /// </summary>
        [XmlEnum("0")]
        NotNotified = 0,

        [XmlEnum("1")]
        NotifiedInGame = 1,

        [XmlEnum("2")]
        NotifiedInMenu = 2,

        [XmlEnum("99")]
        StillLocked = 99
    }
}
