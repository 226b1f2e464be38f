/*
 * Stopwatch ticks are scaled to milliseconds; only differences between readings carry meaning.
 */
using System.Diagnostics;

namespace Calbetia.AudioPlayback
{
    /// <summary>
    /// 共享高分辨率时间基准。
    /// 播放端与扬声器参考端必须使用同一基准，避免系统时钟调整造成对齐漂移。
    /// </summary>
    public static class AcousticClock
    {
        public static double Milliseconds => Stopwatch.GetTimestamp() * (1000d / Stopwatch.Frequency);
    }
}
