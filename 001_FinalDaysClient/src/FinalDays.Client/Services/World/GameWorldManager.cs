/*
 * Coordinates split-screen local play: up to four GameWorld instances, one per local controller,
 * each with its own connection state, packet processor and renderer. It creates the worlds and
 * subscribes to their disconnect, shared-packet, object-state and object-event notifications, then
 * passes each one on to every other world with sound muted, so replayed effects are only heard
 * from the world that raised them. Update runs PreUpdate and Update on all worlds, then copies
 * each local player's physics into its sibling worlds. Draw splits the screen into viewports,
 * renders every world, composites them onto the main render target and draws divider lines. The
 * manager also tracks which world holds the first-player and chat roles, and which shared object
 * sounds have already played.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Client.Models;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.Map;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Graphics;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Client.Services.World
{
    /// <summary>
    /// Worlds are kept in join order, and index 0 is treated as the primary world: it supplies the
    /// player count and inherits roles when another world is removed.
    /// </summary>
    class GameWorldManager : IEnumerable<GameWorld>, IDisposable
    {
        public event EventHandler<DisconnectEventArgs> Disconnected;

        public SoundEffectManager SoundEffectManager { get; }

        private readonly GameScreen _gameScreen;
        private readonly GameStartOptions _gameStartOptions;
        private readonly GraphicsDevice _graphicsDevice;
        private readonly PrimitiveBatch _primitiveBatch;

        /// <summary>
        /// Set once; later calls to SetServerId are ignored while this holds a non-empty value.
        /// </summary>
        private string _serverId;
        /// <summary>
        /// Taken from the first world and passed to every later world when it is created, so all
        /// local worlds carry the same group id.
        /// </summary>
        private long? _networkGroupId;

        /// <summary>
        /// Sizes both the world list and the viewport array; UpdateViewports only has layouts for
        /// counts 2 to 4.
        /// </summary>
        public const int MaxLocalPlayers = 4;
        private readonly List<GameWorld> _gameWorlds;
        /// <summary>
        /// Recomputed in AddPlayer and on every multi-world Draw; slots at or beyond the current
        /// world count may hold old layouts.
        /// </summary>
        private readonly Viewport[] _viewports;
        /// <summary>
        /// For each sound type, the object ids whose shared sound has already played once; used by
        /// SharedObjectSoundBegin.
        /// </summary>
        private readonly Dictionary<SharedSoundType, HashSet<int>> _playedObjectSounds;

        /// <summary>
        /// Last player count sent to the Steam friend group, so the size is only pushed when it
        /// changes.
        /// </summary>
        private long _lastPlayerCount;

        public int Count => _gameWorlds.Count;
        public GameWorld this[int i] => _gameWorlds[i];

        public bool AreAnyBlockingInput => _gameWorlds.Any(w => w.IsBlockingInput);

        public bool HasDoneSteamAuth { get; set; }

        /// <summary>
        /// Every SharedSoundType value gets an empty set here, so SharedObjectSoundBegin can index
        /// the dictionary without a key check.
        /// </summary>
        public GameWorldManager(GameScreen gameScreen, GameStartOptions gameStartOptions)
        {
            _gameScreen = gameScreen;
            _gameStartOptions = gameStartOptions;
            _graphicsDevice = _gameScreen.ScreenManager.GraphicsDevice;
            _primitiveBatch = new PrimitiveBatch(_graphicsDevice);

            _gameWorlds = new List<GameWorld>(MaxLocalPlayers);
            _viewports = new Viewport[MaxLocalPlayers];
            SoundEffectManager = new SoundEffectManager();
            _playedObjectSounds = new Dictionary<SharedSoundType, HashSet<int>>();
            foreach (SharedSoundType type in EnumExtensions.GetValues<SharedSoundType>())
            {
                _playedObjectSounds.Add(type, new HashSet<int>());
            }
        }

        /// <summary>
        /// The first non-empty id wins. For example, after SetServerId("a") a later
        /// SetServerId("b") returns early and the friend group keeps "a".
        /// </summary>
        public void SetServerId(string id)
        {
            if (!string.IsNullOrEmpty(_serverId))
            {
                return;
            }
            _serverId = id;
            Logger.Instance.Debug("Server unique identifier is: " + _serverId);
            SteamApiHelper.SetFriendGroupId(_serverId);
        }

        /// <summary>
        /// Doesn't check the count, so it is meant for an empty manager. The new world is created
        /// while _networkGroupId is still null, and its own group id then becomes the one later
        /// worlds receive.
        /// </summary>
        public void AddFirstPlayer(int controllerIndex)
        {
            GameWorld gameWorld = CreateGameWorld(controllerIndex);
            gameWorld.IsFirstPlayer = true;
            gameWorld.DoesAllowChat = true;
            _networkGroupId = gameWorld.NetworkGroupId;

            _gameWorlds.Add(gameWorld);
            // Mouse trapping is only turned on when the first player uses controller index -1.
            InputHandler.IsMouseTrappingEnabled = controllerIndex == -1;
            ClientBenchmarks.Initialise();
        }

        public void AddPlayer(int controllerIndex)
        {
            // Requests beyond four players, or any request in training mode, are silently ignored.
            if (_gameWorlds.Count >= MaxLocalPlayers || _gameStartOptions.IsTrainingMode)
            {
                return;
            }
            Logger.Instance.Debug($"GameWorldManager.AddPlayer (controllerId: {controllerIndex})");

            // Ensures graphics operations use the right game world's local player UI context while it's being initialised
            Viewport original = _graphicsDevice.Viewport;
            // Lays out the screen for the count after this add, and points the device at the slot
            // the new world will take. With one world on a landscape screen, the layout is for two
            // players and the new world is set up in _viewports[1], the right half.
            UpdateViewports(original, _gameWorlds.Count + 1);
            _graphicsDevice.Viewport = _viewports[_gameWorlds.Count];
            GameWorld gameWorld = CreateGameWorld(controllerIndex);
            // The viewport is restored straight away, because Draw and other code read the device
            // viewport as the full screen.
            _graphicsDevice.Viewport = original;

            // A world on controller -1 takes over chat: any world that allowed it has its pending
            // entry cancelled and loses the role.
            if (controllerIndex == -1)
            {
                foreach (GameWorld world in _gameWorlds.Where(w => w.DoesAllowChat))
                {
                    world.ChatMessageEntry.Cancel();
                    world.DoesAllowChat = false;
                }
                gameWorld.DoesAllowChat = true;
                InputHandler.IsMouseTrappingEnabled = true;
            }

            _gameWorlds.Add(gameWorld);
        }

        /// <summary>
        /// Builds a world wired to this manager. In exhibit mode with a private server, controller
        /// indexes 0 to 3 get fixed colour names; any other index keeps the configured player name.
        /// </summary>
        private GameWorld CreateGameWorld(int controllerIndex)
        {
            string playerName = GameOptions.PlayerName;
            if (GlobalOptions.IsExhibitMode && _gameStartOptions.Visibility == ServerVisibilityType.Private)
            {
                switch (controllerIndex)
                {
                    case 0: playerName = "Red"; break;
                    case 1: playerName = "Green"; break;
                    case 2: playerName = "Blue"; break;
                    case 3: playerName = "Yellow"; break;
                }
            }
            GameWorld gameWorld = new GameWorld(_gameScreen, _gameStartOptions, controllerIndex, _networkGroupId, this,
                playerName);

            gameWorld.Disconnected += OnDisconnect;
            gameWorld.PacketProcessor.SharedPacketReceived += OnSharedPacketReceived;
            gameWorld.LocalObjectStateChanged += OnLocalObjectStateChange;
            gameWorld.LocalObjectEventOccurred += OnLocalObjectEvent;

            return gameWorld;
        }

        private void OnDisconnect(object sender, DisconnectEventArgs e)
        {
            Disconnected?.Invoke(sender, e);
        }

        /// <summary>
        /// Removes the world and hands its first-player and chat roles to whichever world is now at
        /// index 0. Example: with three worlds, removing world 0 makes the former world 1 the first
        /// player. The removed world is disposed, so the caller must not use it again.
        /// </summary>
        public void RemoveWorld(GameWorld gameWorld)
        {
            _gameWorlds.Remove(gameWorld);
            if (_gameWorlds.Count > 0)
            {
                if (gameWorld.IsFirstPlayer)
                {
                    _gameWorlds[0].IsFirstPlayer = true;
                }
                if (gameWorld.DoesAllowChat)
                {
                    _gameWorlds[0].DoesAllowChat = true;
                }
            }
            if (gameWorld.ControllerIndex == -1)
            {
                InputHandler.IsMouseTrappingEnabled = false;
            }

            gameWorld.Dispose();
        }

        public bool IsControllerAssigned(int controllerIndex)
        {
            foreach (GameWorld world in _gameWorlds)
            {
                if (world.ControllerIndex == controllerIndex)
                {
                    return true;
                }
            }
            return false;
        }

        public void Update(GameTime gameTime)
        {
            if (_gameWorlds.IsEmpty())
            {
                return;
            }
            
            // Ends the previous frame's measurement, if one is running, before starting a new one,
            // so each sample spans from one Update to the next.
            ClientBenchmarks.UpdateDuration.FinishIfMeasured();
            ClientBenchmarks.UpdateDuration.Start();

            // With a single world there are no sibling copies to keep in sync, so the cross-world
            // physics step is skipped.
            if (_gameWorlds.Count == 1)
            {
                _gameWorlds[0].PreUpdate(gameTime);
                _gameWorlds[0].Update(gameTime);
            }
            else
            {
                // Every world finishes PreUpdate before any Update runs, and physics is copied
                // only after all worlds have updated, so each copy uses this frame's results.
                foreach (GameWorld gameWorld in _gameWorlds)
                {
                    gameWorld.PreUpdate(gameTime);
                }
                foreach (GameWorld gameWorld in _gameWorlds)
                {
                    gameWorld.Update(gameTime);
                }
                foreach (GameWorld gameWorld in _gameWorlds)
                {
                    UpdateLocalPlayerPhysicsFromOtherWorlds(gameWorld);
                }
            }

            // The count is read from world 0 only, since every local world shares one session.
            int playerCount = _gameWorlds[0].GameObjects.Players.Count;
            if (playerCount != _lastPlayerCount)
            {
                SteamApiHelper.SetFriendGroupSize(playerCount);
                _lastPlayerCount = playerCount;
            }
        }

        /// <summary>
        /// For each other world whose local player exists and is enabled, finds the object with
        /// that player's id in this world and overwrites its body physics with the other world's
        /// body, ignoring contacts. An object that player is dragging is mirrored the same way.
        /// Objects missing or disabled in this world are skipped.
        /// </summary>
        private void UpdateLocalPlayerPhysicsFromOtherWorlds(GameWorld gameWorld)
        {
            foreach (GameWorld otherGameWorld in _gameWorlds)
            {
                if (otherGameWorld == gameWorld || otherGameWorld.LocalPlayer == null ||
                    !otherGameWorld.LocalPlayer.IsEnabled)
                {
                    continue;
                }
                GameObject other = gameWorld.GameObjects.Find(otherGameWorld.LocalPlayer.Id);
                if (other != null && other.IsEnabled)
                {
                    other.Body.CopyPhysicsFromOtherBodyIgnoringContacts(otherGameWorld.LocalPlayer.Body);
                }
                if (otherGameWorld.LocalPlayer.DraggedObject != null)
                {
                    GameObject collidableObject = gameWorld.GameObjects.Find(otherGameWorld.LocalPlayer.DraggedObject.Id);
                    if (collidableObject != null && collidableObject.IsEnabled)
                    {
                        collidableObject.Body.CopyPhysicsFromOtherBodyIgnoringContacts(otherGameWorld.LocalPlayer.DraggedObject.Body);
                    }
                }
            }
        }
        
        /// <summary>
        /// Matches by id against every world's local player; worlds that have no local player yet
        /// never match.
        /// </summary>
        public bool IsLocalPlayer(Player player)
        {
            foreach (GameWorld gameWorld in _gameWorlds)
            {
                if (player.Id == gameWorld.LocalPlayer?.Id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each world first renders for its viewport. Then the main render target is selected and
        /// each result is drawn into that viewport. A single world uses the device's current
        /// viewport directly.
        /// </summary>
        public void Draw()
        {
            if (_gameWorlds.IsEmpty())
            {
                return;
            }
            
            ClientBenchmarks.AllWorldsDraw.Start();
            if (_gameWorlds.Count == 1)
            {
                WorldRenderer renderer = _gameWorlds[0].Renderer;
                renderer.Render(_graphicsDevice.Viewport);
                _graphicsDevice.SetRenderTarget(_gameScreen.ScreenManager.MainRenderTarget);
                renderer.Draw();
            }
            else
            {
                // Clears first so that screen areas outside every viewport, such as the sides of a
                // centred third viewport, show black.
                _graphicsDevice.ClearTarget(Color.Black);
                Viewport fullViewport = _graphicsDevice.Viewport;

                UpdateViewports(fullViewport, _gameWorlds.Count);
                for (int i = 0; i < _gameWorlds.Count; ++i)
                {
                    _gameWorlds[i].Renderer.Render(_viewports[i]);
                }
                _graphicsDevice.SetRenderTarget(_gameScreen.ScreenManager.MainRenderTarget);
                for (int i = 0; i < _gameWorlds.Count; ++i)
                {
                    _graphicsDevice.Viewport = _viewports[i];
                    _gameWorlds[i].Renderer.Draw();
                }
                // Restores the full viewport before drawing the dividers, because
                // DrawViewportLines reads the screen size from it.
                _graphicsDevice.Viewport = fullViewport;

                DrawViewportLines();
            }
            ClientBenchmarks.AllWorldsDraw.Finish();
        }

        /// <summary>
        /// Integer halves give any odd pixel to the second half. For example, a width of 1921
        /// splits into 960 and 961. For three players on a landscape screen, two viewports share
        /// the top half and the third is centred below, starting at Width/4. On a portrait screen,
        /// two are stacked on the left and the third sits on the right, starting at Height/4. Other
        /// counts leave the array unchanged.
        /// </summary>
        private void UpdateViewports(Viewport fullViewport, int count)
        {
            if (count == 2)
            {
                if (fullViewport.Width >= fullViewport.Height)
                {
                    int halfWidth = fullViewport.Width / 2;
                    _viewports[0] = new Viewport(0, 0, halfWidth, fullViewport.Height);
                    _viewports[1] = new Viewport(halfWidth, 0, fullViewport.Width - halfWidth, fullViewport.Height);
                }
                else
                {
                    int halfHeight = fullViewport.Height / 2;
                    _viewports[0] = new Viewport(0, 0, fullViewport.Width, halfHeight);
                    _viewports[1] = new Viewport(0, halfHeight, fullViewport.Width, fullViewport.Height - halfHeight);
                }
            }
            else if (count == 3)
            {
                int halfWidth = fullViewport.Width / 2;
                int halfHeight = fullViewport.Height / 2;
                if (fullViewport.Width >= fullViewport.Height)
                {
                    _viewports[0] = new Viewport(0, 0, halfWidth, halfHeight);
                    _viewports[1] = new Viewport(halfWidth, 0, fullViewport.Width - halfWidth, halfHeight);
                    _viewports[2] = new Viewport(fullViewport.Width / 4, halfHeight, halfWidth, fullViewport.Height - halfHeight);
                }
                else
                {
                    _viewports[0] = new Viewport(0, 0, halfWidth, halfHeight);
                    _viewports[1] = new Viewport(0, halfHeight, halfWidth, fullViewport.Height - halfHeight);
                    _viewports[2] = new Viewport(halfWidth, fullViewport.Height / 4, fullViewport.Width - halfWidth, halfHeight);
                }
            }
            else if (count == 4)
            {
                int halfWidth = fullViewport.Width / 2;
                int halfHeight = fullViewport.Height / 2;
                _viewports[0] = new Viewport(0, 0, halfWidth, halfHeight);
                _viewports[1] = new Viewport(halfWidth, 0, fullViewport.Width - halfWidth, halfHeight);
                _viewports[2] = new Viewport(0, halfHeight, halfWidth, fullViewport.Height - halfHeight);
                _viewports[3] = new Viewport(halfWidth, halfHeight, fullViewport.Width - halfWidth, fullViewport.Height - halfHeight);
            }
        }

        /// <summary>
        /// Divider positions come from where viewports 1 and 2 start. With three players, the
        /// vertical line only spans the top row.
        /// </summary>
        private void DrawViewportLines()
        {
            Viewport fullViewport = _graphicsDevice.Viewport;
            _primitiveBatch.Begin();
            Color color = Color.LightGray;
            switch (_gameWorlds.Count)
            {
                case 2:
                    _primitiveBatch.DrawSegment(new Vector2(_viewports[1].X, 0), new Vector2(_viewports[1].X, fullViewport.Height), color);
                    break;
                case 3:
                    _primitiveBatch.DrawSegment(new Vector2(_viewports[1].X, 0), new Vector2(_viewports[1].X, _viewports[1].Height), color);
                    _primitiveBatch.DrawSegment(new Vector2(0, _viewports[2].Y), new Vector2(fullViewport.Width, _viewports[2].Y), color);
                    break;
                case 4:
                    _primitiveBatch.DrawSegment(new Vector2(_viewports[1].X, 0), new Vector2(_viewports[1].X, fullViewport.Height), color);
                    _primitiveBatch.DrawSegment(new Vector2(0, _viewports[2].Y), new Vector2(fullViewport.Width, _viewports[2].Y), color);
                    break;
            }
            _primitiveBatch.End();
        }

        /// <summary>
        /// Returns the top-left corner of the world's viewport on the full screen; with a single
        /// world this is zero.
        /// </summary>
        public Vector2 GetViewportOffset(GameWorld gameWorld)
        {
            if (_gameWorlds.Count <= 1)
            {
                return Vector2.Zero;
            }
            int i = _gameWorlds.IndexOf(gameWorld);
            return new Vector2(_viewports[i].X, _viewports[i].Y);
        }

        /// <summary>
        /// Uses the world's 1-based position, giving for example "Player 2: " followed by the local
        /// player's name, or just "Player 2" before a local player exists.
        /// </summary>
        public string GetName(GameWorld gameWorld)
        {
            string name = $"Player {_gameWorlds.IndexOf(gameWorld) + 1}";
            if (gameWorld.LocalPlayer != null)
            {
                name += ": " + gameWorld.LocalPlayer.Name;
            }
            return name;
        }

        /// <summary>
        /// Returns another world's MapManager for the same map id, so a caller can reuse an already
        /// loaded map. Returns null when there is only one world or no other world is on that map.
        /// </summary>
        public MapManager FindExistingMap(GameWorld localWorld)
        {
            if (_gameWorlds.Count <= 1)
            {
                return null;
            }
            foreach (GameWorld gameWorld in _gameWorlds)
            {
                if (gameWorld != localWorld && gameWorld.Map.MapId == localWorld.Map.MapId)
                {
                    return gameWorld.Map;
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses the other initialised world in which the sound is loudest. Only a strictly
        /// louder world replaces the current choice, so on a tie the earlier world is kept. When it
        /// returns false, all out values are left at null or zero.
        /// </summary>
        public bool CanOthersHearSound(GameWorld localWorld, Vector2 position, out float bestLoudness,
            out GameWorld otherWorld, out float otherMaxDistance)
        {
            otherWorld = null;
            bestLoudness = 0;
            otherMaxDistance = 0;

            if (_gameWorlds.Count <= 1)
            {
                return false;
            }

            foreach (GameWorld gameWorld in _gameWorlds)
            {
                if (gameWorld == localWorld || !gameWorld.HasConnectionInitialised ||
                    !gameWorld.CanHearSound(position, out float maxDistance, out float loudness) || loudness <= bestLoudness)
                {
                    continue;
                }
                otherWorld = gameWorld;
                bestLoudness = loudness;
                otherMaxDistance = maxDistance;
            }

            return otherWorld != null;
        }

        /// <summary>
        /// Unlike the other cross-world checks, this one includes every world, the caller's own
        /// among them.
        /// </summary>
        public bool WasObjectRemovedAnywhere(int objectId)
        {
            return _gameWorlds.Any(gameWorld => gameWorld.GameObjects.WasObjectRemoved(objectId));
        }

        /// <summary>
        /// True when another initialised world on the same map no longer has a collidable tile at
        /// wallId.
        /// </summary>
        public bool WasWallRemovedAnywhereElse(GameWorld localWorld, int mapId, int wallId)
        {
            if (_gameWorlds.Count <= 1)
            {
                return false;
            }
            foreach (GameWorld gameWorld in _gameWorlds)
            {
                if (gameWorld != localWorld && gameWorld.HasConnectionInitialised && 
                    gameWorld.Map.MapId == mapId && !(gameWorld.Map.Tiles[wallId] is CollidableTile))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replays a packet received by one world in every other world with sound muted, so its
        /// effects are only heard once, from the sender's own processing.
        /// </summary>
        private void OnSharedPacketReceived(object sender, IPacket packet)
        {
            if (_gameWorlds.Count <= 1)
            {
                return;
            }
            SoundEffectManager.IsMuted = true;
            foreach (GameWorld gameWorld in _gameWorlds)
            {
                if (gameWorld != sender)
                {
                    gameWorld.PacketProcessor.ProcessShared(packet);
                }
            }
            SoundEffectManager.IsMuted = false;
        }

        /// <summary>
        /// Copies the new state to the object with the same id in each other world. Worlds where
        /// the object is missing, or doesn't accept state updates, are skipped.
        /// </summary>
        private void OnLocalObjectStateChange(object sender, ObjectStateChangedEventArgs e)
        {
            if (_gameWorlds.Count <= 1)
            {
                return;
            }
            SoundEffectManager.IsMuted = true;
            foreach (GameWorld gameWorld in _gameWorlds)
            {
                if (gameWorld == sender)
                {
                    continue;
                }
                (gameWorld.GameObjects.Find(e.GameObject.Id) as IUpdateableState)?.UpdateState(e.State);
            }
            SoundEffectManager.IsMuted = false;
        }

        /// <summary>
        /// Works like state changes: the event is replayed on matching objects in the other worlds
        /// with sound muted.
        /// </summary>
        private void OnLocalObjectEvent(object sender, ObjectEventOccurredEventArgs e)
        {
            if (_gameWorlds.Count <= 1)
            {
                return;
            }
            SoundEffectManager.IsMuted = true;
            foreach (GameWorld gameWorld in _gameWorlds)
            {
                if (gameWorld == sender)
                {
                    continue;
                }
                (gameWorld.GameObjects.Find(e.GameObject.Id) as IProcessableEvents)?.ProcessEvent(e.EventType);
            }
            SoundEffectManager.IsMuted = false;
        }

        /// <summary>
        /// Plays the effect in every world, sender included, so the spray appears in each viewport.
        /// </summary>
        public void PlaySharedBloodSprayEffect(Vector2 position, float angle, int count)
        {
            foreach (GameWorld gameWorld in _gameWorlds)
            {
                gameWorld.PlayBloodSprayEffect(position, angle, count);
            }
        }

        /// <summary>
        /// Called in a pair with SharedObjectSoundEnd. The first Begin for a given type and object
        /// id records the id and leaves sound on. Any later Begin for that pair mutes sound until
        /// End, so the sound plays once however many worlds trigger it.
        /// </summary>
        public void SharedObjectSoundBegin(SharedSoundType type, int objectId)
        {
            if (_playedObjectSounds[type].Contains(objectId))
            {
                SoundEffectManager.IsMuted = true;
            }
            else
            {
                _playedObjectSounds[type].Add(objectId);
            }
        }

        public void SharedObjectSoundEnd()
        {
            SoundEffectManager.IsMuted = false;
        }

        /// <summary>
        /// Returns the list's struct enumerator, so a foreach over the manager goes through
        /// List&lt;T&gt;.Enumerator directly.
        /// </summary>
        public List<GameWorld>.Enumerator GetEnumerator()
        {
            return _gameWorlds.GetEnumerator();
        }

        IEnumerator<GameWorld> IEnumerable<GameWorld>.GetEnumerator()
        {
            return GetEnumerator();
        }
        
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Cancels the Steam auth ticket, disposes the shared sound manager and every world, then
        /// releases mouse trapping.
        /// </summary>
        public void Dispose()
        {
            SteamApiHelper.CancelAuthTicket();
            SoundEffectManager.Dispose();

            if (_gameWorlds.IsNotEmpty())
            {
                foreach (GameWorld gameWorld in _gameWorlds)
                {
                    gameWorld.Dispose();
                }
            }

            InputHandler.IsMouseTrappingEnabled = false;
        }
    }
}
