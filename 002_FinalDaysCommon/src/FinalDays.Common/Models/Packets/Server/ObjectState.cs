/*
 * Byte-backed states an object reports, mostly player weapon actions numbered 0 to 15, with many
 * aliases reusing those numbers.
 */
namespace FinalDays.Common.Models.Packets.Server
{
    public enum ObjectState : byte
    {
        PlayerFiredGun,
        PlayerShoved,
        PlayerFiredBigGun,
        /// <summary>
        /// The four reload stages are consecutive (3 to 6), so stage n is PlayerReloaded1 plus n -
        /// 1.
        /// </summary>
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

        /// <summary>
        /// EnemyAttacked shares value 0 with PlayerFiredGun, so the value alone cannot tell an
        /// enemy attack from a pistol shot.
        /// </summary>
        EnemyAttacked = PlayerFiredGun,

        // Client names
        FiredPistol = PlayerFiredGun,
        FiredAutopistol = PlayerFiredRapidFire,
        FiredSniper = PlayerFiredRifleGun,
        FiredShotgun = PlayerFiredSpreadShot,
        FiredLMG = PlayerFiredBigGun,
        FiredCP1500 = PlayerFiredGrenade,
        FiredSlayer = PlayerFiredBoomGun,
        FiredRifle = PlayerFiredHotShot,
        ReloadingStage1 = PlayerReloaded1,
        ReloadingStage2 = PlayerReloaded2,
        ReloadingStage3 = PlayerReloaded3,
        ReloadingStage4 = PlayerReloaded4,
        Shoving = PlayerShoved,
        /// <summary>
        /// Several aliases share one value, as Shoving and Melee both equal PlayerShoved (1); a
        /// switch may list only one of these names, since duplicate case values do not compile.
        /// </summary>
        Melee = PlayerShoved,
        WeaponSwitching = PlayerSwitchedGun,
        Switch = PlayerSwitchedGun,
        LeftThrowing = PlayerDroppedAmmo,
        DropAmmo = PlayerDroppedAmmo,
        RightThrowing = PlayerThrewGrenade,
        ThrowGrenade = PlayerThrewGrenade,
        /// <summary>
        /// Attack chains through EnemyAttacked to PlayerFiredGun, so it is also 0.
        /// </summary>
        Attack = EnemyAttacked
    }
}
