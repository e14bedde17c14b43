/*
 * Opens a window that shows the game server's physics world and its AI steering data, and lets the
 * user inspect and push objects around. The constructor sets up a 700x700 window and an input
 * component, and LoadContent builds the drawing batches, the Farseer debug view over the server's
 * world and the font. LoadContent also hands CustomDraw to the server as its DrawHook. Update
 * reads input each frame to pan, zoom, select a body under the cursor and drive it. BeginDraw
 * returns false, so the framework never draws on its own; each frame appears only when the server
 * invokes the hook, which renders and presents it.
 */
using System;
using System.Linq;
using FarseerPhysics;
using FarseerPhysics.DebugView;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Extensions;
using FinalDays.Common.Graphics;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.Logging;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Server.Gui
{
    internal class ServerDebugViewGame : Game
    {
        private readonly GameServer _server;
        private readonly GraphicsDeviceManager _graphicsDeviceManager;
        private ContentManager _contentManager;
        private SpriteBatch _spriteBatch;

        private PrimitiveBatch _primitiveBatch;
        private DebugViewXNA _physicsDebugView;

        private SpriteFont _font;
        private GameObject _selectedObject;
        /// <summary>
        /// Camera offset in screen pixels at the current zoom; the view matrix divides it by 32 *
        /// _zoom to get simulation units.
        /// </summary>
        private Vector2 _cameraPosition = Vector2.Zero;
        /// <summary>
        /// Multiplier on 32 pixels per simulation unit, kept between 0.25 and 2 by Update, so the
        /// default gives 16 pixels per unit.
        /// </summary>
        private float _zoom = 0.5f;

        public ServerDebugViewGame(GameServer server)
        {
            _server = server;
            Window.Title = "Final Days Server World Viewer";
            IsMouseVisible = true;

            _graphicsDeviceManager = new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = 700,
                PreferredBackBufferHeight = 700,
                SynchronizeWithVerticalRetrace = false
            };
            // The physics debug view and the "Font" asset both load through this root.
            Content.RootDirectory = "Content";

            Logger.Instance.Debug("Initialising InputHandler");
            // Registered as a component so base.Update refreshes its mouse and key state before
            // this class's Update reads it.
            Components.Add(new InputHandler(this, new WindowManager(this, _graphicsDeviceManager)));
        }

        protected override void LoadContent()
        {
            _spriteBatch = new SpriteBatch(GraphicsDevice);
            _primitiveBatch = new PrimitiveBatch(GraphicsDevice);

            _contentManager = new ContentManager(Services, "Content");

            SetupPhysicsDebugView();

            _font = Content.Load<SpriteFont>("Font");

            // From here on, frames are drawn whenever the server calls the hook rather than by the
            // game loop.
            _server.DrawHook = CustomDraw;
        }

        private void SetupPhysicsDebugView()
        {
            _physicsDebugView = new DebugViewXNA(_server.PhysicsWorld);
            _physicsDebugView.Flags = DebugViewFlags.Shape | DebugViewFlags.Joint | DebugViewFlags.ContactPoints;
            _physicsDebugView.LoadContent(GraphicsDevice, Content);
        }

        protected override void Update(GameTime gameTime)
        {
            // Runs the components first so InputHandler's state is current for the checks below.
            base.Update(gameTime);

            // Only run when this window has focus
            if (!IsActive)
            {
                return;
            }

            // Screen to world: camera (100,0), mouse (50,50) and zoom 0.5 give (300,100) pixels at
            // zoom 1, which ConvertUnits then turns into simulation units.
            if (InputHandler.WasRightButtonPressed())
            {
                // Get object at mouse position
                Vector2 pos = ConvertUnits.ToSimUnits((_cameraPosition + InputHandler.MouseWindowPosition.ToVector2()) / _zoom);
                Fixture fixture = _server.PhysicsWorld.TestPoint(pos);
                // An empty point or a body whose UserData is not a GameObject yields null, which
                // clears the selection.
                GameObject gameObject = fixture?.Body.UserData as GameObject;
                _selectedObject = gameObject;
            }

            // Check the object hasn't been destroyed
            if (_selectedObject != null && !_selectedObject.IsEnabled)
            {
                _selectedObject = null;
            }

            if (_selectedObject != null)
            {
                HandleSelectedObjectMovement();
            }
            else
            {
                // WASD pans the camera by 16 pixels a frame only when nothing is selected;
                // otherwise those keys drive the selected body.
                if (InputHandler.IsKeyDown(Keys.W)) _cameraPosition.Y -= 16f;
                if (InputHandler.IsKeyDown(Keys.S)) _cameraPosition.Y += 16f;
                if (InputHandler.IsKeyDown(Keys.A)) _cameraPosition.X -= 16f;
                if (InputHandler.IsKeyDown(Keys.D)) _cameraPosition.X += 16f;
            }

            if (InputHandler.IsLeftButtonDown())
            {
                // Subtracting the drag delta makes the world follow the cursor.
                _cameraPosition -= InputHandler.MousePositionDelta.ToVector2();
            }

            // Zoom
            if (InputHandler.WasKeyPressed(Keys.Subtract) || InputHandler.WasWheelScrolledDown())
            {
                _zoom -= 0.125f;
            }
            if (InputHandler.WasKeyPressed(Keys.Add) || InputHandler.WasWheelScrolledUp())
            {
                _zoom += 0.125f;
            }
            // Zoom moves in 0.125 steps, so 0.25 to 2 spans 14 steps.
            _zoom = MathHelper.Clamp(_zoom, 0.25f, 2);
        }

        private void HandleSelectedObjectMovement()
        {
            Vector2 direction = Vector2.Zero;
            if (InputHandler.IsKeyDown(Keys.W)) { direction.Y--; }
            if (InputHandler.IsKeyDown(Keys.S)) { direction.Y++; }
            if (InputHandler.IsKeyDown(Keys.A)) { direction.X--; }
            if (InputHandler.IsKeyDown(Keys.D)) { direction.X++; }
            // Skips normalizing a zero vector, which would produce NaN components.
            if (direction.LengthSquared() > 0)
            {
                direction.Normalize();
                // Normalizing keeps diagonal pushes at the same speed; holding Shift uses 2
                // instead of 5.
                _selectedObject.Body.ApplyConstantLinearVelocity(direction * (InputHandler.IsKeyDown(Keys.LeftShift) ? 2f : 5f));
            }

            if (InputHandler.IsKeyDown(Keys.Left))
            {
                // Rotation is in radians and changes by this amount on each update the key is
                // held.
                _selectedObject.Body.Rotation -= 0.1308997f;
            }
            if (InputHandler.IsKeyDown(Keys.Right))
            {
                _selectedObject.Body.Rotation += 0.1308997f;
            }
        }

        protected override bool BeginDraw()
        {
            // Returning false skips Draw and EndDraw, so the framework's own present never runs
            // and CustomDraw does it instead.
            return false;
        }

        private void CustomDraw()
        {
            GraphicsDevice.Clear(Color.CornflowerBlue);

            // Pixels per simulation unit; with width 700 and zoom 0.5, the projection spans 700 /
            // 16 = 43.75 units, with y growing downward as on screen.
            float ZoomedScale = 32f * _zoom;
            Matrix projection = Matrix.CreateOrthographicOffCenter(
                0f, (float)GraphicsDevice.Viewport.Width / ZoomedScale,
                (float)GraphicsDevice.Viewport.Height / ZoomedScale, 0f,
                0f, 1f);

            // The camera's pixel offset is scaled into simulation units to match the projection.
            Matrix view = Matrix.CreateTranslation(new Vector3(-(_cameraPosition / ZoomedScale), 0f));

            _physicsDebugView.RenderDebugData(ref projection, ref view);

            // Draw AI debug info
            _primitiveBatch.Begin(ref projection, ref view);

            foreach (ServerEnemy enemy in _server.GameObjects.OfType<ServerEnemy>().Where(o => o.IsEnabled))
            {
                // Red, blue and green show the seek, avoid and combined velocities, each starting
                // at the body's position.
                DrawVelocity(enemy.Body.Position, enemy.Behaviour.SeekVelocity, Color.Red);
                DrawVelocity(enemy.Body.Position, enemy.Behaviour.AvoidVelocity, Color.Blue);
                DrawVelocity(enemy.Body.Position, enemy.Behaviour.CombinedVelocity, Color.Green);

                DrawRay(enemy.Behaviour.LeftObstacleRay, Color.Gray);
                DrawRay(enemy.Behaviour.RightObstacleRay, Color.Gray);
                DrawRay(enemy.Behaviour.AvoidRay, Color.Gray);
            }

            foreach (BotPlayer bot in _server.GameObjects.OfType<BotPlayer>().Where(o => o.IsEnabled))
            {
                DrawVelocity(bot.Body.Position, bot.SeekVelocity, Color.Red);
                DrawVelocity(bot.Body.Position, bot.AvoidVelocity, Color.Blue);
                DrawVelocity(bot.Body.Position, bot.CombinedVelocity, Color.Green);

                DrawRay(bot.LeftObstacleRay, Color.Gray);
                DrawRay(bot.RightObstacleRay, Color.Gray);
                DrawRay(bot.AvoidRay, Color.Gray);

                for (int i = 0; i < bot.Path.Count; i++)
                {
                    // Waypoints already passed are gray, the next is red and the rest are green;
                    // with NextPathIndex 2, indices 0 and 1 are gray, 2 is red and 3 onward are
                    // green.
                    Color pathColor = (i < bot.NextPathIndex) ? Color.Gray : ((i == bot.NextPathIndex) ? Color.Red : Color.Green);
                    DrawCross(new Vector2((float)bot.Path[i].X, (float)bot.Path[i].Y), pathColor);
                }
            }

            _primitiveBatch.End();

            _spriteBatch.Begin();
            // No matrix is given, so the label is placed in raw screen pixels at the top-left.
            _spriteBatch.DrawString(_font, _selectedObject != null ? $"Selected: {_selectedObject.ObjectType} ({_selectedObject.Id})" : "", new Vector2(5, 5), Color.White);
            _spriteBatch.End();

            // Needed because BeginDraw returning false leaves presenting the frame to this method.
            GraphicsDevice.Present();
        }

        private void DrawVelocity(Vector2 position, Vector2 velocity, Color color)
        {
            // A squared length below 0.0001 means a length below 0.01 units, which is too short to
            // show.
            if (velocity.LengthSquared() < 0.0001f)
            {
                return;
            }

            _primitiveBatch.DrawSegment(position, position + velocity, color);
        }

        private void DrawRay(LineSegment? ray, Color color)
        {
            // A null ray is left undrawn.
            if (!ray.HasValue)
            {
                return;
            }

            _primitiveBatch.DrawSegment(ray.Value.Point1, ray.Value.Point2, color);
        }

        private void DrawCross(Vector2 position, Color color)
        {
            // Two diagonals 0.25 units out from the centre each way form an X half a unit wide.
            _primitiveBatch.DrawSegment(position + new Vector2(-0.25f, -0.25f), position + new Vector2(0.25f, 0.25f), color);
            _primitiveBatch.DrawSegment(position + new Vector2(0.25f, -0.25f), position + new Vector2(-0.25f, 0.25f), color);
        }
    }
}
