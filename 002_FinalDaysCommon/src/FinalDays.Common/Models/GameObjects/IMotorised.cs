/*
 * Contract for objects with a motor whose speed can be set and whose direction can be reversed.
 */
namespace FinalDays.Common.Models.GameObjects
{
    public interface IMotorised
    {
        float MotorSpeed { get; set; }

        void SetMotorDirection(bool isReversed);
    }
}
