namespace FinalDays.Common.Models.Packets.Server
{
    public enum ObjectState : byte
    {
        PlayerFiredGun,
        PlayerShoved,
        PlayerFiredBigGun,
        PlayerReloaded1,
        PlayerReloaded2,
        PlayerReloaded3,
        PlayerReloaded4,
        PlayerSwitchedGun,
        PlayerDroppedAmmo,
        PlayerThrewGrenade,
        PlayerFiredGrenade,
        PlayerFiredBoomGun,
        PlayerFiredRifleGun,
        PlayerFiredRapidFire,
        PlayerFiredSpreadShot,
        PlayerFiredHotShot,

        EnemyAttacked = PlayerFiredGun
    }
}
