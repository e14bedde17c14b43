namespace FinalDays.Server.Services.Server
{
  using FinalDays.Common.Definitions;
  using FinalDays.Common.Models.Missions;

  public class ServerStartOptions
  {
    public int MaxPlayers { get; set; }

    public ServerVisibilityType Visibility { get; set; }

    public int Port { get; set; }

    public bool IsHidden { get; set; }

    public bool IsUpnpDisabled { get; set; }

    public string Name { get; set; }

    public MissionDetail StartMission { get; set; }

    // flag that determines if the server was started by the player (not headless mode)
    public bool IsSelfHosted { get; set; }

    public DifficultyType Difficulty { get; set; }

    // tutorial, underground etc
    public int StartLevel { get; set; }

    public int Bots { get; set; }

    public bool DoBotsSpawnWithoutOthers { get; set; }

    public bool AreBotsAllLeaders { get; set; }

    // flags that the lobby was spawned as a result of matchmaking
    public bool DidUseMatchmaking { get; set; }

    public ServerStartOptions()
    {
      MaxPlayers = 16;
      Port = 30205;
      Name = "";
      Difficulty = DifficultyType.Veteran;
      StartLevel = 0;
    }
  }
}
