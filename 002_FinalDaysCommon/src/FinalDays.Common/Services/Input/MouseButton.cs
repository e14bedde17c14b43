/*
 * Mouse inputs including scroll directions, with None at 0 so default(MouseButton) means no
 * button.
 */
namespace FinalDays.Common.Services.Input
{
    public enum MouseButton
    {
        None,
        LeftButton,
        MiddleButton,
        RightButton,
        X1Button,
        X2Button,
        ScrollWheelUp,
        ScrollWheelDown
    }
}
