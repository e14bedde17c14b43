/*
 * Variant of StandardPhysicsCorrector for the local player that turns off rotation correction and
 * keeps only a fifth of each position correction.
 */
using FinalDays.Common.Models.GameObjects;

namespace FinalDays.Common.Services.PhysicsCorrector
{
    public class LocalPlayerPhysicsCorrector : StandardPhysicsCorrector
    {
        public LocalPlayerPhysicsCorrector(GameObject gameObject, TickManager tickManager)
            : base(gameObject, tickManager)
        {
            IsRotationCorrectionEnabled = false;
        }

        protected override void CalculateCorrectionAmount()
        {
            // For example, a 1.0 unit correction becomes 0.2, and that scaled value is also used
            // as the per-frame correction.
            NextCorrection.PositionCorrection *= 0.2f;
            PerFramePositionCorrection = NextCorrection.PositionCorrection;
        }
    }
}
