/*
 * Sequence channel numbers for ordered server traffic, from Chat 0 to ObjectEvents 3.
 */
namespace FinalDays.Common.Definitions
{
    public enum ServerOrderedChannel
    {
        Chat,
        StageEvents,
        Weapons,
        ObjectEvents
    }
}
