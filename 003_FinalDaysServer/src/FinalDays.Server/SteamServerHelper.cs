using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.Logging;
using Steamworks;

namespace FinalDays.Server
{
    /// <summary>
    /// The server's side of Steam: it lists the game server and authenticates the players who join it.
    /// </summary>
    public static class SteamServerHelper
    {
        public static bool IsInitialised { get; private set; }

        public static void Initialise(int port, int maxPlayers)
        {
            if (IsInitialised)
            {
                return;
            }

            if (!GameServer.Init(0, (ushort)port, (ushort)(port + 1), EServerMode.eServerModeAuthentication, BuildHelper.GetVersion().ToString()))
            {
                Logger.Instance.Warn("Steam: failed to initialise the game server");
                return;
            }

            SteamGameServer.SetMaxPlayerCount(maxPlayers);
            SteamGameServer.LogOnAnonymous();
            IsInitialised = true;
        }

        public static void RunCallbacks()
        {
            if (IsInitialised)
            {
                GameServer.RunCallbacks();
            }
        }

        public static ulong ConnectUnauthenticatedUser(string name)
        {
            var steamId = SteamGameServer.CreateUnauthenticatedUserConnection();
            SteamGameServer.BUpdateUserData(steamId, name, 0);
            return steamId.m_SteamID;
        }

        public static void DisconnectUser(ulong steamId)
        {
            SteamGameServer.SendUserDisconnect(new CSteamID(steamId));
        }

        public static bool BeginAuthSession(byte[] authData, ulong steamId)
        {
            return SteamGameServer.BeginAuthSession(authData, authData.Length, new CSteamID(steamId)) == EBeginAuthSessionResult.k_EBeginAuthSessionResultOK;
        }

        public static void EndAuthSession(ulong steamId)
        {
            SteamGameServer.EndAuthSession(new CSteamID(steamId));
        }

        public static bool UpdateUserData(ulong steamId, string name, int score)
        {
            return SteamGameServer.BUpdateUserData(new CSteamID(steamId), name, (uint)score);
        }

        public static void SetMapName(MissionDetail mission, DifficultyType difficulty)
        {
            if (IsInitialised)
            {
                SteamGameServer.SetMapName($"{mission.LongName} ({difficulty})");
            }
        }

        public static void Shutdown()
        {
            if (!IsInitialised)
            {
                return;
            }

            SteamGameServer.LogOff();
            GameServer.Shutdown();
            IsInitialised = false;
        }
    }
}
