/*
 * Declares byte-backed enums for player emotes and spectator voice mode.
 */
using PurrNet.Packing;

namespace Player
{
    public enum PlayerEmote : byte
    {
        None,
        Wave,
        Cheer,
        Point,
        Dance
    }

    public enum SpectatorVoiceMode : byte
    {
        Global,
        Spatial
    }
}
