/*
 * Declares an interface for relaying indexed, timestamped byte frames and for reporting whether
 * the local player is deafened.
 */
using System;
using UnityEngine;

namespace MetaVoiceChat.NetProviders
{
    public interface INetProvider
    {
        bool IsLocalPlayerDeafened { get; }

        void RelayFrame(int index, double timestamp, ReadOnlySpan<byte> data);
    }
}
