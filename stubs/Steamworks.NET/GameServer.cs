// Replacement for Steamworks.NET, written for Final Days from the game's calls: the game-server API for the
// game's SteamServerHelper. It succeeds locally, keeps the values set, and checks session tickets made by
// SteamUser.GetAuthSessionTicket (their form and the Steam id they name; there is no licence check offline).
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class GameServer
    {
        internal static bool IsRunning { get; private set; }

        public static bool Init(uint unIP, ushort usGamePort, ushort usQueryPort, EServerMode eServerMode, string pchVersionString)
        {
            SteamGameServer.Start(unIP, usGamePort, usQueryPort, eServerMode, pchVersionString);
            IsRunning = true;
            return true;
        }

        /// <summary>Delivers the queued game-server callbacks (Callback&lt;T&gt;.CreateGameServer handlers).</summary>
        public static void RunCallbacks()
        {
            if(IsRunning)
                CallbackPump.GameServer.Run();
        }

        public static void Shutdown()
        {
            if(!IsRunning)
                return;

            IsRunning = false;
            SteamGameServer.Stop();
            CallbackPump.GameServer.Clear();
        }
    }

    public static class SteamGameServer
    {
        // Users that join without a Steam ticket get ids from here up.
        const ulong FirstUnauthenticatedId = 90071992547409921UL;

        static readonly object Lock = new object();
        static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        static readonly Dictionary<ulong, string> Users = new Dictionary<ulong, string>();
        static readonly HashSet<ulong> AuthSessions = new HashSet<ulong>();
        static ulong _nextUnauthenticatedId = FirstUnauthenticatedId;
        static bool _isLoggedOn;

        internal static void Start(uint ip, ushort gamePort, ushort queryPort, EServerMode mode, string version)
        {
            lock(Lock)
            {
                Values["ip"] = ip.ToString();
                Values["gameport"] = gamePort.ToString();
                Values["queryport"] = queryPort.ToString();
                Values["mode"] = mode.ToString();
                Values["version"] = version ?? string.Empty;
            }
        }

        internal static void Stop()
        {
            lock(Lock)
            {
                Values.Clear();
                Users.Clear();
                AuthSessions.Clear();
                _isLoggedOn = false;
            }
        }

        static void Keep(string key, string value)
        {
            lock(Lock)
                Values[key] = value ?? string.Empty;
        }

        // Server description: kept, shown nowhere.

        public static void SetMaxPlayerCount(int cPlayersMax) => Keep("maxplayers", cPlayersMax.ToString());
        public static void SetMapName(string pszMapName) => Keep("map", pszMapName);
        // Log-on: always succeeds, as the anonymous server account, and queues SteamServersConnected_t.

        public static void LogOnAnonymous()
        {
            lock(Lock)
                _isLoggedOn = true;
            CallbackPump.GameServer.Post(new SteamServersConnected_t());
        }

        public static void LogOff()
        {
            bool wasLoggedOn;
            lock(Lock)
            {
                wasLoggedOn = _isLoggedOn;
                _isLoggedOn = false;
            }
            if(wasLoggedOn)
                CallbackPump.GameServer.Post(new SteamServersDisconnected_t { m_eResult = EResult.k_EResultOK });
        }

        // Users.

        /// <summary>A new id for a player without a Steam ticket (a bot or a non-Steam client).</summary>
        public static CSteamID CreateUnauthenticatedUserConnection()
        {
            lock(Lock)
            {
                CSteamID id = new CSteamID(_nextUnauthenticatedId++);
                Users[id.m_SteamID] = string.Empty;
                return id;
            }
        }

        public static void SendUserDisconnect(CSteamID steamIDUser)
        {
            lock(Lock)
                Users.Remove(steamIDUser.m_SteamID);
        }

        public static bool BUpdateUserData(CSteamID steamIDUser, string pchPlayerName, uint uScore)
        {
            lock(Lock)
            {
                if(!Users.ContainsKey(steamIDUser.m_SteamID))
                    return false;
                Users[steamIDUser.m_SteamID] = pchPlayerName ?? string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Accepts a ticket from SteamUser.GetAuthSessionTicket that names steamID, and queues
        /// ValidateAuthTicketResponse_t (OK). Other bytes are an invalid ticket; a second session for one id a duplicate.
        /// </summary>
        public static EBeginAuthSessionResult BeginAuthSession(byte[] pAuthTicket, int cbAuthTicket, CSteamID steamID)
        {
            CSteamID named = SteamUser.ReadTicket(pAuthTicket, cbAuthTicket);
            if(!named.IsValid() || named != steamID)
                return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;

            lock(Lock)
            {
                if(!AuthSessions.Add(steamID.m_SteamID))
                    return EBeginAuthSessionResult.k_EBeginAuthSessionResultDuplicateRequest;
                Users[steamID.m_SteamID] = string.Empty;
            }

            CallbackPump.GameServer.Post(new ValidateAuthTicketResponse_t
            {
                m_SteamID = steamID,
                m_eAuthSessionResponse = EAuthSessionResponse.k_EAuthSessionResponseOK,
                m_OwnerSteamID = steamID,
            });
            return EBeginAuthSessionResult.k_EBeginAuthSessionResultOK;
        }

        public static void EndAuthSession(CSteamID steamID)
        {
            lock(Lock)
            {
                AuthSessions.Remove(steamID.m_SteamID);
                Users.Remove(steamID.m_SteamID);
            }
        }
    }
}
