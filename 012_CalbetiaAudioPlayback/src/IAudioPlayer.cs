/*
 * Public player: Play(clip) returns a bool, Stop halts playback, and IsPlaying reports the state.
 */
using System;

namespace Calbetia.AudioPlayback
{
    public interface IAudioPlayer : IDisposable
    {
        bool IsPlaying { get; }

        bool Play(AudioClip clip);

        void Stop();
    }
}
