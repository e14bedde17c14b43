/*
 * Extension that reports whether the given handler saw any action in the array just pressed,
 * returning at the first hit; an empty array yields false.
 */
using FinalDays.Common.Extensions;

namespace FinalDays.Client.Services.Input
{
    static class ActionInputExtensions
    {
        public static bool WasAnyActionJustPressed(this IControllerActionHandler actionHandler, ActionInputType[] actions)
        {
            foreach (var action in actions)
            {
                if ( actionHandler.WasActionJustPressed(action) )
                    return true;
            }

            return false;
        }
    }
}
