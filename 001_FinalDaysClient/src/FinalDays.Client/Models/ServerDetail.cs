/*
 * Tracks one server entry in a server list and keeps its discovery state. An entry is built from a
 * typed "host[:port]" string, which needs Resolve to produce an IpEndPoint, or directly from an
 * endpoint. SendDiscoveryRequest runs while IsReadyForNextDiscovery holds and stamps the send
 * time. ProcessDiscoveryResponse turns the reply into display fields, ping and compatibility, and
 * schedules the next request. HasTimedOut and Timeout retire entries that stop answering, and an
 * entry that only ever sends invalid replies disables itself.
 */
namespace FinalDays.Client.Models
{
  using System;
  using System.Net;
  using System.Net.Sockets;
  using Common.Definitions;
  using Common.Extensions;
  using Common.Helpers;
  using Common.Models.Packets.Server;
  using Common.Services.Logging;
  using Lidgren.Network;
  using Microsoft.Xna.Framework.Graphics;
  using Microsoft.Xna.Framework.Input;

  internal class ServerDetail
  {
    /// <summary>
    /// Seconds between discovery requests once a server has answered, and seconds without a valid
    /// answer before HasTimedOut reports true.
    /// </summary>
    private const double DiscoveryInterval = 5;
    private const double TimeoutDuration = 10;

    private double _nextDiscoveryAt;
    private double _discoverStartTime;

    private double _lastDiscoveryAt;
    private bool _hasReceivedFirstResponse;

    public string FullAddress { get; }
    public string HostAddress { get; }
    public int Port { get; }

    public IPEndPoint IpEndPoint { get; private set; }

    public bool IsDisabled { get; private set; }
    public bool HasDiscovered { get; private set; }

    // Discovery response properties
    public int Ping { get; private set; }
    public string Name { get; private set; }
    public int ConnectedPlayers { get; private set; }
    public int MaxPlayers { get; private set; }
    public string FullMissionName { get; private set; }
    public string MissionName { get; private set; }
    public DifficultyType? Difficulty { get; private set; }
    public string DifficultyName { get; private set; }
    public string StageName { get; private set; }
    public string MissionId { get; private set; }
    public GameModeType GameMode { get; private set; }
    public int? Level { get; private set; }
    public int Bots { get; private set; }
    public byte ProtocolVersion { get; private set; }
    public System.Version Version { get; private set; }
    public string VersionString { get; private set; }
    public bool IsDemo { get; private set; }
    public bool IsCompatible { get; private set; }

    /// <summary>
    /// Stays false while IpEndPoint is null, so a string-built entry is never polled until Resolve
    /// succeeds.
    /// </summary>
    public bool IsReadyForNextDiscovery => !IsDisabled && IpEndPoint != null && NetTime.Now >= _nextDiscoveryAt;

    /// <summary>
    /// Only counts after a valid response; entries that never answer are left to the
    /// invalid-response path instead.
    /// </summary>
    public bool HasTimedOut => HasDiscovered && NetTime.Now - _lastDiscoveryAt >= TimeoutDuration;

    private ServerDetail()
    {
      // Ready for a request right away; the start time is backdated one interval, so a reply with
      // no recorded send reports a ping of at least 5000 ms.
      this._nextDiscoveryAt = NetTime.Now;

      this._discoverStartTime = NetTime.Now - DiscoveryInterval;

      this._lastDiscoveryAt = NetTime.Now;
    }

    /// <summary>
    /// Parses "host" or "host:port"; on blank input, extra colons or a bad port it logs and
    /// returns, leaving HostAddress null so Resolve does nothing and the entry is never polled.
    /// </summary>
    public ServerDetail(string address) : this()
    {
      this.FullAddress = address;

      if (string.IsNullOrWhiteSpace(address))
      {
        Logger.Instance.Warn("ServerDirectory: Blank address!");
        return;
      }

      // Check for port number
      string[] split = address.Split(':');
      // Three or more parts, for example an IPv6 literal such as "::1", are rejected rather than
      // guessed at.
      if (split.Length > 2)
      {
        Logger.Instance.Warn("ServerDirectory: Invalid address! " + address);
        return;
      }

      int port = 0;
      if (split.Length == 2)
      {
        // A failed parse leaves port at 0, which the range check below rejects; for example
        // "myhost:abc" is refused, while "myhost:4000" gives Port 4000.
        int.TryParse(split[1], out port);

        if (port < 1 || port > 65535)
        {
          Logger.Instance.Warn("ServerDirectory: Invalid port! " + address);
          return;
        }
      }
      else
      {
        // Default port
        port = 30205;
      }

      this.HostAddress = split[0];
      this.Port = port;
    }

    public ServerDetail(IPEndPoint ipEndPoint) : this()
    {
      this.IpEndPoint = ipEndPoint;

      this.FullAddress = ipEndPoint.ToString();
      this.HostAddress = ipEndPoint.Address.ToString();
      this.Port = ipEndPoint.Port;
    }

    public static ServerDetail CreateDummy(int index)
    {
      // Loopback endpoint with port 30205 + index, filled with fixed sample text and a random ping
      // below 240.
      return new ServerDetail(new IPEndPoint(IPAddress.Loopback, 30205 + index))
        {
          _nextDiscoveryAt = NetTime.Now + 86400,
          _lastDiscoveryAt = NetTime.Now + 86400,

          HasDiscovered = true,
          Ping = MyRandom.Instance.Next(240),
          Name = "Random Player #" + index.ToString("00000") + "'s game",
          ConnectedPlayers = 99,
          MaxPlayers = 99,
          MissionName = "Last Stand: Hotel Floor",
          DifficultyName = "Suicidal",
          StageName = "Day 14/W5",
          VersionString = "v0.12.3.4 DEMO",
          IsCompatible = true
        };
    }

    /// <summary>
    /// Must run before discovery for string-built entries; on a resolution failure IpEndPoint stays
    /// null and the entry is skipped.
    /// </summary>
    public void Resolve()
    {
      if (string.IsNullOrEmpty(this.HostAddress)) return;

      IPAddress result = FindIpAddress(this.HostAddress);
      if (result == null)
      {
        Logger.Instance.Warn("ServerDirectory: Resolution failure! " + this.FullAddress);
        return;
      }

      this.IpEndPoint = new IPEndPoint(result, this.Port);
    }

    public void SendDiscoveryRequest(NetClient client)
    {
      Logger.Instance.Debug("ServerDirectory: Send discovery request to " + this.FullAddress);

      // Schedules the next request and records the send time that ProcessDiscoveryResponse
      // subtracts to get the ping.
      this._nextDiscoveryAt = NetTime.Now + DiscoveryInterval;

      client.DiscoverKnownPeer(this.IpEndPoint);
      _discoverStartTime = NetTime.Now;
    }

    /// <summary>
    /// Lets a caller override the ping reference time, for example when the request was sent by
    /// another route.
    /// </summary>
    public void SetDiscoverStartTime(double value)
    {
      this._discoverStartTime = value;
    }

    /// <summary>
    /// Parses the reply into display fields and schedules the next request; a malformed reply
    /// changes nothing except possibly disabling the entry.
    /// </summary>
    public void ProcessDiscoveryResponse(NetIncomingMessage msg)
    {
      DiscoveryMessage response = new DiscoveryMessage(msg);
      if (!response.IsValid)
      {
        Logger.Instance.Warn("ServerDirectory: Invalid discovery response! " + this.FullAddress);
        // Disable entry if it has never returned valid info
        if (!this.HasDiscovered)
        {
          this.IsDisabled = true;
        }
        return;
      }

      this._lastDiscoveryAt = msg.ReceiveTime;

      this.HasDiscovered = true;

      // Round trip in milliseconds, for example a send at 100.000 s and a receive at 100.045 s
      // gives 45.
      this.Ping = Convert.ToInt32((msg.ReceiveTime - _discoverStartTime) * 1000);

      // Filtered and cut to 30 characters before the demo prefix is added, so demo names can run
      // up to 37 characters.
      this.Name = response.Name.Filter().TrimAndTruncate(30);
      if (response.IsDemo)
      {
        this.Name = "[DEMO] " + this.Name;
      }

      this.ConnectedPlayers = response.ConnectedPlayers;
      this.MaxPlayers = response.MaxPlayers;

      this.FullMissionName = response.MissionName;
      // The untruncated name is kept in FullMissionName because game-mode detection below matches
      // on its prefix.
      this.MissionName = this.FullMissionName.TrimAndTruncate(30);
      if (string.IsNullOrEmpty(this.MissionName)) this.MissionName = "N/A";

      this.Difficulty = response.Difficulty;
      this.DifficultyName = this.Difficulty?.ToString() ?? "N/A";

      this.StageName = response.StageName.TrimAndTruncate(15);
      if (string.IsNullOrEmpty(this.StageName)) this.StageName = "N/A";

      this.MissionId = response.MissionId;

      // An explicit mode in the reply wins; otherwise the mode is guessed from the mission name
      // prefix.
      this.GameMode = response.Mode ?? GetModeFromMissionName(this.FullMissionName);

      this.Level = response.Level;

      this.Bots = response.Bots;

      this.ProtocolVersion = response.ProtocolVersion;

      this.Version = response.Version;
      string demoSuffix = response.IsDemo ? "DEMO" : "";
      // With no version the string is just "DEMO" or empty; otherwise for example "v" + formatted
      // version + " DEMO".
      this.VersionString = this.Version != null ? "v" + this.Version.ToMyFormat() + " " + demoSuffix : demoSuffix;

      this.IsDemo = response.IsDemo;

      // Only a protocol version of 62 keeps the entry compatible; otherwise the mission,
      // difficulty and stage text is replaced so no detail from the other version is shown.
      this.IsCompatible = true;
      if (!this.IsCompatible || this.ProtocolVersion != 62)
      {
        this.IsCompatible = false;

        // No info details for now
        this.MissionName = "INCOMPATIBLE VERSION";

        this.DifficultyName = "";

        this.StageName = "";
      }

      if (this._hasReceivedFirstResponse)
      {
        this._nextDiscoveryAt = NetTime.Now + DiscoveryInterval;
      }
      else
      {
        // Discover more eagerly until the client can get into lobby
        this._hasReceivedFirstResponse = true;
        this._nextDiscoveryAt = NetTime.Now;
      }

      // Adds any characters in the server name that the dynamic font lacks, so the list can draw
      // them.
      ContentProvider.MediumDynamicFont.AddGlyphsIfMissing(this.Name);
    }

    /// <summary>
    /// Case-insensitive prefix match, for example "last stand: hotel" maps to LastStand; any other
    /// prefix gives None.
    /// </summary>
    private static GameModeType GetModeFromMissionName(string missionName)
    {
      if (missionName.StartsWithIgnoreCase("Campaign:")) return GameModeType.Campaign;
      if (missionName.StartsWithIgnoreCase("Last Stand:")) return GameModeType.LastStand;
      if (missionName.StartsWithIgnoreCase("Eradication:")) return GameModeType.Eradication;
      return GameModeType.None;
    }

    /// <summary>
    /// Resolution errors that raise SocketException become null, which Resolve treats as failure.
    /// </summary>
    private static IPAddress FindIpAddress(string host)
    {
      try
      {
        return NetUtility.Resolve(host);
      }
      catch (SocketException)
      {
      }

      return null;
    }

    /// <summary>
    /// Clearing HasDiscovered stops HasTimedOut from firing again, and IsDisabled stops further
    /// polling.
    /// </summary>
    public void Timeout()
    {
      Logger.Instance.Debug("ServerDirectory: " + this.FullAddress + " timed out");

      this.HasDiscovered = false;
      this.IsDisabled = true;
    }
  }
}
