using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Weapons;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;

namespace FinalDays.Server.Services.GameObjects
{
    /// <summary>
    /// Burns an enemy: a number of fire hits, one a second.
    /// </summary>
    internal class DotApplier
    {
        private const int TicksPerHit = GameServer.Framerate;

        private readonly GameServer _server;
        private readonly ServerEnemy _enemy;
        private int _damagePerHit;
        private int _hitsRemaining;
        private int _ticksUntilHit;
        private GameObject _damagedBy;
        private WeaponType? _weapon;

        public DotApplier(GameServer server, ServerEnemy enemy)
        {
            _server = server;
            _enemy = enemy;
        }

        public void Initialise(int damagePerHit, int hits, GameObject damagedBy, WeaponType? weapon)
        {
            _damagePerHit = damagePerHit;
            _hitsRemaining = hits;
            _ticksUntilHit = TicksPerHit;
            _damagedBy = damagedBy;
            _weapon = weapon;
        }

        public void Update()
        {
            if (_hitsRemaining <= 0 || _server.IsPaused || --_ticksUntilHit > 0)
            {
                return;
            }

            _hitsRemaining--;
            _ticksUntilHit = TicksPerHit;
            _enemy.Damage(new DamageDetail(DamageType.FireDot, _damagePerHit)
            {
                DamagedBy = _damagedBy,
                AssociatedWeapon = _weapon,
                ContactPoint = _enemy.Body.Position
            });
        }
    }
}
