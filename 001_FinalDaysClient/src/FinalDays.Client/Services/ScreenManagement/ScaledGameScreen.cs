using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.ScreenManagement
{
    /// <summary>
    /// A screen drawn at the user-interface resolution (GameOptions.ScreenWidth x ScreenHeight) into
    /// ScreenManager.ScaledRenderTarget, which is then scaled onto the full-resolution frame.
    /// </summary>
    abstract class ScaledGameScreen : GameScreen
    {
        protected bool DoesRequireClear { get; set; } = true;

        public override void Draw(GameTime gameTime)
        {
            var graphicsDevice = ScreenManager.GraphicsDevice;
            graphicsDevice.SetRenderTarget(ScreenManager.ScaledRenderTarget);
            if (DoesRequireClear)
            {
                graphicsDevice.Clear(Color.Transparent);
            }

            Render(gameTime);

            ScreenManager.PresentScaledRenderTarget();
        }

        protected abstract void Render(GameTime gameTime);
    }
}
