/*
 * Declares session enums for mode, connection state, role, player color and join denial reasons.
 */
using PurrNet.Packing;

namespace Session
{
    /// <summary>
    /// Unlike the other enums in this file, SessionMode and SessionState keep the default int
    /// backing.
    /// </summary>
    public enum SessionMode
    {
        Solo,
        LanHost,
        LanClient
    }

    public enum SessionState
    {
        Offline,
        Connecting,
        Lobby,
        Loading,
        InGame
    }

    public enum SessionRole : byte
    {
        Player,
        Spectator
    }

    public enum PlayerColorId : byte
    {
        Teal,
        Amber,
        Coral,
        Violet,
        Moss,
        Rose
    }

    public enum SessionJoinDenial : byte
    {
        InvalidRequest,
        PlayerSlotsFull,
        SpectatorSlotsFull,
        RunAlreadyStarted
    }
}
