/*
 * Immutable result of one acoustic analysis: speech and noise levels in dB, the playback gain
 * used, a confidence and a delay. Only this assembly creates it.
 */
namespace Calbetia.AudioPlayback
{
    public sealed class AcousticMeasurement
    {
        public double SpeechLevel { get; }
        public double NoiseLevel { get; }
        public float PlaybackGain { get; }
        public double Confidence { get; }
        public double DelayMilliseconds { get; }
        internal AcousticMeasurement(double speech, double noise, float gain, double confidence, double delay)
        {
            SpeechLevel = speech;
            NoiseLevel = noise;
            PlaybackGain = gain;
            Confidence = confidence;
            DelayMilliseconds = delay;
        }
    }
}
