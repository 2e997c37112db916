/*
 * Int-backed enum, since no base type is given: PushToTalk 0, OpenMic 1.
 */
namespace Voice
{
    public enum VoiceTransmissionMode
    {
        PushToTalk,
        OpenMic
    }
}
