/*
 * Declares the microphone capture contract: Start and Stop a session, and receive level and
 * failure events. The acoustic variant also raises raw PCM frames from the capture callback.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using NAudio.Wave;

namespace Calbetia.AudioPlayback
{
    public interface IAcousticMicrophoneCapture : IMicrophoneLevelCapture
    {
        // 回调线程调用方必须另行复制需保留的字节；绑定结束后输入视图立即失效。
        event Action<AudioPcmFrame> PcmFrame;
    }
    public interface IMicrophoneLevelCapture : IDisposable
    {
        event Action<MicrophoneLevel> Level;
        event Action<MicrophoneCaptureFailure> Failed;
        // 绑定用它确认前一轮异步停止也已完成；重新启动、状态查询和释放不得等待它。
        Task StopCompletion { get; }
        void Start();
        void Stop();
    }
}
