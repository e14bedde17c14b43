/*
 * Names four player states: active, respawn delay, ready to respawn, awaiting spawn.
 */
namespace FinalDays.Server.Models.GameObjects
{
    enum PlayerState
    {
        Active,
        RespawnDelay,
        ReadyToRespawn,
        WaitingForSpawn
    }
}
