/*
 * Contract for correcting a local physics body toward remote data: ReceiveUpdate takes new remote
 * data, ApplyCorrection applies the correction and Reset clears it, while the properties expose
 * remote, past local and extrapolated position and rotation plus the update frequency.
 */
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.PhysicsCorrector
{
    public interface IPhysicsCorrector
    {
        Vector2 RemotePosition { get; }
        float RemoteRotation { get; }
        Vector2 RemoteLinearVelocity { get; }

        Vector2 PastLocalPosition { get; }
        float PastLocalRotation { get; }

        Vector2 ExtrapolatedPosition { get; } 
        float ExtrapolatedRotation { get; } 

        float UpdateFrequency { get; }

        void ReceiveUpdate(PhysicsCorrectionData remoteData);
        void ApplyCorrection();
        void Reset();
    }
}
