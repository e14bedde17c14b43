/*
 * Holds the settings that decide how a game session starts, either joining a server or hosting
 * one. The constructor fills in the shared defaults. The static factories then layer
 * scenario-specific values on top: joining sets an address and port, and private hosting sets a
 * hidden LAN server. Training reuses the private-host options and narrows them further, so any
 * change to CreatePrivateGameOptions also reaches training games.
 */
namespace FinalDays.Client.Models
{
  using System.Net;
  using Common.Definitions;
  using Common.Models;
  using Common.Models.Missions;
  using Common.Models.Perks;

  internal class GameStartOptions
  {
    public string ServerAddress { get; set; }

    public bool IsHosting { get; set; }

    public int ServerMaxPlayers { get; set; }

    public ServerVisibilityType Visibility { get; set; }

    public int ServerPort { get; set; }

    public PerkType PerkType { get; set; }

    public bool IsServerHidden { get; set; }

    public bool IsUpnpDisabled { get; set; }

    public MissionDetail Mission { get; set; }

    public DifficultyType Difficulty { get; set; }

    public bool WillSkipPortCheck { get; set; }

    public bool IsTrainingMode { get; set; }

    public int StartLevel { get; set; }

    public int Bots { get; set; }

    public bool DoBotsSpawnWithoutOthers { get; set; }

    public bool AreBotsAllLeaders { get; set; }
    
    public bool DidUseMatchmaking { get; set; }

    public IPEndPoint ServerEndPoint { get; set; }

    /// <summary>
    /// Defaults shared by every instance: port 30205, normal perks, Veteran difficulty, port check
    /// enabled, not training, start level 0; the factories override only what differs.
    /// </summary>
    public GameStartOptions()
    {
      ServerPort = 30205;

      PerkType = PerkType.Normal;

      Difficulty = DifficultyType.Veteran;

      WillSkipPortCheck = false;
      IsTrainingMode = false;

      StartLevel = 0;
    }

    public static GameStartOptions CreateJoinOptions(string address)
    {
      // 30205 is handed to HostAddress alongside the raw address, so the parsed Address and Port
      // come from that helper rather than from the constructor default.
      HostAddress hostAddress = new HostAddress(address, 30205);

      return new GameStartOptions
        {
          ServerAddress = hostAddress.Address,
          ServerPort = hostAddress.Port
        };
    }

    public static GameStartOptions CreatePrivateGameOptions()
    {
      // Hosted game limited to 4 players, marked LAN and hidden, with port 0 in place of the
      // constructor's 30205.
      return new GameStartOptions
        {
          IsHosting = true,

          ServerMaxPlayers = 4,

          ServerPort = 0,

          Visibility = ServerVisibilityType.Lan,
          IsServerHidden = true
        };
    }

    public static GameStartOptions CreateTrainingOptions()
    {
      // Starts from the private-host settings, then replaces the mission, caps players at 1 and
      // sets the training flag; the hidden LAN visibility carries over unchanged.
      GameStartOptions options = CreatePrivateGameOptions();
      options.Mission = new TrainingMissionDetail();
      options.ServerMaxPlayers = 1;
      options.IsTrainingMode = true;
      return options;
    }
  }
}
