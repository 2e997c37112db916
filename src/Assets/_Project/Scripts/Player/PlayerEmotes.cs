/*
 * Turns a stick direction into one of four emotes by 90-degree sector, and gives each emote a
 * duration and a state name, with None getting 0 and "Idle".
 */
using UnityEngine;
using Session;

namespace Player
{
    // Pure stick-direction -> emote mapping and per-emote timing.
    public static class PlayerEmotes
    {
        public static PlayerEmote FromDirection(Vector2 direction)
        {
            const float Deadzone = 0.3f;
            // Comparing squared lengths avoids a square root, and a stick shorter than 0.3 gives
            // None.
            if (direction.sqrMagnitude < Deadzone * Deadzone) return PlayerEmote.None;
            // Quadrants clockwise from up: Wave, Point, Dance, Cheer.
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            // (0, 1) gives 90 degrees and Wave, (0, -1) gives -90 and Dance, and exactly 45 counts
            // as Wave.
            if (angle >= 45f && angle < 135f) return PlayerEmote.Wave;
            if (angle >= -45f && angle < 45f) return PlayerEmote.Point;
            if (angle >= -135f && angle < -45f) return PlayerEmote.Dance;
            // Reached for angles of 135 or more or below -135, such as (-1, 0) at 180.
            return PlayerEmote.Cheer;
        }

        public static float Duration(PlayerEmote emote) => emote switch
        {
            PlayerEmote.Wave => 1.6f,
            PlayerEmote.Cheer => 1.4f,
            PlayerEmote.Point => 1.2f,
            PlayerEmote.Dance => 2.4f,
            _ => 0f,
        };

        public static string StateName(PlayerEmote emote) =>
            emote == PlayerEmote.None ? "Idle" : emote.ToString();
    }
}
