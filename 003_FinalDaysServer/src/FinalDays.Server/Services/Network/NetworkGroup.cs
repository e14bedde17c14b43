/*
 * Holds the network update managers of one group and mirrors them as Steam server users. Each Add
 * pushes a Steam id and each Remove pops the newest one, so _steamIds works as a stack beside the
 * members. The first member's name and Steam status set the group's identity. A Steam host gets a
 * placeholder id of 0 until ReceiveSteamAuth starts its auth session; other members are registered
 * as unauthenticated users.
 */
namespace FinalDays.Server.Services.Network
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;

  using FinalDays.Common.Models.Packets.Client;
  using FinalDays.Common.Services.Logging;
  using FinalDays.Server.Models.GameObjects;

  internal class NetworkGroup : IEnumerable<NetworkUpdateManager>
  {
    #region Fields
    private readonly List<NetworkUpdateManager> _updateManagers;

    private readonly List<ulong> _steamIds = new List<ulong>(1);

    private bool _isSteamUser;

    private string _steamName;
    #endregion

    #region Indexers
    public NetworkUpdateManager this[int i]
    {
      get { return _updateManagers[i]; }
    }
    #endregion

    #region Properties
    public int Count
    {
      get { return _updateManagers.Count; }
    }
    #endregion

    #region Object Construction
    public NetworkGroup()
    {
      _updateManagers = new List<NetworkUpdateManager>(1);
    }
    #endregion

    #region Public Methods
    public void Add(NetworkUpdateManager updateManager)
    {
      _updateManagers.Add(updateManager);

      ConnectSteamUser(updateManager.Player);
    }

    public void Remove(NetworkUpdateManager updateManager)
    {
      _updateManagers.Remove(updateManager);

      DisconnectSteamUser();
    }

    public void ReceiveSteamAuth(SteamAuthPacket packet)
    {
      if (!SteamServerHelper.IsInitialised)
      {
        return;
      }

      // Slot 0 is nonzero once the host has authenticated, or when a non-Steam host got an
      // unauthenticated id. Only a Steam host's first auth gets past this check. The group must
      // already have a member.
      if (_steamIds[0] != 0)
      {
        Logger.LogSensitiveValues(LogLevel.Warn, "Steam: Received additional auth from '{0}'!", _steamName);

        return;
      }

      if (!SteamServerHelper.BeginAuthSession(packet.AuthData, packet.SteamId))
      {
        Logger.LogSensitiveValues(LogLevel.Warn, "Steam: Failed to auth user '{0}'!", _steamName);

        return;
      }

      // The id is stored only after the session begins, so a failed attempt keeps the 0
      // placeholder. A failed user-data update is only logged.
      _steamIds[0] = packet.SteamId;

      if (!SteamServerHelper.UpdateUserData(packet.SteamId, _steamName, 0))
      {
        Logger.LogSensitiveValues(LogLevel.Warn, "Steam: Failed to set user data for '{0}'!", _steamName);
      }
    }

    /// <summary>
    /// Returning the struct enumerator lets foreach over the group run without allocating.
    /// </summary>
    public List<NetworkUpdateManager>.Enumerator GetEnumerator()
    {
      return _updateManagers.GetEnumerator();
    }

    IEnumerator<NetworkUpdateManager> IEnumerable<NetworkUpdateManager>.GetEnumerator()
    {
      return GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
    #endregion

    #region Private Methods
    private void ConnectSteamUser(NetPlayer player)
    {
      if (!SteamServerHelper.IsInitialised)
      {
        return;
      }

      var isFirstMember = _steamIds.Count == 0;

      if (isFirstMember)
      {
        _isSteamUser = player.IsSteamUser;
        _steamName = player.Name;
      }

      ulong steamId;

      // The host (first user to connect/join) uses their client's steam id.
      if (isFirstMember && _isSteamUser)
      {
        steamId = 0;
      }
      else
      {
        // They sent us their name, so we'll add the group number as well.
        var name = _steamName;

        if (!isFirstMember)
        {
          // The number counts the new member itself: with one id already stored, the second member
          // becomes "name #2".
          name += " #" + (_steamIds.Count + 1);
        }

        steamId = SteamServerHelper.ConnectUnauthenticatedUser(name);
      }

      _steamIds.Add(steamId);
    }

    private void DisconnectSteamUser()
    {
      if (!SteamServerHelper.IsInitialised)
      {
        return;
      }

      var steamId = _steamIds.Last();

      _steamIds.RemoveAt(_steamIds.Count - 1);

      // 0 is the placeholder of a Steam host that never authenticated, so there is nothing to
      // close.
      if (steamId == 0)
      {
        return;
      }

      // Only the Steam host's own authenticated id ends an auth session; unauthenticated ids are
      // disconnected.
      if (_steamIds.Count == 0 && _isSteamUser)
      {
        SteamServerHelper.EndAuthSession(steamId);

        return;
      }

      SteamServerHelper.DisconnectUser(steamId);
    }
    #endregion
  }
}
