// Stand-in for MetaVoiceChat's MetaVc: 20 ms microphone frames through the input filters, Opus (Concentus) to the net provider, and back.
using System;
using System.Collections.Generic;
using Concentus;
using Concentus.Enums;
using MetaVoiceChat.Input;
using MetaVoiceChat.Input.Mic;
using MetaVoiceChat.NetProviders;
using MetaVoiceChat.Utils;
using UnityEngine;

namespace MetaVoiceChat
{
    public class MetaVc : MonoBehaviour
    {
        private const int SampleRate = 48000, FrameSamples = SampleRate / 50, MaxOpusPacket = 1275;

        public MetaSerializableReactiveProperty<bool> isDeafened = new();
        public MetaSerializableReactiveProperty<bool> isInputMuted = new();
        public MetaSerializableReactiveProperty<bool> isOutputMuted = new();

        private INetProvider provider;
        private bool isLocalPlayer;
        private IOpusEncoder encoder;
        private IOpusDecoder decoder;
        private byte[] packet;
        private int nextIndex;
        private int lastPlayedIndex = -1;
        private readonly float[] lastPlayedFrame = new float[FrameSamples];
        private float lastPlayedLevel;

        public void StartClient(INetProvider provider, bool isLocalPlayer, int maxDataBytesPerPacket)
        {
            StopClient();
            this.provider = provider;
            this.isLocalPlayer = isLocalPlayer;
            OpusCodecFactory.AttemptToUseNativeLibrary = false;
            if (isLocalPlayer)
            {
                encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                packet = new byte[Math.Clamp(maxDataBytesPerPacket, 1, MaxOpusPacket)];
                nextIndex = 0;
            }
            else
            {
                decoder = OpusCodecFactory.CreateDecoder(SampleRate, 1);
                lastPlayedIndex = -1;
            }
        }

        public void StopClient()
        {
            (encoder as IDisposable)?.Dispose();
            (decoder as IDisposable)?.Dispose();
            encoder = null;
            decoder = null;
            provider = null;
        }

        // Sends each frame the microphone has recorded since the last look.
        private void Update()
        {
            if (provider == null || !isLocalPlayer || !TryGetComponent(out VcMicAudioInput mic))
                return;
            while (mic.ReadFrame(FrameSamples) is float[] samples)
                SendFrame(nextIndex++, Time.unscaledTimeAsDouble, samples);
        }

        private void SendFrame(int index, double timestamp, float[] samples)
        {
            foreach (VcInputFilter filter in GetComponents<VcInputFilter>())
                if (samples != null && filter.isActiveAndEnabled)
                    filter.Apply(index, ref samples);
            if (samples == null || isInputMuted.Value)
                return;
            if (samples.Length != FrameSamples)
                Array.Resize(ref samples, FrameSamples);
            int length = encoder.Encode(samples, FrameSamples, packet, packet.Length);
            provider.RelayFrame(index, timestamp, packet.AsSpan(0, length));
        }

        public void ReceiveFrame(int index, double timestamp, float additionalLatency, ReadOnlySpan<byte> data)
        {
            if (decoder == null || index <= lastPlayedIndex)
                return;
            if (isOutputMuted.Value || isDeafened.Value || provider.IsLocalPlayerDeafened)
                return;
            lastPlayedIndex = index;
            // Received frames are only decoded into lastPlayedFrame and measured as an RMS level
            // here, and nothing plays them, whereas MetaVoiceChat hands decoded frames to an audio
            // output component that plays them.
            int decoded = data.IsEmpty ? 0 : decoder.Decode(data, lastPlayedFrame, FrameSamples, false);
            Array.Clear(lastPlayedFrame, decoded, FrameSamples - decoded);
            double squares = 0;
            foreach (float sample in lastPlayedFrame)
                squares += sample * sample;
            lastPlayedLevel = (float)Math.Sqrt(squares / FrameSamples);
        }
    }
}

namespace MetaVoiceChat.Utils
{
    [Serializable]
    public class MetaSerializableReactiveProperty<T>
    {
        [SerializeField] private T value;
        public event Action<T> OnValueChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                OnValueChanged?.Invoke(value);
            }
        }
    }
}
