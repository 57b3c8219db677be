/*
 * Converts a class's hex color string from ClassProgression into a Unity Color: TryGetColor
 * reports parse failure, and For substitutes the caller's fallback.
 */
using UnityEngine;
using AlreLio.Tree;

namespace AlreLio.Runtime
{
    internal static class ClassFamilyColors
    {
        public static bool TryGetColor(string classId, out Color color)
        {
            return ColorUtility.TryParseHtmlString(ClassProgression.GetColorHex(classId), out color);
        }

        public static Color For(string classId, Color fallback)
        {
            return TryGetColor(classId, out Color color) ? color : fallback;
        }
    }
}
