/*
 * Keeps a snapshot of a player's health, armour and solo bonus so callers can detect changes. The
 * constructor takes the first snapshot, HasChanged compares it field by field with the live
 * values, and Update copies them again once a change has been handled.
 */
namespace FinalDays.Server.Services.Network
{
  using FinalDays.Server.Models.GameObjects;

  internal class PlayerVitalsTracker
  {
    private readonly ServerPlayer _player;

    public int Health { get; private set; }

    public int Armour { get; private set; }

    public float SoloBonus { get; private set; }

    #region Object Construction
    public PlayerVitalsTracker(ServerPlayer player)
    {
      _player = player;

      Update();
    }
    #endregion

    #region Public Methods
    public bool HasChanged()
    {
      if (Health != _player.Health)
      {
        return true;
      }

      if (Armour != _player.Armour)
      {
        return true;
      }

      if (SoloBonus != _player.SoloBonus)
      {
        return true;
      }

      return false;
    }

    public void Update()
    {
      Health = _player.Health;
      Armour = _player.Armour;
      SoloBonus = _player.SoloBonus;
    }
    #endregion
  }
}
