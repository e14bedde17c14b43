/*
 * Light animation styles; RandomFlicker is -1, so Static is 0 and Strobe, alias Blink, is 4.
 */
namespace FinalDays.Common.Models
{
    public enum LightingEffect
    {
        RandomFlicker = -1,
        Static,
        Flicker,
        Pulse,
        PulseOffset,
        Strobe,

        // Client name
        Blink = Strobe
    }
}
