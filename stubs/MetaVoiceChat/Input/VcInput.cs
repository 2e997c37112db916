// Stand-in for MetaVoiceChat's input side: the filter base class and the microphone input (reads UnityEngine.Microphone).
using UnityEngine;

namespace MetaVoiceChat.Input
{
    public abstract class VcInputFilter : MonoBehaviour
    {
        // samples set to null means the frame is not sent.
        protected abstract void Filter(int index, ref float[] samples);

        internal void Apply(int index, ref float[] samples) => Filter(index, ref samples);
    }
}

namespace MetaVoiceChat.Input.Mic
{
    public class VcMicAudioInput : MonoBehaviour
    {
        private const int Frequency = 48000;
        private string selectedDevice = string.Empty, recordingDevice;
        private AudioClip clip;
        private int readPosition;

        public void SetSelectedDevice(string device) => selectedDevice = device ?? string.Empty;

        // The next frame of samples recorded from the selected device, once the microphone has recorded all of it (else null).
        internal float[] ReadFrame(int samples)
        {
            if (recordingDevice != selectedDevice)
            {
                if (recordingDevice != null) Microphone.End(recordingDevice);
                recordingDevice = selectedDevice;
                clip = Microphone.Start(recordingDevice, true, 1, Frequency);
                readPosition = Microphone.GetPosition(recordingDevice);
            }
            if (!clip || (Microphone.GetPosition(recordingDevice) - readPosition + clip.samples) % clip.samples < samples) return null;
            var frame = new float[samples];
            clip.GetData(frame, readPosition);
            readPosition = (readPosition + samples) % clip.samples;
            return frame;
        }

        private void OnDestroy()
        {
            if (recordingDevice != null) Microphone.End(recordingDevice);
        }
    }
}
