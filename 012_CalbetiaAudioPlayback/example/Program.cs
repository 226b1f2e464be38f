using System;
using System.Linq;
using Calbetia.AudioPlayback;
using NAudio.Wave;

static class Program
{
    /// <summary>
    /// 把命令行给出的 WAV 文件转为 16 kHz 单声道，打印格式、帧数，以及按各段电平算出的自适应播放增益。
    /// </summary>
    static void Main(string[] args)
    {
        if (args.Length == 0) { Console.WriteLine("用法：Calbetia.AudioPlayback.Example.exe 文件.wav"); return; }
        using (var reader = new WaveFileReader(args[0]))
        {
            var source = reader.WaveFormat;
            var format = new AudioFormat(source.SampleRate, source.BitsPerSample, source.Channels, (int)source.Encoding);
            Console.WriteLine("原格式: {0} Hz, {1} 位, {2} 声道", format.SampleRate, format.BitsPerSample, format.Channels);
            var converter = new AudioPcmConverter();
            var policy = new AdaptiveVolumePolicy(new AdaptiveVolumeOptions());
            // Each block is a tenth of a second rounded down to whole frames: 11025 Hz 16-bit
            // stereo gives 44100 / 10 = 4410, then 4410 / 4 * 4 = 4408 bytes.
            var buffer = new byte[format.BytesPerSecond / 10 / format.BlockAlign * format.BlockAlign];
            long frames = 0;
            double time = 0;
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                short[] mono = converter.Convert(new AudioPcmFrame(format, buffer, 0, read, time));
                frames += mono.Length;
                // An empty converted block counts as level 0 instead of failing in Average.
                double rms = Math.Sqrt(mono.Select(s => (double)s * s).DefaultIfEmpty(0).Average());
                // The floor of 0.000001 turns silence into -120 dBFS instead of the logarithm of
                // zero.
                policy.AddLevel(20 * Math.Log10(Math.Max(rms / 32768.0, 0.000001)), time);
                // Every block advances the clock by 100 ms, including a shorter final one.
                time += 100;
            }
            Console.WriteLine("输出: 16000 Hz 单声道, {0} 帧, {1:0.00} 秒", frames, frames / 16000.0);
            Console.WriteLine("自适应增益: {0:0.000}（目标 {1:0.000}）", policy.Gain, policy.TargetGain);
        }
    }
}
