/*
 * Bit flags for a player's inputs, packed into one integer so several can be held at once.
 */
using System;

namespace FinalDays.Common.Definitions
{
    [Flags]
    public enum PlayerInputs
    {
        None = 0,
        MoveUp = 1 << 0,
        MoveDown = 1 << 1,
        MoveLeft = 1 << 2,
        MoveRight = 1 << 3,
        Run = 1 << 4,
        AlternateMove = 1 << 5,
        ShowPlayerList = 1 << 6,
        IsCheating = 1 << 7,
        IsRequestingPause = 1 << 8,

        /// <summary>
        /// AnyMove masks all four direction bits (value 15), so (inputs &amp; AnyMove) != 0 tells
        /// whether any direction is held.
        /// </summary>
        AnyMove = MoveUp | MoveDown | MoveLeft | MoveRight,

        // Client names
        Up = MoveUp,
        Down = MoveDown,
        Left = MoveLeft,
        Right = MoveRight,
        Running = Run,
        AlternateControls = AlternateMove,
        Pause = IsRequestingPause,
        /// <summary>
        /// Aliases reuse existing bits, so SendLocalPlayerUpdates and IsCheating are the same bit
        /// (128) and cannot be told apart.
        /// </summary>
        SendLocalPlayerUpdates = IsCheating,
        ScoreScreenFlag = ShowPlayerList
    }
}
