/*
 * Maps a PlayerColorId to a fixed avatar color, display name and RGB hex string, clamping ids
 * outside the table to the nearest entry; colors are unpacked from 0xRRGGBBAA constants.
 */
using UnityEngine;
using Session;

namespace Player
{
    // The six visually-distinct avatar colors, indexed by the shared synced enum.
    public static class PlayerColorPalette
    {
        /// <summary>
        /// Must equal the length of Names and Colors, since the clamps below rely on it to stay in
        /// range.
        /// </summary>
        public const int Count = 6;

        /// <summary>
        /// An id cast to 9 clamps to index 5, the last entry, and a negative id clamps to 0.
        /// </summary>
        public static Color GetColor(PlayerColorId id) => Colors[Mathf.Clamp((int)id, 0, Count - 1)];
        public static string GetName(PlayerColorId id) => Names[Mathf.Clamp((int)id, 0, Count - 1)];

        public static string GetHex(PlayerColorId id) =>
            ColorUtility.ToHtmlStringRGB(GetColor(id));

        private static Color FromHex(uint rgba)
        {
            // Each shift moves one channel into the low byte, and the byte cast drops the higher
            // bits.
            return new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
        }

        public static readonly Color SpeakingBlue = FromHex(0x55C7FFFF);

        private static readonly string[] Names =
        {
            "Teal", "Amber", "Coral", "Violet", "Moss", "Rose"
        };

        private static readonly Color[] Colors =
        {
            FromHex(0x39B7ADFF), // teal
            FromHex(0xF0A33AFF), // amber
            FromHex(0xE85C50FF), // coral
            FromHex(0x957ACCFF), // violet
            FromHex(0x7FA65AFF), // moss
            FromHex(0xD87093FF), // rose
        };
    }
}
