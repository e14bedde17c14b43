// Replacement for Steamworks.NET, written for Final Days from the game's calls: start-up and callback pump of
// the client API, and the user, friends and utils interfaces, all answered locally for an offline user.
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    public static class SteamAPI
    {
        const string AppIdVariable = "SteamAppId";
        const string AppIdFileName = "steam_appid.txt";

        static readonly object Lock = new object();
        static uint _requestedAppId;

        internal static bool IsRunning { get; private set; }
        internal static AppId_t AppId { get; private set; }

        /// <summary>Never asks for a restart through Steam: the game runs as started. Remembers the app id.</summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID)
        {
            lock(Lock)
                _requestedAppId = unOwnAppID.m_AppId;
            return false;
        }

        /// <summary>Starts the local offline user; always succeeds.</summary>
        public static bool Init()
        {
            lock(Lock)
            {
                if(IsRunning)
                    return true;

                AppId = new AppId_t(FindAppId());
                SteamUserStats.Open();
                IsRunning = true;
                return true;
            }
        }

        /// <summary>Delivers the queued callbacks and the finished call results to their handlers.</summary>
        public static void RunCallbacks()
        {
            if(IsRunning)
                CallbackPump.Client.Run();
        }

        public static void Shutdown()
        {
            lock(Lock)
            {
                if(!IsRunning)
                    return;

                IsRunning = false;
                SteamUserStats.Close();
                SteamFriends.ClearRichPresence();
                CallbackPump.Client.Clear();
            }
        }

        // The app id, as Steam finds it for a game started outside Steam: the SteamAppId variable, then
        // steam_appid.txt in the working folder, then the id the game gave RestartAppIfNecessary.
        static uint FindAppId()
        {
            if(uint.TryParse(Environment.GetEnvironmentVariable(AppIdVariable), out uint fromVariable) && fromVariable != 0)
                return fromVariable;

            try
            {
                if(File.Exists(AppIdFileName) && uint.TryParse(File.ReadAllText(AppIdFileName).Trim(), out uint fromFile) && fromFile != 0)
                    return fromFile;
            }
            catch(IOException)
            {
            }

            return _requestedAppId;
        }
    }

    public static class SteamUser
    {
        // Ticket layout: "FDST", Steam id (8 bytes), app id (4 bytes), ticket number (4 bytes), little-endian.
        internal static readonly byte[] TicketMagic = { (byte)'F', (byte)'D', (byte)'S', (byte)'T' };
        internal const int TicketLength = 20;

        static int _lastTicket;

        public static CSteamID GetSteamID() => LocalUser.SteamId;

        /// <summary>
        /// Writes a local session ticket naming the local user into pTicket; queues GetAuthSessionTicketResponse_t.
        /// Returns HAuthTicket.Invalid when the buffer is too small.
        /// </summary>
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
        {
            pcbTicket = 0;
            if(!SteamAPI.IsRunning || pTicket == null || Math.Min(cbMaxTicket, pTicket.Length) < TicketLength)
                return HAuthTicket.Invalid;

            uint number = (uint)System.Threading.Interlocked.Increment(ref _lastTicket);

            Array.Copy(TicketMagic, pTicket, TicketMagic.Length);
            BitConverter.TryWriteBytes(new Span<byte>(pTicket, 4, 8), LocalUser.SteamId.m_SteamID);
            BitConverter.TryWriteBytes(new Span<byte>(pTicket, 12, 4), SteamAPI.AppId.m_AppId);
            BitConverter.TryWriteBytes(new Span<byte>(pTicket, 16, 4), number);
            pcbTicket = TicketLength;

            HAuthTicket handle = new HAuthTicket(number);
            CallbackPump.Client.Post(new GetAuthSessionTicketResponse_t { m_hAuthTicket = handle, m_eResult = EResult.k_EResultOK });
            return handle;
        }

        /// <summary>Nothing to do: tickets are checked by their content only.</summary>
        public static void CancelAuthTicket(HAuthTicket hAuthTicket)
        {
        }

        /// <summary>The Steam id a ticket names, or Nil when the bytes are not a ticket of this stand-in.</summary>
        internal static CSteamID ReadTicket(byte[] ticket, int length)
        {
            if(ticket == null || length < TicketLength || ticket.Length < TicketLength)
                return CSteamID.Nil;
            for(int i = 0; i < TicketMagic.Length; i++)
            {
                if(ticket[i] != TicketMagic[i])
                    return CSteamID.Nil;
            }
            return new CSteamID(BitConverter.ToUInt64(ticket, 4));
        }
    }

    public static class SteamFriends
    {
        static readonly object Lock = new object();
        static readonly Dictionary<string, string> RichPresence = new Dictionary<string, string>();

        public static string GetPersonaName() => LocalUser.PersonaName;

        /// <summary>The local user's name for the local user; other users are unknown offline.</summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            return steamIDFriend == LocalUser.SteamId ? LocalUser.PersonaName : "[unknown]";
        }

        /// <summary>False: nothing is fetched, what is known is known already (no PersonaStateChange_t follows).</summary>
        public static bool RequestUserInformation(CSteamID steamIDUser, bool bRequireNameOnly) => false;

        /// <summary>Keeps the value locally; an empty value removes the key.</summary>
        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if(string.IsNullOrEmpty(pchKey)
                || pchKey.Length > Constants.k_cchMaxRichPresenceKeyLength
                || (pchValue != null && pchValue.Length > Constants.k_cchMaxRichPresenceValueLength))
                return false;

            lock(Lock)
            {
                if(string.IsNullOrEmpty(pchValue))
                    RichPresence.Remove(pchKey);
                else
                    RichPresence[pchKey] = pchValue;
            }
            return true;
        }

        public static void ClearRichPresence()
        {
            lock(Lock)
                RichPresence.Clear();
        }

        // There is no overlay offline: these do nothing.

        public static void ActivateGameOverlay(string pchDialog)
        {
        }

        public static void ActivateGameOverlayToWebPage(string pchURL)
        {
        }

        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag)
        {
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => SteamAPI.AppId;

        public static bool IsOverlayEnabled() => false;

        /// <summary>False: there is no Big Picture keyboard, so the game uses its own text input.</summary>
        public static bool ShowGamepadTextInput(EGamepadTextInputMode eInputMode, EGamepadTextInputLineMode eLineInputMode,
            string pchDescription, uint unCharMax, string pchExistingText) => false;

        public static uint GetEnteredGamepadTextLength() => 0;

        public static bool GetEnteredGamepadTextInput(out string pchText, uint cchText)
        {
            pchText = string.Empty;
            return false;
        }
    }
}
