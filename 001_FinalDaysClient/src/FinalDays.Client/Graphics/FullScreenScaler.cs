/*
 * Draws a texture, typically a UI render target, onto the current render target as one quad
 * covering the whole viewport, using one of several passes of a single shared scaling effect. Each
 * public method writes the input texture and its own parameters into the effect, rewrites the
 * quad's texture coordinates, applies one pass and then draws, so all of this setup must happen
 * before RenderTexture. Texture coordinates are given either normalized, through SetupFullScreen
 * and SetupWindow, or in pixels together with the reciprocal texture size, through
 * SetupWindowUsingPixels. AutoScaleUi chooses a method from the video scaling-quality option and
 * the scale factor.
 */
using FinalDays.Client.Models;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics
{
    class FullScreenScaler
    {
        readonly GraphicsDevice _graphicsDevice;
        /// <summary>
        /// Handles to the effect's parameters, looked up by name once so that each draw only sets
        /// values on them.
        /// </summary>
        readonly EffectParameter _inputTexture, _invTextureSizePx, _scale, _deadZone, _texelOffsets, _sampleSize, _sampleOffset;
        readonly EffectPass _fxNearestNeighbourScale, _fxFastBilinearScale, _fxSmooth2TapDownscale, _fxSmooth3TapDownscale, _fxSmooth4TapDownscale, _fxPrecise4x4BilinearDownscale, _fxPrecise6x6BilinearDownscale, _fxSharpBilinearUpscale;
        /// <summary>
        /// Maps each SmoothDownscaleType to its pass, so SmoothDownscale can choose the pass
        /// directly from the enum value.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<SmoothDownscaleType, EffectPass> _smoothDownscaleLookup;

        public FullScreenScaler(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
            Effect scaleEffect = ContentProvider.ScaleEffect;
            _inputTexture = scaleEffect.Parameters["InputTexture"];
            _invTextureSizePx = scaleEffect.Parameters["InvTextureSizePx"];
            _scale = scaleEffect.Parameters["Scale"];
            _deadZone = scaleEffect.Parameters["DeadZone"];
            _texelOffsets = scaleEffect.Parameters["TexelOffsets"];
            _sampleSize = scaleEffect.Parameters["SampleSize"];
            _sampleOffset = scaleEffect.Parameters["SampleOffset"];
            _fxNearestNeighbourScale = scaleEffect.Techniques["NearestNeighbourScale"].Passes[0];
            _fxFastBilinearScale = scaleEffect.Techniques["FastBilinearScale"].Passes[0];
            _fxSmooth2TapDownscale = scaleEffect.Techniques["Smooth2TapDownscale"].Passes[0];
            _fxSmooth3TapDownscale = scaleEffect.Techniques["Smooth3TapDownscale"].Passes[0];
            _fxSmooth4TapDownscale = scaleEffect.Techniques["Smooth4TapDownscale"].Passes[0];
            _fxPrecise4x4BilinearDownscale = scaleEffect.Techniques["Precise4x4BilinearDownscale"].Passes[0];
            _fxPrecise6x6BilinearDownscale = scaleEffect.Techniques["Precise6x6BilinearDownscale"].Passes[0];
            _fxSharpBilinearUpscale = scaleEffect.Techniques["SharpBilinearUpscale"].Passes[0];
            _smoothDownscaleLookup = new System.Collections.Generic.Dictionary<SmoothDownscaleType, EffectPass>
            {
                {SmoothDownscaleType.Smooth2Tap, _fxSmooth2TapDownscale},
                {SmoothDownscaleType.Smooth3Tap, _fxSmooth3TapDownscale},
                {SmoothDownscaleType.Smooth4Tap, _fxSmooth4TapDownscale}
            };
        }

        /// <summary>
        /// Covers the whole texture with texture coordinates 0 to 1 and samples with PointClamp.
        /// Note that it applies the FastBilinearScale pass, not the NearestNeighbourScale pass.
        /// </summary>
        public void NearestNeighbourScale(Texture2D texture)
        {
            _inputTexture.SetValue(texture);
            SetupFullScreen();
            _fxFastBilinearScale.Apply();
            RenderTexture(SamplerState.PointClamp);
        }

        /// <summary>
        /// Takes its window in pixels rather than normalized coordinates, because the
        /// nearest-neighbour pass is given pixel coordinates along with the reciprocal texture
        /// size.
        /// </summary>
        public void NearestNeighbourScale(Texture2D texture, Vector2 windowOffset, Vector2 windowSize)
        {
            _inputTexture.SetValue(texture);
            SetupWindowUsingPixels(texture, windowOffset, windowSize);
            _fxNearestNeighbourScale.Apply();
            RenderTexture(SamplerState.PointClamp);
        }

        public void FastBilinearScale(Texture2D texture)
        {
            _inputTexture.SetValue(texture);
            SetupFullScreen();
            _fxFastBilinearScale.Apply();
            RenderTexture();
        }

        /// <summary>
        /// The window is in texture pixels and SetupWindow turns it into normalized coordinates.
        /// For example, offset (0,0) and size (960,540) on a 1920x1080 texture gives coordinates
        /// from (0,0) to (0.5,0.5).
        /// </summary>
        public void FastBilinearScale(Texture2D texture, Vector2 windowOffset, Vector2 windowSize)
        {
            _inputTexture.SetValue(texture);
            SetupWindow(texture, windowOffset, windowSize);
            _fxFastBilinearScale.Apply();
            RenderTexture();
        }

        public void SmoothDownscale(SmoothDownscaleType type, Texture2D texture)
        {
            // The scale comes from the widths alone and the height is ignored. For example, a
            // 960-wide viewport and a 1920-wide texture give scale 0.5.
            float scale = (float)_graphicsDevice.Viewport.Width / texture.Width;
            SmoothDownscale(type, texture, Vector2.Zero, new Vector2(texture.Width, texture.Height), scale);
        }

        public void SmoothDownscale(SmoothDownscaleType type, Texture2D texture, Vector2 windowOffset, Vector2 windowSize, float scale)
        {
            _inputTexture.SetValue(texture);
            var textureSize = new Vector2(texture.Width, texture.Height);
            SetupWindow(texture, windowOffset, windowSize);
            // invScale is the number of source texels that fall under one output pixel. For
            // example, scale 0.5 gives 2, so Smooth2Tap uses an offset of 0.5 texels, Smooth3Tap
            // uses 2/3, and Smooth4Tap uses 0.75 and 0.25.
            float invScale = 1 / scale;
            Vector2 upperLeftOffset = Vector2.Zero, lowerRightOffset = Vector2.Zero;
            switch (type)
            {
                case SmoothDownscaleType.Smooth2Tap:
                    float offset = invScale / 4;
                    upperLeftOffset = new Vector2(offset, offset);
                    break;
                case SmoothDownscaleType.Smooth3Tap:
                    float delta = invScale / 3;
                    upperLeftOffset = new Vector2(0, delta);
                    lowerRightOffset = new Vector2(delta, 0);
                    break;
                case SmoothDownscaleType.Smooth4Tap:
                    float delta34 = invScale * 3 / 8, delta18 = invScale / 8;
                    upperLeftOffset = new Vector2(-delta18, delta34);
                    lowerRightOffset = new Vector2(delta34, delta18);
                    break;
            }
            // The offsets are worked out in texels and divided by the texture size to turn them
            // into normalized coordinates. Both corners are then packed into one four-component
            // parameter.
            _texelOffsets.SetValue(MyMath.CreateSm2Vector4(upperLeftOffset / textureSize, lowerRightOffset / textureSize));
            // A type that is not one of the three dictionary keys throws KeyNotFoundException
            // here.
            _smoothDownscaleLookup[type].Apply();
            RenderTexture();
        }

        public void Precise4x4BilinearDownscale(Texture2D texture)
        {
            float scale = (float)_graphicsDevice.Viewport.Width / texture.Width;
            Precise4x4BilinearDownscale(texture, Vector2.Zero, new Vector2(texture.Width, texture.Height), scale);
        }

        public void Precise4x4BilinearDownscale(Texture2D texture, Vector2 windowOffset, Vector2 windowSize, float scale)
        {
            SetupPreciseDownscale(texture, windowOffset, windowSize, scale);
            _fxPrecise4x4BilinearDownscale.Apply();
            RenderTexture();
        }

        public void Precise6x6BilinearDownscale(Texture2D texture)
        {
            float scale = (float)_graphicsDevice.Viewport.Width / texture.Width;
            Precise6x6BilinearDownscale(texture, Vector2.Zero, new Vector2(texture.Width, texture.Height), scale);
        }

        public void Precise6x6BilinearDownscale(Texture2D texture, Vector2 windowOffset, Vector2 windowSize, float scale)
        {
            SetupPreciseDownscale(texture, windowOffset, windowSize, scale);
            _fxPrecise6x6BilinearDownscale.Apply();
            RenderTexture();
        }

        /// <summary>
        /// Shared setup for both precise passes. Sample size and offset are in source pixels: scale
        /// 0.25 gives a sample size of (4,4) and an offset of (2,2), half a sample.
        /// </summary>
        private void SetupPreciseDownscale(Texture2D texture, Vector2 windowOffset, Vector2 windowSize, float scale)
        {
            _inputTexture.SetValue(texture);
            SetupWindowUsingPixels(texture, windowOffset, windowSize);
            var invScalePxl = 1 / scale;
            _sampleSize.SetValue(new Vector2(invScalePxl, invScalePxl));
            _sampleOffset.SetValue(new Vector2(invScalePxl * 0.5f, invScalePxl * 0.5f));
        }

        public void SharpBilinearUpscale(Texture2D texture, float scale)
        {
            _inputTexture.SetValue(texture);
            // Shows viewport/scale source pixels starting at the origin. For example, a 1920x1080
            // viewport at scale 3 maps to 640x360 texture pixels. The reciprocal texture size is
            // set on the next line because this path skips SetupWindowUsingPixels.
            SetTexCoords(Vector2.Zero, new Vector2(_graphicsDevice.Viewport.Width / scale, _graphicsDevice.Viewport.Height / scale));
            _invTextureSizePx.SetValue(new Vector2(1f / texture.Width, 1f / texture.Height));
            _scale.SetValue(new Vector2(scale, scale));
            // The dead zone widens as the scale grows: scale 3 gives 0.5 - 0.1667 = 0.333, and
            // scale 1 gives 0.
            var delta = 0.5f - 0.5f / scale;
            _deadZone.SetValue(new Vector2(delta, delta));
            _fxSharpBilinearUpscale.Apply();
            RenderTexture();
        }

        public void SharpBilinearUpscale(Texture2D texture)
        {
            var textureSize = new Vector2(texture.Width, texture.Height);
            var viewportSize = new Vector2(_graphicsDevice.Viewport.Width, _graphicsDevice.Viewport.Height);
            // The scale is computed per axis, so a non-uniform stretch gets a separate dead zone
            // on X and on Y.
            var scale = viewportSize / textureSize;
            var deadZone = new Vector2(0.5f - 0.5f / scale.X, 0.5f - 0.5f / scale.Y);
            ApplySharpBilinearUpscaleEffect(texture, Vector2.Zero, textureSize, scale, deadZone);
            RenderTexture();
        }

        public void SharpBilinearUpscale(Texture2D texture, Vector2 windowOffset, Vector2 windowSize, float scale)
        {
            var deadZone = new Vector2(0.5f - 0.5f / scale, 0.5f - 0.5f / scale);
            ApplySharpBilinearUpscaleEffect(texture, windowOffset, windowSize, new Vector2(scale, scale), deadZone);
            RenderTexture();
        }

        private void ApplySharpBilinearUpscaleEffect(Texture2D texture, Vector2 windowOffset, Vector2 windowSize, Vector2 scale, Vector2 deadZone)
        {
            _inputTexture.SetValue(texture);
            SetupWindowUsingPixels(texture, windowOffset, windowSize);
            _scale.SetValue(scale);
            _deadZone.SetValue(deadZone);
            _fxSharpBilinearUpscale.Apply();
        }

        /// <summary>
        /// A clip-space quad covering the whole viewport. It is static and shared by every
        /// instance, and SetTexCoords overwrites its texture coordinates before each draw, so setup
        /// and drawing must not be interleaved between calls.
        /// </summary>
        private static readonly VertexPositionTexture[] FullScreenVertices = {
            new VertexPositionTexture(new Vector3(1f, -1f, 0f), new Vector2(1f, 1f)),  // Bottom right
            new VertexPositionTexture(new Vector3(-1f, -1f, 0f), new Vector2(0f, 1f)), // Bottom left
            new VertexPositionTexture(new Vector3(-1f, 1f, 0f), new Vector2(0f, 0f)),  // Top left
            new VertexPositionTexture(new Vector3(1f, 1f, 0f), new Vector2(1f, 0f))    // Top right
        };

        /// <summary>
        /// Two triangles, 0-1-2 and 2-3-0, covering the quad.
        /// </summary>
        private static readonly short[] FullScreenIndices = { 0, 1, 2, 2, 3, 0 };

        private void SetupFullScreen()
        {
            SetTexCoords(Vector2.Zero, Vector2.One);
        }

        private void SetupWindow(Texture2D texture, Vector2 windowOffset, Vector2 windowSize)
        {
            var textureSize = new Vector2(texture.Width, texture.Height);
            SetTexCoords(windowOffset / textureSize, (windowOffset + windowSize) / textureSize);
        }

        private void SetupWindowUsingPixels(Texture2D texture, Vector2 windowOffset, Vector2 windowSize)
        {
            SetTexCoords(windowOffset, windowOffset + windowSize);
            _invTextureSizePx.SetValue(new Vector2((float)1 / texture.Width, (float)1 / texture.Height));
        }

        /// <summary>
        /// Writes the corners in the vertex order above: vertex 0 is bottom right, 1 bottom left, 2
        /// top left and 3 top right.
        /// </summary>
        private void SetTexCoords(Vector2 upperLeft, Vector2 lowerRight)
        {
            FullScreenVertices[0].TextureCoordinate = lowerRight;
            FullScreenVertices[1].TextureCoordinate = new Vector2(upperLeft.X, lowerRight.Y);
            FullScreenVertices[2].TextureCoordinate = upperLeft;
            FullScreenVertices[3].TextureCoordinate = new Vector2(lowerRight.X, upperLeft.Y);
        }

        private void RenderTexture()
        {
            RenderTexture(SamplerState.LinearClamp);
        }

        /// <summary>
        /// Sets sampler slot 0 and then draws the four vertices as two indexed triangles, using
        /// whatever pass was applied last.
        /// </summary>
        private void RenderTexture(SamplerState samplerState)
        {
            _graphicsDevice.SamplerStates[0] = samplerState;
            _graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, FullScreenVertices, 0, 4, FullScreenIndices, 0, 2);
        }

        /// <summary>
        /// Forces alpha blending before drawing. The scale argument only chooses the method,
        /// because the single-argument methods work out their own scale from the viewport and
        /// texture sizes.
        /// </summary>
        public void AutoScaleUi(RenderTarget2D renderTarget, float scale)
        {
            _graphicsDevice.BlendState = BlendState.AlphaBlend;
            if (GameOptions.VideoOptions.ScalingQuality == ScalingQualityType.LowSmooth)
            {
                FastBilinearScale(renderTarget);
            }
            else if (GameOptions.VideoOptions.ScalingQuality == ScalingQualityType.LowSharp)
            {
                if (scale < 1)
                    FastBilinearScale(renderTarget);
                else
                    NearestNeighbourScale(renderTarget);
            }
            else if (GameOptions.VideoOptions.ScalingQuality == ScalingQualityType.High)
            {
                // For example, scale 0.25 lies between 0.2 and 1/3, so the 6x6 pass is used. Scale
                // 0.5 uses the 4x4 pass, and exactly 1 falls through to plain bilinear.
                if (scale < 0.2f)
                    SmoothDownscale(SmoothDownscaleType.Smooth4Tap, renderTarget);
                else if (scale < 1f / 3)
                    Precise6x6BilinearDownscale(renderTarget);
                else if (scale < 1)
                    Precise4x4BilinearDownscale(renderTarget);
                else if (scale > 1)
                    SharpBilinearUpscale(renderTarget);
                else
                    FastBilinearScale(renderTarget);
            }
            else
            {
                // Scales between 0.85 and 1.15 use plain bilinear. Scale exactly 0.5 also ends in
                // the last branch, because both of the first two comparisons are strict.
                if (scale < 0.5f)
                    SmoothDownscale(SmoothDownscaleType.Smooth4Tap, renderTarget);
                else if (scale > 0.5f && scale < 0.85f)
                    SmoothDownscale(SmoothDownscaleType.Smooth2Tap, renderTarget);
                else if (scale > 1.15f)
                    SharpBilinearUpscale(renderTarget);
                else
                    FastBilinearScale(renderTarget);
            }
        }
    }
}
