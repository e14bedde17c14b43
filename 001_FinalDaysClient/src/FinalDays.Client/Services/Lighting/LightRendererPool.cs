/*
 * Hands out light renderers. When GetPooled returns an instance of the requested concrete type it
 * is reused; otherwise a new one is constructed. The renderer is then initialised with the
 * caller's parameters. Recycling calls Deactivate on each renderer before it goes back into the
 * pool, so pooled renderers are inactive and, where their Deactivate clears them, no longer hold
 * owners or splats.
 */
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services.World;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Services;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Lighting
{
    internal class LightRendererPool : DerivedObjectPool<ILightRenderer>
    {
        private readonly GameWorld _gameWorld;

        public LightRendererPool(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
        }

        private LightSourceRenderer CreateLightSourceRenderer()
        {
            // Both public LightSourceRenderer overloads use this helper and differ only in which
            // Initialise they call.
            return GetPooled<LightSourceRenderer>() ?? new LightSourceRenderer(_gameWorld);
        }

        public LightSourceRenderer CreateLightSourceRenderer(LightSource light)
        {
            var renderer = CreateLightSourceRenderer();
            renderer.Initialise(light);
            return renderer;
        }

        public LightSourceRenderer CreateLightSourceRenderer(GameObject owner, float radius, Color color, LightingEffect effect)
        {
            var renderer = CreateLightSourceRenderer();
            renderer.Initialise(owner, radius, color, effect);
            return renderer;
        }

        public FadeLightRenderer CreateFadeLightRenderer(Vector2 position, float radius, Color color,
                                                             float onDuration, float fadeDuration)
        {
            var renderer = GetPooled<FadeLightRenderer>() ?? new FadeLightRenderer(_gameWorld);
            renderer.Initialise(position, radius, color, onDuration, fadeDuration);
            return renderer;
        }

        public FlashlightRenderer CreateFlashlightRenderer(ClientPlayer owner)
        {
            // The FlashlightRenderer and ExplosionLightRenderer constructors already call
            // Initialise, so only a pooled instance is initialised explicitly, which avoids
            // initialising twice.
            var renderer = GetPooled<FlashlightRenderer>();
            if (renderer == null) renderer = new FlashlightRenderer(_gameWorld, owner);
            else renderer.Initialise(owner);
            return renderer;
        }

        public ExplosionLightRenderer CreateExplosionLightRenderer(Vector2 position, float scale)
        {
            var renderer = GetPooled<ExplosionLightRenderer>();
            // Same pattern as the flashlight: a new instance is initialised by its constructor,
            // and a pooled one by Initialise.
            if (renderer == null) renderer = new ExplosionLightRenderer(_gameWorld, position, scale);
            else renderer.Initialise(position, scale);
            return renderer;
        }

        public FlashRenderer CreateFlashRenderer(Vector2 position, float radius)
        {
            var renderer = GetPooled<FlashRenderer>() ?? new FlashRenderer(_gameWorld);
            renderer.Initialise(position, radius);
            return renderer;
        }

        public FireLightRenderer CreateFireLightRenderer(FireSplat fireSplat, float radius)
        {
            var renderer = GetPooled<FireLightRenderer>() ?? new FireLightRenderer(_gameWorld);
            renderer.Initialise(fireSplat, radius);
            return renderer;
        }

        protected override void InternalRecycle<T>(System.Collections.Generic.Stack<ILightRenderer> objectPool, T item)
        {
            // Deactivating before the base pushes the item means a renderer that is still
            // referenced elsewhere reports itself inactive from the moment it is recycled.
            item.Deactivate();
            base.InternalRecycle(objectPool, item);
        }
    }
}
