using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Extensions.XnaFramework
{
    public static class RasterizerStateExt
    {
        /// <summary>
        /// No culling (the game's meshes and splats are wound either way), clipped to the scissor rectangle.
        /// </summary>
        public static readonly RasterizerState ScissorTestEnabled = new RasterizerState
        {
            CullMode = CullMode.None,
            ScissorTestEnable = true
        };
    }

    public static class BlendStateExt
    {
        /// <summary>
        /// Writes no colour: for drawing into the stencil buffer only.
        /// </summary>
        public static readonly BlendState None = new BlendState
        {
            ColorWriteChannels = ColorWriteChannels.None
        };
    }

    public static class DepthStencilStateExt
    {
        private static readonly DepthStencilState[] DrawToStencilStates = new DepthStencilState[256];
        private static readonly DepthStencilState[] ExcludeStencilStates = new DepthStencilState[256];

        /// <summary>
        /// Sets the stencil to referenceStencil wherever something is drawn.
        /// </summary>
        public static DepthStencilState DrawToStencil(int referenceStencil)
        {
            return DrawToStencilStates[referenceStencil & 255] ??= new DepthStencilState
            {
                DepthBufferEnable = false,
                StencilEnable = true,
                StencilFunction = CompareFunction.Always,
                StencilPass = StencilOperation.Replace,
                ReferenceStencil = referenceStencil & 255
            };
        }

        /// <summary>
        /// Draws only where the stencil is not referenceStencil.
        /// </summary>
        public static DepthStencilState ExcludeStencil(int referenceStencil)
        {
            return ExcludeStencilStates[referenceStencil & 255] ??= new DepthStencilState
            {
                DepthBufferEnable = false,
                StencilEnable = true,
                StencilFunction = CompareFunction.NotEqual,
                StencilPass = StencilOperation.Keep,
                ReferenceStencil = referenceStencil & 255
            };
        }
    }
}
