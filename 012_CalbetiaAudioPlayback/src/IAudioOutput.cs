/*
 * Output contract: Init binds an AudioClip, Play and Stop drive playback, and Stopped passes an
 * Exception.
 */
using System;
using NAudio.Wave;

namespace Calbetia.AudioPlayback
{
    internal interface IAudioOutput : IDisposable
    {
        event Action<Exception> Stopped;

        void Init(AudioClip source);

        void Play();

        void Stop();
    }
}
