/*
 * Declares byte-backed enums for interaction channel and interaction mode.
 */
namespace Interaction
{
    public enum InteractionChannel : byte
    {
        Secondary,
        Main
    }

    public enum InteractionMode : byte
    {
        Instant,
        Hold,
        Continuous
    }
}
