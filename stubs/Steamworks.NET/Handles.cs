// Replacement for Steamworks.NET, written for Final Days from the game's calls: the id and handle value types
// (each wraps one number, compares by value and prints as that number).
using System;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0);

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        public bool IsValid() => m_SteamID != 0;

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();

        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public static explicit operator CSteamID(ulong value) => new CSteamID(value);
        public static explicit operator ulong(CSteamID id) => id.m_SteamID;
    }

    public struct AppId_t : IEquatable<AppId_t>
    {
        public static readonly AppId_t Invalid = new AppId_t(0);

        public uint m_AppId;

        public AppId_t(uint value) { m_AppId = value; }

        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public override bool Equals(object obj) => obj is AppId_t other && Equals(other);
        public override int GetHashCode() => m_AppId.GetHashCode();
        public override string ToString() => m_AppId.ToString();

        public static bool operator ==(AppId_t a, AppId_t b) => a.m_AppId == b.m_AppId;
        public static bool operator !=(AppId_t a, AppId_t b) => a.m_AppId != b.m_AppId;
        public static explicit operator AppId_t(uint value) => new AppId_t(value);
        public static explicit operator uint(AppId_t id) => id.m_AppId;
    }

    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }

        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public override bool Equals(object obj) => obj is SteamAPICall_t other && Equals(other);
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public override string ToString() => m_SteamAPICall.ToString();

        public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall == b.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b) => a.m_SteamAPICall != b.m_SteamAPICall;
    }

    public struct SteamLeaderboard_t : IEquatable<SteamLeaderboard_t>
    {
        public ulong m_SteamLeaderboard;

        public SteamLeaderboard_t(ulong value) { m_SteamLeaderboard = value; }

        public bool Equals(SteamLeaderboard_t other) => m_SteamLeaderboard == other.m_SteamLeaderboard;
        public override bool Equals(object obj) => obj is SteamLeaderboard_t other && Equals(other);
        public override int GetHashCode() => m_SteamLeaderboard.GetHashCode();
        public override string ToString() => m_SteamLeaderboard.ToString();

        public static bool operator ==(SteamLeaderboard_t a, SteamLeaderboard_t b) => a.m_SteamLeaderboard == b.m_SteamLeaderboard;
        public static bool operator !=(SteamLeaderboard_t a, SteamLeaderboard_t b) => a.m_SteamLeaderboard != b.m_SteamLeaderboard;
    }

    public struct SteamLeaderboardEntries_t : IEquatable<SteamLeaderboardEntries_t>
    {
        public ulong m_SteamLeaderboardEntries;

        public SteamLeaderboardEntries_t(ulong value) { m_SteamLeaderboardEntries = value; }

        public bool Equals(SteamLeaderboardEntries_t other) => m_SteamLeaderboardEntries == other.m_SteamLeaderboardEntries;
        public override bool Equals(object obj) => obj is SteamLeaderboardEntries_t other && Equals(other);
        public override int GetHashCode() => m_SteamLeaderboardEntries.GetHashCode();
        public override string ToString() => m_SteamLeaderboardEntries.ToString();

        public static bool operator ==(SteamLeaderboardEntries_t a, SteamLeaderboardEntries_t b) => a.m_SteamLeaderboardEntries == b.m_SteamLeaderboardEntries;
        public static bool operator !=(SteamLeaderboardEntries_t a, SteamLeaderboardEntries_t b) => a.m_SteamLeaderboardEntries != b.m_SteamLeaderboardEntries;
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);

        public uint m_HAuthTicket;

        public HAuthTicket(uint value) { m_HAuthTicket = value; }

        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object obj) => obj is HAuthTicket other && Equals(other);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public override string ToString() => m_HAuthTicket.ToString();

        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket == b.m_HAuthTicket;
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket != b.m_HAuthTicket;
    }

    public struct ControllerHandle_t : IEquatable<ControllerHandle_t>
    {
        public ulong m_ControllerHandle;

        public ControllerHandle_t(ulong value) { m_ControllerHandle = value; }

        public bool Equals(ControllerHandle_t other) => m_ControllerHandle == other.m_ControllerHandle;
        public override bool Equals(object obj) => obj is ControllerHandle_t other && Equals(other);
        public override int GetHashCode() => m_ControllerHandle.GetHashCode();
        public override string ToString() => m_ControllerHandle.ToString();

        public static bool operator ==(ControllerHandle_t a, ControllerHandle_t b) => a.m_ControllerHandle == b.m_ControllerHandle;
        public static bool operator !=(ControllerHandle_t a, ControllerHandle_t b) => a.m_ControllerHandle != b.m_ControllerHandle;
    }

    public struct ControllerActionSetHandle_t : IEquatable<ControllerActionSetHandle_t>
    {
        public ulong m_ControllerActionSetHandle;

        public ControllerActionSetHandle_t(ulong value) { m_ControllerActionSetHandle = value; }

        public bool Equals(ControllerActionSetHandle_t other) => m_ControllerActionSetHandle == other.m_ControllerActionSetHandle;
        public override bool Equals(object obj) => obj is ControllerActionSetHandle_t other && Equals(other);
        public override int GetHashCode() => m_ControllerActionSetHandle.GetHashCode();
        public override string ToString() => m_ControllerActionSetHandle.ToString();

        public static bool operator ==(ControllerActionSetHandle_t a, ControllerActionSetHandle_t b) => a.m_ControllerActionSetHandle == b.m_ControllerActionSetHandle;
        public static bool operator !=(ControllerActionSetHandle_t a, ControllerActionSetHandle_t b) => a.m_ControllerActionSetHandle != b.m_ControllerActionSetHandle;
    }

    public struct ControllerAnalogActionHandle_t : IEquatable<ControllerAnalogActionHandle_t>
    {
        public ulong m_ControllerAnalogActionHandle;

        public ControllerAnalogActionHandle_t(ulong value) { m_ControllerAnalogActionHandle = value; }

        public bool Equals(ControllerAnalogActionHandle_t other) => m_ControllerAnalogActionHandle == other.m_ControllerAnalogActionHandle;
        public override bool Equals(object obj) => obj is ControllerAnalogActionHandle_t other && Equals(other);
        public override int GetHashCode() => m_ControllerAnalogActionHandle.GetHashCode();
        public override string ToString() => m_ControllerAnalogActionHandle.ToString();

        public static bool operator ==(ControllerAnalogActionHandle_t a, ControllerAnalogActionHandle_t b) => a.m_ControllerAnalogActionHandle == b.m_ControllerAnalogActionHandle;
        public static bool operator !=(ControllerAnalogActionHandle_t a, ControllerAnalogActionHandle_t b) => a.m_ControllerAnalogActionHandle != b.m_ControllerAnalogActionHandle;
    }

    public struct ControllerDigitalActionHandle_t : IEquatable<ControllerDigitalActionHandle_t>
    {
        public ulong m_ControllerDigitalActionHandle;

        public ControllerDigitalActionHandle_t(ulong value) { m_ControllerDigitalActionHandle = value; }

        public bool Equals(ControllerDigitalActionHandle_t other) => m_ControllerDigitalActionHandle == other.m_ControllerDigitalActionHandle;
        public override bool Equals(object obj) => obj is ControllerDigitalActionHandle_t other && Equals(other);
        public override int GetHashCode() => m_ControllerDigitalActionHandle.GetHashCode();
        public override string ToString() => m_ControllerDigitalActionHandle.ToString();

        public static bool operator ==(ControllerDigitalActionHandle_t a, ControllerDigitalActionHandle_t b) => a.m_ControllerDigitalActionHandle == b.m_ControllerDigitalActionHandle;
        public static bool operator !=(ControllerDigitalActionHandle_t a, ControllerDigitalActionHandle_t b) => a.m_ControllerDigitalActionHandle != b.m_ControllerDigitalActionHandle;
    }
}
