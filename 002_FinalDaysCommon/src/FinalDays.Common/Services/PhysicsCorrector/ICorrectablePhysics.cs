/*
 * Marks objects that expose an IPhysicsCorrector.
 */
namespace FinalDays.Common.Services.PhysicsCorrector
{
    public interface ICorrectablePhysics
    {
        IPhysicsCorrector PhysicsCorrector { get; }
    }
}
