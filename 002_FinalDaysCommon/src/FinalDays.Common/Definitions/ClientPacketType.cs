namespace FinalDays.Common.Definitions
{
    public enum ClientPacketType : byte
    {
        Input,
        PhysicsUpdate,
        Attack,
        ChatMessage,
        Reload,
        AltAttack,
        SelectWeapon,
        Interact,
        RequestRespawn,
        SteamAuth,
        RequestDrag,
        EndDrag,
        DropAmmo,
        ThrowGrenade,
        MapAck
    }
}
