using System;
using System.Drawing;
using System.Linq;
using FarseerPhysics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.Lighting;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Logging;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace FinalDays.Client.Services.World
{
	/// <summary>
	/// Tracks the view in display units. TotalSize keeps the viewport's aspect ratio, so one scale
	/// factor serves both axes.
	/// </summary>
	class Camera
	{
		public static readonly Vector2 TotalMapSize = new Vector2(1280, 1280); // In pixels
		
		private readonly GameWorld _gameWorld;
		private ushort _followRequestedTick = 0;

		private Vector2 _pan = Vector2.Zero; // In display units
		private Vector2 _panVelocity = Vector2.Zero; // In display units
		private Vector2 _maxPanOffset; // In display units

		private Vector2 _shakeOffset = Vector2.Zero; // In display units
		private Vector2 _kickOffset = Vector2.Zero; // In display units
		private bool _isPositionDirty = false;

		private Vector2 _viewport; // In display units

		public Vector2 TotalSize { get; private set; } // In display units
		public float Zoom { get; private set; }
		public Vector2 Position { get; private set; } // In display units
		public Vector2 Size { get; private set; } // In display units
		public Vector2 PixelPosition { get; private set; } // In display units
		public Size PixelSize { get; private set; } // In display units
		public Vector2 VisibleMapPosition { get; private set; } // In display units
		public Vector2 VisibleMapSize { get; private set; } // In display units
		public Vector2 CentrePosition { get; private set; } // In display units
		public Vector2 CentreSimPosition { get; private set; } // In sim units
		public Vector2 PlayerPosition { get; private set; } // In display units
		public Vector2 PlayerSimPosition { get; private set; } // In sim units
		public Player FollowPlayer { get; set; }
		public Player RequestedFollowPlayer { get; set; }
		public Matrix ProjectionMatrix { get; private set; }
		public Matrix TransformMatrix { get; private set; }
		public Matrix WorldViewProjection { get; private set; }
		public DateTime CycleAvailableAt { get; set; } = DateTime.MinValue;

		public Rectangle VisibleMapArea { get; private set; } // Tiles
		public Rectangle LightingCoveredMapArea { get; private set; } // Tiles
		public RectangleF VisibleObjectArea { get; private set; } // In sim units
		public RectangleF PaddedVisibleObjectArea { get; private set; } // In sim units
		public Rectangle ScissorRectangle { get; private set; } // In display units
		
		private const int CameraSwitchFrameDelay = 18; // In tick count
		private int _lastMapId = 0;
		private bool _wasFollowingDraggedObject = false;

		public Camera(GameWorld gameWorld, GraphicsDevice graphicsDevice)
		{
			_gameWorld = gameWorld;
			Zoom = 1;
			Initialise(graphicsDevice.Viewport);
		}

		public void Initialise(Viewport viewport)
		{
			_viewport = new Vector2(viewport.Width, viewport.Height);

			float heightScaleFactor = TotalMapSize.Y / viewport.Height;
			float widthScaleFactor = TotalMapSize.X / viewport.Width;

			// The axis with the larger scale factor is pinned to 1280 and the other grows to match
			// the viewport. For example, at 1920x1080 the factors are 0.667 and 1.185, giving
			// (2275.6, 1280).
			TotalSize = heightScaleFactor > widthScaleFactor ? new Vector2(viewport.Width * heightScaleFactor,
				TotalMapSize.Y) : new Vector2(TotalMapSize.X, viewport.Height * widthScaleFactor);

			ProjectionMatrix = Matrix.CreateOrthographicOffCenter(0, (int) Math.Ceiling(TotalSize.X), (int) Math.Ceiling(TotalSize.Y), 0, 0, -1);

			UpdateSize();
		}

		public bool AreSpectatorControlsAvailable()
		{
			return !_gameWorld.LocalPlayer.IsEnabled && !GlobalOptions.IsExhibitMode && _gameWorld.AreGameInputsEnabled() && DateTime.UtcNow >= CycleAvailableAt && _gameWorld.GameObjects.Players.Any(p => p.IsEnabled && !_gameWorld.WorldManager.IsLocalPlayer(p));
		}

		public void SelectPlayerToFollow()
		{
			// Instantly switch to the local player if its character is alive
			if (_gameWorld.LocalPlayer.IsEnabled)
			{
				if (FollowPlayer != _gameWorld.LocalPlayer)
				{
					FollowPlayer = _gameWorld.LocalPlayer;
					RequestedFollowPlayer = null;
					_gameWorld.StartFadeIn(CameraSwitchFrameDelay);
					Logger.Instance.Debug("Camera following local player");
				}

				return;
			}

			if (RequestedFollowPlayer != null)
			{
				// A request is held for CameraSwitchFrameDelay ticks, the length of the fade-out
				// it started, and then switched in with a fade-in.
				if (TickManager.GetTickDistance(_followRequestedTick, _gameWorld.ServerTickManager.ClientTickId) >= CameraSwitchFrameDelay)
				{
					FollowPlayer = RequestedFollowPlayer;
					RequestedFollowPlayer = null;
					_gameWorld.StartFadeIn(CameraSwitchFrameDelay);
					Logger.Instance.Debug($"Camera following player #{FollowPlayer.Id}");
				}

				return;
			}

			if (GlobalOptions.IsExhibitMode) return;

			if (!_gameWorld.AreGameInputsEnabled()) return;
			if (DateTime.UtcNow < CycleAvailableAt) return;

			bool shouldCycleBackwards;
			bool shouldCycleForwards;

			if (GlobalOptions.IsExhibitMode)
			{
				CycleAvailableAt = DateTime.UtcNow.AddSeconds(10);
				shouldCycleBackwards = true;
				shouldCycleForwards = false;
			}
			else
			{
				// Don't cycle through players on this tick if there was no spectator input
				if (_gameWorld.PlayerInputState.IsUnassigned) return;

				shouldCycleBackwards = _gameWorld.PlayerInputState.WasCycleCameraLeftPressed();
				shouldCycleForwards = _gameWorld.PlayerInputState.WasCycleCameraRightPressed();
			}
			
			if(!shouldCycleBackwards && !shouldCycleForwards) return;

			// Players are ordered by Id so that cycling forwards and backwards walks a stable
			// order.
			var spectateablePlayers = _gameWorld.GameObjects.Players.Where(p => p.IsEnabled && (!_gameWorld.WorldManager.IsLocalPlayer(p) || GlobalOptions.IsExhibitMode)).OrderBy(p => p.Id).ToList();
			if (spectateablePlayers.IsEmpty()) return;

			// If the camera is following the local player's character, change to spectate the nearest player
			if (FollowPlayer == _gameWorld.LocalPlayer || FollowPlayer == null)
			{
				// Distance is measured from the current camera centre, so the nearest player on
				// screen is picked first.
				RequestedFollowPlayer = spectateablePlayers.OrderBy(p => Vector2.DistanceSquared(CentreSimPosition, p.Body.Position)).FirstOrDefault();
			}
			else
			{
				// Else, cycle to the next spectateable player in 'forwards' or 'backwards' order, defaulting to the first or last available player respectively
				if (shouldCycleForwards)
				{
					RequestedFollowPlayer = spectateablePlayers.FirstOrDefault(p => p.Id > FollowPlayer.Id) ?? spectateablePlayers.FirstOrDefault();
				}
				// If both buttons were pressed, backwards wins because it is assigned last.
				if (shouldCycleBackwards)
				{
					RequestedFollowPlayer = spectateablePlayers.LastOrDefault(p => p.Id < FollowPlayer.Id) ?? spectateablePlayers.LastOrDefault();
				}

				// Cancel the request if it's the same as the current followed player
				if (RequestedFollowPlayer == FollowPlayer) RequestedFollowPlayer = null;
			}

			// Make the request
			if (RequestedFollowPlayer != null)
			{
				Logger.Instance.Debug($"Requested camera to follow player #{RequestedFollowPlayer.Id}");
				_followRequestedTick = _gameWorld.TickManager.TickId;
				_gameWorld.StartFadeOut(CameraSwitchFrameDelay);
			}
		}

		public void ForcePosition(Vector2 simPosition)
		{
			// Stop following the player
			FollowPlayer = null;
			RequestedFollowPlayer = null;

			_pan = Vector2.Zero;

			// Set camera position and player position to the specific position
			SetCentreAndPlayerPositions(simPosition);

			_gameWorld.StartFadeIn(CameraSwitchFrameDelay);

			Logger.Instance.Debug($"Camera forced to position: {simPosition}");
		}

		public void Update()
		{
			// Reset pan on map change
			if (_gameWorld.Map != null && _gameWorld.Map.MapId != _lastMapId)
			{
				_lastMapId = _gameWorld.Map.MapId;
				_pan = Vector2.Zero;
				_isPositionDirty = true;
			}

			UpdatePan();

			if (_isShaking)
			{
				var elapsedSeconds = (float)(_gameWorld.TotalGameTime - _shakeStartTime).TotalSeconds;

				if (elapsedSeconds < _shakeDuration)
				{
					// Shake magnitude falls linearly to zero over the duration.
					var strengthMultiplier = 1 - elapsedSeconds / _shakeDuration;
					_shakeOffset = MyRandom.Instance.NextVector(_shakeStrength * strengthMultiplier);
				}
				else
				{
					_isShaking = false;
					_shakeOffset = Vector2.Zero;
				}

				_isPositionDirty = true;
			}

			if (_isKicking)
			{
				// Closes 20% of the gap each update and stops once it is under 0.001.
				_kickOffset = Vector2.Lerp(_kickOffset, Vector2.Zero, 0.2f);

				if (_kickOffset.Length() < 1f/1000)
				{
					_isKicking = false;
					_kickOffset = Vector2.Zero;
				}

				_isPositionDirty = true;
			}

			// Follow runs after pan, shake and kick. SetCentrePosition may already rebuild the
			// position, and otherwise the dirty flag does it.
			if (FollowPlayer != null) SetCentreAndPlayerPositions(FollowPlayer);
			if (_isPositionDirty) UpdatePosition();
		}

		private void SetCentreAndPlayerPositions(Player player)
		{
			// Only a LocalPlayer can have its dragged object followed.
			var localPlayer = player as LocalPlayer;
			var draggedObject = localPlayer?.DraggedObject;

			// If not following a dragged object
			if (draggedObject == null)
			{
				// If following a dragged object last tick, adjust the camera position to smoothen the transition.
				if (_wasFollowingDraggedObject)
				{
					// Adding the old-minus-new centre to the pan keeps the view still for this
					// tick. UpdatePan then eases it back.
					_pan += ConvertUnits.ToDisplayUnits(CentreSimPosition - player.Body.Position);
					_wasFollowingDraggedObject = false;
				}

				SetCentreAndPlayerPositions(player.Body.Position);
				return;
			}

			// If it started following a dragged object, adjust the camera position to smoothen the transition.
			if (!_wasFollowingDraggedObject)
			{
				_pan += ConvertUnits.ToDisplayUnits(CentreSimPosition - draggedObject.Body.Position);
				_wasFollowingDraggedObject = true;
			}

			SetCentrePosition(draggedObject.Body.Position);

			PlayerSimPosition = player.Body.Position;
			PlayerPosition = ConvertUnits.ToDisplayUnits(player.Body.Position);
		}
		
		private void SetCentreAndPlayerPositions(Vector2 simPosition)
		{
			SetCentrePosition(simPosition);

			PlayerSimPosition = CentreSimPosition;
			PlayerPosition = CentrePosition;
		}
		
		private void SetCentrePosition(Vector2 simPosition)
		{
			if(simPosition == CentrePosition) return;

			CentreSimPosition = simPosition;
			CentrePosition = ConvertUnits.ToDisplayUnits(CentreSimPosition);
			UpdatePosition();
		}

		public void ZoomTowardsTarget(float targetZoom)
		{
			const float ZoomingInLerpAmount = 0.02f;
			const float ZoomingInJumpSize = 0.003f;
			const float ZoomingOutLerpAmount = 0.07f;
			const float ZoomingOutJumpSize = 0.001f;

			var lerpAmount = targetZoom < Zoom ? ZoomingOutLerpAmount : ZoomingInLerpAmount;
			var jumpSize = targetZoom < Zoom ? ZoomingOutJumpSize : ZoomingInJumpSize;

			var newZoom = MyMath.Lerp(Zoom, targetZoom, lerpAmount, jumpSize);
			SetZoom(newZoom);
		}

		public void SetZoom(float zoom)
		{
			// Don't do anything if the value is unchanged
			if (zoom == Zoom) return;

			// Adjust the panning offset to counter the zoom offset
			_pan *= Zoom / zoom;

			Zoom = zoom;
			UpdateSize();
		}

		private void UpdateSize()
		{
			Size = new Vector2(TotalSize.X / Zoom, TotalSize.Y / Zoom);
			VisibleMapSize = new Vector2(Math.Min(Size.X, TotalMapSize.X), Math.Min(Size.Y, TotalMapSize.Y));
			// At zoom 1 the visible map is the full 1280, so the maximum pan is zero. With
			// TotalSize (2275.6, 1280) at zoom 2 it is min((142.2, 640), (817.8, 320)) / 2 =
			// (71.1, 160).
			_maxPanOffset = Vector2.Min(TotalMapSize - VisibleMapSize, VisibleMapSize - new Vector2(320, 320)) / 2;
			UpdatePosition();
		}

		private void UpdatePan()
		{
			var targetPan = GetTargetPanningOffset();
			if (targetPan == _pan) return;

			var panOffset = targetPan - _pan;

			// Snap to position if it's close enough
			if (panOffset.LengthSquared() < (1f/4) * (1f/4))
			{
				_pan = targetPan;
				_isPositionDirty = true;
				return;
			}

			// Truncate the offset with respect to zoom, or it will fly off wildly when zoomed in close
			var truncatedPanOffset = MyMath.TruncateVector(panOffset, 3.2f / Zoom);

			// Counteract the camera speed by the relative player speed so players don't drift off when trying to face them
			// Speed formula: Offset / StepsToComplete
			var playerDragVelocity = FollowPlayer != null && FollowPlayer.IsEnabled ? -ConvertUnits.ToDisplayUnits(FollowPlayer.Body.LinearVelocity) / 60f : Vector2.Zero;

			// Limit the combined velocity, or panning will become excessively slow
			var offsetVelocity = Vector2.Clamp(playerDragVelocity, truncatedPanOffset, panOffset);

			// Take into account how close the target offset is to the origin, so the panning velocity decreases towards the target
			var length = panOffset.Length();
			// Within 128 units the velocity scales linearly. For example, 64 units away gives half
			// speed.
			if (length <= 128) offsetVelocity *= length / 128;

			// Limit the acceleration, or the panning will be too jerky
			var targetAcceleration = MyMath.TruncateVector(offsetVelocity - _panVelocity, 0.05f);

			_panVelocity += targetAcceleration;
			_pan += _panVelocity;
			_isPositionDirty = true;
		}

		// Stop panning when the zoom is such that the screen is showing the entirely of the map
		private Vector2 GetTargetPanningOffset()
		{
			if (FollowPlayer == null || !FollowPlayer.IsEnabled)
			{
				return Vector2.Zero;
			}

			// Only pan when following the local player
			if (FollowPlayer != _gameWorld.LocalPlayer) return Vector2.Zero;

			// The two axes come from perpendicular angles, so they are never both zero and
			// Normalize always gets a nonzero vector.
			var panningOffset = new Vector2
			{
				// Perpendicular offset - Close to zero when orientation is 90 degrees
				X = GetPanningAxisOffset(FollowPlayer.Body.Rotation + MathHelper.PiOver2),

				// Parallel offset - Close to 1 when orientation is parallel, or -1 when orientation is opposite (eg. running)
				Y = GetPanningAxisOffset(FollowPlayer.Body.Rotation),
			};

			// The offsets should always be combined into a circular vector
			panningOffset.Normalize();

			// Restrict target pan offsets to stop them from working when zoomed in past a certain point
			return panningOffset * _maxPanOffset;
		}

		private float GetPanningAxisOffset(float angle)
		{
			const float orientationLeadInDegrees = 45;

			var orientationLeadInRadians = MathHelper.ToRadians(orientationLeadInDegrees);
			// Maps |angle| to (|angle| - 90°) / 45°, clamped to [-1, 1]. For example, 0 gives -1,
			// 90° gives 0 and 180° gives 1, with a linear change only within 45° of 90°.
			return MathHelper.Clamp((Math.Abs(MathHelper.WrapAngle(angle)) - MathHelper.PiOver2) / orientationLeadInRadians, -1, 1);
		}

		private void UpdatePosition()
		{
			Vector2 halfScreen = Size / 2; //half the width and height of the screen (zoomed, not pixel size)
			// Pan is kept within half the visible size on each axis.
			_pan.X = MathHelper.Clamp(_pan.X, -halfScreen.X, halfScreen.X);
			_pan.Y = MathHelper.Clamp(_pan.Y, -halfScreen.Y, halfScreen.Y);

			// Kick offsets already include Zoom from the Kick call. Shake offsets get it applied
			// here.
			var finalOffset = _pan + _shakeOffset * Zoom + _kickOffset;

			Position = new Vector2(
				CentrePosition.X - halfScreen.X, //center position in the display units, taking into account zoom
				CentrePosition.Y - halfScreen.Y)
				+ finalOffset; //panned offset

			VisibleMapPosition = new Vector2(
				CentrePosition.X - VisibleMapSize.X / 2, //center position in the display units, taking into account zoom
				CentrePosition.Y - VisibleMapSize.Y / 2)
				+ finalOffset; //panned offset
			

			PixelPosition = new Vector2(MathF.Floor(Position.X), MathF.Floor(Position.Y)); //the nearest pixel to the position, rounded down
			// For example, Position.X 10.3 with Size.X 100 gives PixelPosition 10 and ceil(110.3)
			// - 10 = 101 pixels, so partly covered edge pixels are included.
			PixelSize = new Size((int)(Math.Ceiling(Position.X + Size.X) - PixelPosition.X),
				(int)(Math.Ceiling(Position.Y + Size.Y) - PixelPosition.Y)); //the amount of pixels to be drawn;

			// Areas and scissor depend on the positions above, and the scissor also depends on
			// PixelPosition. The dirty flag is cleared only after all of them are rebuilt.
			UpdateTransformMatrix();
			UpdateAreas();
			UpdateScissorRectangle();
			_isPositionDirty = false;
		}

		private void UpdateTransformMatrix()
		{
			TransformMatrix =
				Matrix.CreateTranslation(new Vector3(-PixelPosition, 0));

			WorldViewProjection = TransformMatrix*ProjectionMatrix;
		}

		public Vector2 GetClampedPosition(Vector2 position)
		{
			// Lower right is inclusive, hence the -1.
			return GetClampedPosition(position, CentrePosition, Position, new Vector2(Position.X + Size.X - 1, Position.Y + Size.Y - 1));
		}

		/// <summary>
		/// Moves an off-screen point along the line from the centre to the first border it crosses.
		/// Borders are tried left, top, right, bottom, and plain clamping is used if no
		/// intersection is found.
		/// </summary>
		public static Vector2 GetClampedPosition(Vector2 position, Vector2 centrePosition, Vector2 upperLeft, Vector2 lowerRight)
		{
			if (position.X >= upperLeft.X && position.Y >= upperLeft.Y && position.X <= lowerRight.X && position.Y <= lowerRight.Y)
			{
				// Target position is within map bounds, so do nothing
				return position;
			}

			if (position.X < upperLeft.X)
			{
				// Target position is left of the left border
				var point = MyMath.FindLineIntersectionPoint(centrePosition, position, upperLeft, new Vector2(upperLeft.X, lowerRight.Y));
				if (point.HasValue) return point.Value;
			}

			if (position.Y < upperLeft.Y)
			{
				// Target position is above the top border
				var point = MyMath.FindLineIntersectionPoint(centrePosition, position, upperLeft, new Vector2(lowerRight.X, upperLeft.Y));
				if (point.HasValue) return point.Value;
			}

			if (position.X > lowerRight.X)
			{
				// Target position is right of the right border
				var point = MyMath.FindLineIntersectionPoint(centrePosition, position, new Vector2(lowerRight.X, upperLeft.Y), lowerRight);
				if (point.HasValue) return point.Value;
			}

			if (position.Y > lowerRight.Y)
			{
				// Target position is below the bottom border
				var point = MyMath.FindLineIntersectionPoint(centrePosition, position, new Vector2(upperLeft.X, lowerRight.Y), lowerRight);
				if (point.HasValue) return point.Value;
			}

			return Vector2.Clamp(position, upperLeft, lowerRight);
		}

		private void UpdateAreas()
		{
			// Don't do anything if the map is not loaded
			if (_gameWorld.Map == null) return;

			var visibleMapPosition = ConvertUnits.ToSimUnits(VisibleMapPosition);
			var visibleMapSize = ConvertUnits.ToSimUnits(VisibleMapSize);
			var visibleMapMaximum = visibleMapPosition + visibleMapSize;

			VisibleMapArea = _gameWorld.Map.GetBoundedArea(visibleMapPosition, visibleMapMaximum);

			// Add extra columns/rows to the tile boundaries that may be outside the screen but included in the blur
			var maxBlurBleed = LightingRenderer.BlurBleedSimUnits; // Blur bleed should be the same above, below, and to the sides of the view port, so BlurBleed.X == BlurBleed.Y
			LightingCoveredMapArea = _gameWorld.Map.GetBoundedArea(visibleMapPosition - maxBlurBleed,  visibleMapMaximum + maxBlurBleed);

			VisibleObjectArea = new RectangleF(visibleMapPosition.X, visibleMapPosition.Y, visibleMapSize.X, visibleMapSize.Y);
			// Three sim units of padding on every side.
			PaddedVisibleObjectArea = new RectangleF(visibleMapPosition.X - 3, visibleMapPosition.Y - 3, visibleMapSize.X + 6, visibleMapSize.Y + 6);
		}

		public bool IsCircleWithinVisibleObjectArea(Vector2 origin, float radius)
		{
			// Offset from the origin to the nearest point of the rectangle. The strict comparison
			// means a radius of zero never counts as visible.
			var closestX = origin.X - Math.Max(VisibleObjectArea.X, Math.Min(origin.X, VisibleObjectArea.Right));
			var closestY = origin.Y - Math.Max(VisibleObjectArea.Y, Math.Min(origin.Y, VisibleObjectArea.Bottom));
			return closestX * closestX + closestY * closestY < radius * radius;
		}

		private void UpdateScissorRectangle()
		{
			var upperLeft = new Vector2(MathF.Floor(VisibleMapPosition.X), MathF.Floor(VisibleMapPosition.Y));
			var lowerRight = new Vector2(MathF.Ceiling(VisibleMapPosition.X + VisibleMapSize.X), MathF.Ceiling(VisibleMapPosition.Y + VisibleMapSize.Y));
			
			// Clamp the scissor rectangle to the map boundaries
			if (_gameWorld.Map != null)
			{
				// The map bounds run from -0.5 to Width - 0.5 sim units. When the view is entirely
				// off the map, the rectangle's width or height becomes zero.
				var minimum = ConvertUnits.ToDisplayUnits(new Vector2(-0.5f, -0.5f));
				var maximum = ConvertUnits.ToDisplayUnits(new Vector2(_gameWorld.Map.Width - 0.5f, _gameWorld.Map.Height - 0.5f));
				
				upperLeft = Vector2.Clamp(upperLeft, minimum, maximum);
				lowerRight = Vector2.Clamp(lowerRight, minimum, maximum);
			}

			// Made relative to PixelPosition because drawing happens after the TransformMatrix
			// translation.
			ScissorRectangle = new Rectangle((int) (upperLeft.X - PixelPosition.X), (int) (upperLeft.Y - PixelPosition.Y),
				(int) (lowerRight.X - upperLeft.X), (int) (lowerRight.Y - upperLeft.Y));
		}

		public Vector2 GetScreenPosition(Vector2 cameraPosition)
		{
			// For example, a viewport of 1920 with Size 960 scales by 2.
			return (cameraPosition - Position) * (_viewport / Size);
		}

		public Vector2 GetCameraPosition(Vector2 screenPosition)
		{
			return Position + screenPosition * (Size / _viewport);
		}

		public float GetCameraScale()
		{
			return _viewport.X / Size.X;
		}

		private bool _isShaking = false;
		private TimeSpan _shakeStartTime;
		private float _shakeDuration;
		private float _shakeStrength;

		public void Shake(float duration, float strength)
		{
			if (!GameOptions.VideoOptions.IsScreenShakeEnabled || strength <= 0) return;

			// A repeat shake first decays the current one to its remaining fraction, then keeps
			// the larger duration and strength and restarts the timer. For example, strength 10
			// over 2s with 1s elapsed becomes 5 over 1s, and Shake(0.5, 3) keeps 5 and 1s.
			if (_isShaking)
			{
				var elapsedSeconds = (float)(_gameWorld.TotalGameTime - _shakeStartTime).TotalSeconds;
				var remainingTime = Math.Max(_shakeDuration - elapsedSeconds, 0);

				_shakeStrength *= remainingTime / _shakeDuration;
				_shakeDuration = remainingTime;

				_shakeDuration = Math.Max(duration, _shakeDuration);
				_shakeStrength = Math.Max(strength, _shakeStrength);
			}
			else
			{
				_shakeDuration = duration;
				_shakeStrength = strength;
			}

			_isShaking = true;
			_shakeStartTime = _gameWorld.TotalGameTime;
		}

		private bool _isKicking = false;

		public void Kick(float angle, float strength)
		{
			if (!GameOptions.VideoOptions.IsScreenShakeEnabled || strength <= 0) return;

			_isKicking = true;
			// The direction is always replaced, but the magnitude never drops below that of a kick
			// still in progress.
			_kickOffset = MyMath.AngleToVector(angle, Math.Max(strength * Zoom, _kickOffset.Length()));
		}
	}
}
