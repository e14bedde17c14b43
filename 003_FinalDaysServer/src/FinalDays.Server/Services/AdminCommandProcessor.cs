/*
 * Parses chat text of the form '/command value' and runs the matching admin action: skipping
 * stages, spawning power-ups, enemies or map objects near the sender, granting ammo, freezing AI,
 * or making enemies hunt or die. IsAdminCommand and ProcessCommand both use GetCommand to pull out
 * the word after the slash and look it up in the command table. ProcessCommand then passes the
 * rest of the text, from GetValue, to the handler as its argument. Each successful action goes
 * through LogCommand, which writes it to the server log and announces it to all players in chat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services.Logging;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services
{
    internal class AdminCommandProcessor
    {
        /// <summary>
        /// Keys are lower-case and the dictionary uses the default case-sensitive comparer, so
        /// '/Skip' is not recognised while '/skip' is. Each handler receives the sender and the
        /// argument text, which can be null.
        /// </summary>
        private readonly Dictionary<string, Action<ServerPlayer, string>> _commandStrategy;
        private readonly GameServer _server;

        public AdminCommandProcessor(GameServer server)
        {
            // Commands that take no argument are wrapped in lambdas that discard the value. The
            // handlers read _server only when invoked, so filling this table before _server is
            // assigned does not affect them.
            _commandStrategy = new Dictionary<string, Action<ServerPlayer, string>>
            {
                { "skip", ProcessSkip },
                { "spawn", ProcessSpawn },
                { "giveammo", ProcessGiveAmmo },
                { "toggleai", (player, value) => ProcessToggleAi(player) },
                { "huntme", (player, value) => ProcessHuntMe(player) },
                { "killall", (player, value) => ProcessKillAll(player) },
            };

            _server = server;
        }

        /// <summary>
        /// Returns false for text that is only '/', does not start with '/', or names a command
        /// missing from the table, such as 'hello' or '/fly'. The text must not be null, because
        /// GetCommand calls Trim on it.
        /// </summary>
        public bool IsAdminCommand(string text)
        {
            string command = GetCommand(text);
            if (String.IsNullOrEmpty(command))
                return false;

            return _commandStrategy.ContainsKey(command);
        }

        public void ProcessCommand(ServerPlayer player, string text)
        {
            string command = GetCommand(text);
            if (String.IsNullOrEmpty(command))
                return;

            if (!_commandStrategy.ContainsKey(command))
                return;

            // Only reached for a known command. The value is everything after the first space, so
            // '/spawn 5 crate' hands 'spawn' the value '5 crate'.
            string value = GetValue(text);
            _commandStrategy[command].Invoke(player, value);
        }

        /// <summary>
        /// Strips surrounding whitespace, requires a leading '/', and returns the characters
        /// between the slash and the first space, or the end of the text. For example, '  /skip 3'
        /// gives 'skip', while '/' and 'skip 3' give null.
        /// </summary>
        private static string GetCommand(string text)
        {
            text = text.Trim();
            if (text.Length <= 1)
                return null;

            if (text[0] != '/')
                return null;

            int index = text.IndexOf(' ', 1);

            if (index < 0)
                index = text.Length;

            return text.Substring(1, index - 1);
        }

        /// <summary>
        /// Only the start is trimmed, so inner and trailing spaces stay in the value. Returns null
        /// when there is no space or when the only space is the last character: '/skip ' gives
        /// null, while '/skip  3' gives ' 3'.
        /// </summary>
        private static string GetValue(string text)
        {
            text = text.TrimStart();
            int index = text.IndexOf(' ', 1);

            if (index < 0 || index == text.Length - 1)
                return null;

            return text.Substring(index + 1);
        }

        private void ProcessSkip(ServerPlayer player, string value)
        {
            // A missing value, non-numeric text or a count below 1 is dropped with no log entry or
            // chat message.
            if (!Int32.TryParse(value, out int levelsToSkip))
                return;

            if (levelsToSkip < 1)
                return;

            LogCommand(player, $"skipped {levelsToSkip} stage(s)");

            _server.StageManager.SkipStages(levelsToSkip);
        }

        private void ProcessSpawn(ServerPlayer player, string value)
        {
            if (value == null)
                return;

            // Accepted forms are 'name', with a count of 1, or 'count name'. Anything else falls
            // through to the debug log, including a doubled space, which makes Split produce an
            // empty element and a third part.
            bool validObjectEntered = false;
            string[] elements = value.Split(' ');

            string objectName = null;
            int count = 1;

            if (elements.Length == 1)
            {
                validObjectEntered = true;
                objectName = value;
            }
            else if (elements.Length == 2 && Int32.TryParse(elements[0], out count))
            {
                validObjectEntered = true;
                // Counts are held to 1–50, so '/spawn 80 barrel' spawns 50 barrels and '/spawn 0
                // crate' spawns one.
                count = MathHelper.Clamp(count, min: 1, max: 50);
                objectName = elements[1];
            }

            if (validObjectEntered)
            {
                // The spawners are tried in a fixed order and the first that recognises the name
                // wins, so a name valid as both a power-up and an enemy type spawns the power-up.
                if (TrySpawnPowerUp(player, objectName, count))
                    return;

                if (TrySpawnEnemy(player, objectName, count))
                    return;

                if (TrySpawnCrate(player, objectName, count))
                    return;

                if (TrySpawnBarrel(player, objectName, count))
                    return;

                if (TrySpawnTankTrap(player, objectName, count))
                    return;
            }

            Logger.Instance.Debug($"Player #{player.Id} tried to spawn an invalid object: {value}");
        }

        private bool TrySpawnPowerUp(ServerPlayer player, string value, int count)
        {
            // Enum.TryParse ignores case and also accepts numeric strings, so a parsed value can
            // lie outside the named members; IsDefined is the second gate.
            if (!Enum.TryParse(value, ignoreCase: true, result: out PowerUpType type))
                return false;

            if (!type.IsDefined())
                return false;

            LogCommand(player, $"spawned {count} '{type}' power-up(s)");

            for (int i = 0; i < count; i++)
                _server.SpawnPowerUp(type, GetObjectSpawnPosition(player));

            return true;
        }

        private bool TrySpawnEnemy(ServerPlayer player, string value, int count)
        {
            // 'randomenemy' is checked before the enum parse. The type is then drawn separately
            // for each enemy, so one batch can mix types.
            bool randomEnemySelected = String.Equals(value, "randomenemy", StringComparison.OrdinalIgnoreCase);

            NpcType type = default(NpcType);
            if (!randomEnemySelected)
            {
                if (!Enum.TryParse(value, ignoreCase: true, result: out type))
                    return false;

                if (!type.IsDefined())
                    return false;
            }

            // For example, 3 Zombies log "spawned 3 'Zombie' enemies", and 1 random enemy logs
            // "spawned 1 random enemy".
            LogCommand(player, $"spawned {count} {(randomEnemySelected ? "random" : $"'{type}'")} enem{(count > 1 ? "ies" : "y")}");

            for (int i = 0; i < count; i++)
            {
                if (randomEnemySelected)
                {
                    // The thresholds at 0.5 and 0.8 give a Zombie for draws below 0.5, a Darter
                    // from 0.5 up to 0.8, and a Bloat for the rest.
                    float probability = MyRandom.Instance.NextSingle();

                    if (probability < 0.5f)
                        type = NpcType.Zombie;
                    else if (probability < 0.8f)
                        type = NpcType.Darter;
                    else
                        type = NpcType.Bloat;
                }

                // Enemies are placed 1 to 2 units from the player in a random direction and
                // flagged as commanded. The other spawners use GetObjectSpawnPosition instead.
                float distanceFromPlayer = MyRandom.Instance.NextSingleInclusive(1f, 2f);
                float angle = MyRandom.Instance.NextAngle();
                _server.SpawnEnemy(type, player.Body.Position + MyMath.AngleToVector(angle, distanceFromPlayer), isCommanded: true);
            }

            return true;
        }

        private bool TrySpawnCrate(ServerPlayer player, string value, int count)
        {
            if (!String.Equals(value, "crate", StringComparison.OrdinalIgnoreCase))
                return false;

            LogCommand(player, $"spawned {count} crate(s)");

            for (int i = 0; i < count; i++)
                _server.GameObjects.Add(new ServerBox(_server, GetObjectSpawnPosition(player), 0f, BoxType.Standard, null));

            return true;
        }

        private bool TrySpawnBarrel(ServerPlayer player, string value, int count)
        {
            if (!String.Equals(value, "barrel", StringComparison.OrdinalIgnoreCase))
                return false;

            LogCommand(player, $"spawned {count} barrel(s)");

            for (int i = 0; i < count; i++)
                _server.GameObjects.Add(new ServerBarrel(_server, GetObjectSpawnPosition(player), 0f));

            return true;
        }

        private bool TrySpawnTankTrap(ServerPlayer player, string value, int count)
        {
            if (!String.Equals(value, "tanktrap", StringComparison.OrdinalIgnoreCase))
                return false;

            LogCommand(player, $"spawned {count} tank trap(s)");

            for (int i = 0; i < count; i++)
                _server.GameObjects.Add(new ServerTankTrap(_server, GetObjectSpawnPosition(player), 0f));

            return true;
        }

        /// <summary>
        /// Offsets both axes by a positive amount bounded by 1 and 1.1. Power-ups, crates, barrels
        /// and tank traps therefore land in a small cluster on one diagonal side of the player
        /// rather than on the player.
        /// </summary>
        private static Vector2 GetObjectSpawnPosition(ServerPlayer player)
        {
            return player.Body.Position + new Vector2
            {
                X = MyRandom.Instance.NextSingle(1f, 1.1f),
                Y = MyRandom.Instance.NextSingle(1f, 1.1f),
            };
        }

        private void ProcessGiveAmmo(ServerPlayer player, string value)
        {
            if (!TryGiveAmmo(player, value))
                Logger.Instance.Debug($"'{player.Name}' tried to give themself an invalid ammo type: {value}");
        }

        private bool TryGiveAmmo(ServerPlayer player, string value)
        {
            // 'all' is checked before the enum parse and grants every WeaponType except Standard,
            // each through the same PickUpWeapon call a single type uses.
            if (String.Equals(value, "all", StringComparison.OrdinalIgnoreCase))
            {
                LogCommand(player, "gave themself all ammo types");

                foreach (WeaponType type in EnumExtensions.GetValues<WeaponType>().Where(t => t != WeaponType.Standard))
                    player.PickUpWeapon(null, type);

                return true;
            }

            if (!Enum.TryParse(value, ignoreCase: true, result: out WeaponType weaponType))
                return false;

            if (!weaponType.IsDefined())
                return false;

            LogCommand(player, $"gave themself '{weaponType}' ammo");

            player.PickUpWeapon(null, weaponType);

            return true;
        }

        private void ProcessToggleAi(ServerPlayer player)
        {
            // The flag is static, so freezing affects the whole server and a second '/toggleai'
            // unfreezes. It is flipped before logging so the message reports the new state.
            ServerOptions.IsAiFrozen = !ServerOptions.IsAiFrozen;

            LogCommand(player, $"{(ServerOptions.IsAiFrozen ? "froze" : "unfroze")} AI");
        }

        private void ProcessHuntMe(ServerPlayer player)
        {
            LogCommand(player, "commanded all enemies to hunt them");

            // Only enabled enemies are targeted; disabled ones still in GameObjects are left
            // alone.
            IEnumerable<ServerEnemy> enemies = _server.GameObjects.OfType<ServerEnemy>().Where(e => e.IsEnabled);
            foreach (ServerEnemy enemy in enemies)
                enemy.Behaviour.HuntPlayer(player);
        }

        private void ProcessKillAll(ServerPlayer player)
        {
            LogCommand(player, "killed all enemies");

            IEnumerable<ServerEnemy> enemies = _server.GameObjects.OfType<ServerEnemy>().Where(e => e.IsEnabled);
            // ToList snapshots the enemies first, so anything a kill changes in GameObjects cannot
            // disturb the loop. Each enemy takes a hit equal to its current health.
            foreach (ServerEnemy enemy in enemies.ToList())
                enemy.Damage(new DamageDetail(DamageType.Hit, enemy.Health));
        }

        /// <summary>
        /// The log line names the player by Id and the chat broadcast by Name, with message
        /// appended after either. Callers therefore phrase message as a past-tense predicate such
        /// as 'killed all enemies'.
        /// </summary>
        private void LogCommand(ServerPlayer player, string message)
        {
            Logger.Instance.Info($"Player #{player.Id} " + message);

            _server.SendMessageToAllPlayers($"'{player.Name}' " + message, ChatMessageType.TrivialMessage);
        }
    }
}
