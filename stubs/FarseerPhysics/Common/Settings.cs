// Replacement for Farseer's Settings, written for Final Days from the game's calls: engine constants.
// It lives in FarseerPhysics.Common because the game reads Settings.Epsilon from a file that imports
// FarseerPhysics.Common (and the other sub-namespaces) but not FarseerPhysics itself.
namespace FarseerPhysics.Common
{
    public static class Settings
    {
        /// <summary>A small length, used as "practically zero".</summary>
        public const float Epsilon = 1.192092896e-07f;

        // Solver tuning (own values).
        internal const int VelocityIterations = 8;
        internal const int PositionIterations = 3;
        internal const float LinearSlop = 0.005f;
        internal const float AngularSlop = 2f / 180f * System.MathF.PI;
        internal const float Baumgarte = 0.2f;
        internal const float MaxLinearCorrection = 0.2f;
        internal const float MaxAngularCorrection = 8f / 180f * System.MathF.PI;
        internal const float VelocityThreshold = 1f;
        internal const float MaxTranslation = 2f;
        internal const float MaxRotation = 0.5f * System.MathF.PI;
        internal const float AabbMargin = 0.1f;
        internal const float DefaultFriction = 0.2f;
    }
}
