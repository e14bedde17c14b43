/*
 * Numeric codes for map placeholders such as player, enemy, crate, door and barrel markers.
 */
namespace FinalDays.Common.Services.Map
{
    public enum MapPlaceholderType
    {
        Player = 258,
        /// <summary>
        /// Implicit members follow Player, running from Enemy 259 to PlayerBackup 264; SpecialEnemy
        /// follows Generic as 512.
        /// </summary>
        Enemy,
        Crate,
        ClosedDoor,
        Barrel,
        OpenDoor,
        PlayerBackup,
        Generic = 511,
        SpecialEnemy,
        StagedEnemy = 768,
        SpecialEnemy2 = 1024
    }
}
