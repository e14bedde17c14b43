// Replacement for Steamworks.NET, written for Final Days from the game's calls: the callback and call-result
// payloads, with the fields the game reads (strings as .NET strings, flags as bytes where the game compares with 0).

namespace Steamworks
{
    // Client callbacks (dispatched by SteamAPI.RunCallbacks).

    public struct GameOverlayActivated_t
    {
        public byte m_bActive;
    }

    public struct GamepadTextInputDismissed_t
    {
        public bool m_bSubmitted;
        public uint m_unSubmittedText;
    }

    /// <summary>A friend asked to join through rich presence; never raised by the stand-in itself.</summary>
    public struct GameRichPresenceJoinRequested_t
    {
        public CSteamID m_steamIDFriend;
        public string m_rgchConnect;
    }

    /// <summary>A friend asked to join this lobby; never raised by the stand-in itself.</summary>
    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    /// <summary>The user picked a server from the Steam server browser; never raised by the stand-in itself.</summary>
    public struct GameServerChangeRequested_t
    {
        public string m_rgchServer;
        public string m_rgchPassword;
    }

    public struct GetAuthSessionTicketResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
    }

    public struct PersonaStateChange_t
    {
        public ulong m_ulSteamID;
        public EPersonaChange m_nChangeFlags;
    }

    public struct UserStatsReceived_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
        public CSteamID m_steamIDUser;
    }

    public struct UserStatsStored_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
    }

    public struct UserAchievementStored_t
    {
        public ulong m_nGameID;
        public string m_rgchAchievementName;
    }

    public struct UserStatsUnloaded_t
    {
        public CSteamID m_steamIDUser;
    }

    // Call results (delivered to CallResult<T> by SteamAPI.RunCallbacks).

    public struct LeaderboardFindResult_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public byte m_bLeaderboardFound;
    }

    public struct LeaderboardScoreUploaded_t
    {
        public byte m_bSuccess;
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public int m_nScore;
        public byte m_bScoreChanged;
        public int m_nGlobalRankNew;
        public int m_nGlobalRankPrevious;
    }

    public struct LeaderboardScoresDownloaded_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public SteamLeaderboardEntries_t m_hSteamLeaderboardEntries;
        public int m_cEntryCount;
    }

    /// <summary>One row of a downloaded leaderboard.</summary>
    public struct LeaderboardEntry_t
    {
        public CSteamID m_steamIDUser;
        public int m_nGlobalRank;
        public int m_nScore;
        public int m_cDetails;
    }

    // Controller data.

    public struct ControllerDigitalActionData_t
    {
        public byte bState;
        public byte bActive;
    }

    public struct ControllerAnalogActionData_t
    {
        public float x;
        public float y;
        public byte bActive;
    }

    // Game-server callbacks (dispatched by GameServer.RunCallbacks).

    public struct SteamServersConnected_t
    {
    }

    public struct SteamServerConnectFailure_t
    {
        public EResult m_eResult;
        public bool m_bStillRetrying;
    }

    public struct SteamServersDisconnected_t
    {
        public EResult m_eResult;
    }

    public struct GSPolicyResponse_t
    {
        public byte m_bSecure;
    }

    public struct ValidateAuthTicketResponse_t
    {
        public CSteamID m_SteamID;
        public EAuthSessionResponse m_eAuthSessionResponse;
        public CSteamID m_OwnerSteamID;
    }
}
