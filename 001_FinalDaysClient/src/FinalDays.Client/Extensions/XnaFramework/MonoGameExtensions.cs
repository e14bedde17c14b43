/*
 * Empties the private static _keys list of MonoGame's Keyboard class, reached by reflection
 * because it is not publicly exposed.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Extensions.XnaFramework
{
    public static class MonoGameExtensions
    {
        public static void FlushKeyboardState()
        {
            var keysField = typeof(Keyboard).GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic);
            var keys = (List<Keys>)keysField.GetValue(null);
            keys.Clear();
        }
    }
}
