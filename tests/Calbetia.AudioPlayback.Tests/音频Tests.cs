using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calbetia.AudioPlayback;
using NAudio;
using Xunit;

public class 音频Tests
{
    static byte[] 正弦(int 采样率, int 声道, double 秒, double 频率, double 幅度, int 起始 = 0)
    {
        int 帧数 = (int)(采样率 * 秒);
        var 字节 = new byte[帧数 * 声道 * 2];
        var 随机 = new Random(1);
        for (int i = 0; i < 帧数; i++)
        {
            // A chirp-like tone with noise so correlation has one clear peak.
            double t = (double)(i + 起始) / 采样率;
            short s = (short)(幅度 * 32767 * (Math.Sin(2 * Math.PI * 频率 * t * (1 + t)) * 0.8 + (随机.NextDouble() - 0.5) * 0.2));
            for (int c = 0; c < 声道; c++) { 字节[(i * 声道 + c) * 2] = (byte)s; 字节[(i * 声道 + c) * 2 + 1] = (byte)(s >> 8); }
        }
        return 字节;
    }

    [Fact]
    public void 格式_从数值与WAVEFORMATEX字节()
    {
        var 数值 = new AudioFormat(44100, 16, 2);
        Assert.Equal(4, 数值.BlockAlign);
        Assert.Equal(176400, 数值.BytesPerSecond);
        var 块 = new MemoryStream();
        var 写 = new BinaryWriter(块);
        写.Write(18); 写.Write((short)1); 写.Write((short)2); 写.Write(44100); 写.Write(176400); 写.Write((short)4); 写.Write((short)16); 写.Write((short)0);
        var 字节格式 = new AudioFormat(块.ToArray());
        Assert.Equal(new[] { 44100, 2, 16, 4 }, new[] { 字节格式.SampleRate, 字节格式.Channels, 字节格式.BitsPerSample, 字节格式.BlockAlign });
        Assert.NotEqual(数值, 字节格式);
        Assert.Equal(字节格式, new AudioFormat(块.ToArray()));
        Assert.Throws<ArgumentException>(() => new AudioFormat(new byte[] { 1, 0, 0, 0, 0 }));
    }

    [Fact]
    public void 转换_立体声44100转16k单声道()
    {
        var 格式 = new AudioFormat(44100, 16, 2);
        var 转换 = new AudioPcmConverter();
        var 数据 = 正弦(44100, 2, 1, 440, 0.3);
        int 总数 = 0;
        for (int i = 0; i < 10; i++) 总数 += 转换.Convert(new AudioPcmFrame(格式, 数据, i * 数据.Length / 10, 数据.Length / 10, i * 100)).Length;
        Assert.InRange(总数, 15990, 16010);
    }

    [Fact]
    public void 参考分接_读到的块交给观察者且原样返回()
    {
        var 格式 = new AudioFormat(16000, 16, 1);
        var 数据 = 正弦(16000, 1, 0.1, 440, 0.3);
        int 位置 = 0;
        var 源 = new AudioClip(格式, (b, o, c) => { int n = Math.Min(c, 数据.Length - 位置); Array.Copy(数据, 位置, b, o, n); 位置 += n; return n; });
        var 帧 = new List<AudioPcmFrame>();
        var 分接 = AudioReferenceTap.Wrap(源, f => 帧.Add(f));
        var 缓冲 = new byte[1000];
        Assert.Equal(1000, 分接.Read(缓冲, 0, 1000));
        Assert.Single(帧);
        Assert.Equal(1000, 帧[0].ByteCount);
        Assert.Same(源, AudioReferenceTap.Wrap(源, null));
    }

    sealed class 假设备 : IMicrophoneDevice
    {
        public readonly int 采样率; public bool 已开始, 已停止, 已释放; public Exception 开始异常;
        public 假设备(int 采样率) { this.采样率 = 采样率; }
        public event Action<byte[], int> Data;
        public event Action<Exception> Stopped;
        public void Start() { if (开始异常 != null) throw 开始异常; 已开始 = true; }
        public void Stop() { 已停止 = true; Stopped?.Invoke(null); }
        public void Dispose() { 已释放 = true; }
        public void 送数据(byte[] 数据) { Data?.Invoke(数据, 数据.Length); }
        public void 异常停止(Exception e) { Stopped?.Invoke(e); }
    }

    sealed class 假工厂 : IMicrophoneDeviceFactory
    {
        public int 设备数 = 1; public readonly List<假设备> 设备 = new List<假设备>(); public HashSet<int> 不支持 = new HashSet<int>();
        public int DeviceCount => 设备数;
        public IMicrophoneDevice Create(int sampleRate)
        {
            var d = new 假设备(sampleRate);
            if (不支持.Contains(sampleRate)) d.开始异常 = new MicrophoneDeviceException((int)MmResult.WaveBadFormat);
            设备.Add(d);
            return d;
        }
    }

    [Fact]
    public void 麦克风_电平帧停止与格式回退()
    {
        var 工厂 = new 假工厂 { 不支持 = { 16000 } };
        var 采集 = new MicrophoneLevelCapture(工厂);
        var 电平 = new List<MicrophoneLevel>(); var 帧 = new List<AudioPcmFrame>(); var 失败 = new List<MicrophoneCaptureFailure>();
        采集.Level += 电平.Add; 采集.PcmFrame += 帧.Add; 采集.Failed += 失败.Add;
        // A subscriber that waits on another thread reading IsRunning must not deadlock.
        var 运行状态已读 = new List<bool>();
        采集.Level += _ => 运行状态已读.Add(Task.Run(() => 采集.IsRunning).Wait(5000));
        采集.Start();
        Assert.Equal(new[] { 16000, 44100 }, 工厂.设备.Select(d => d.采样率).ToArray());
        Assert.True(采集.IsRunning);
        工厂.设备[1].送数据(正弦(44100, 1, 0.1, 440, 0.1));
        Assert.Single(电平);
        Assert.True(电平[0].NonZero);
        Assert.InRange(电平[0].DecibelsFullScale, -30, -15);
        Assert.Equal(44100, 帧.Single().Format.SampleRate);
        工厂.设备[1].送数据(new byte[882]);
        Assert.False(电平[1].NonZero);
        Assert.DoesNotContain(false, 运行状态已读);
        采集.Stop();
        Assert.True(采集.StopCompletion.Wait(5000));
        Assert.True(工厂.设备[1].已释放);
        Assert.Empty(失败);
        采集.Dispose();
        Assert.Throws<ObjectDisposedException>(() => 采集.Start());
    }

    [Fact]
    public void 麦克风_无设备与采集中断报告失败()
    {
        var 采集 = new MicrophoneLevelCapture(new 假工厂 { 设备数 = 0 });
        var 失败 = new List<MicrophoneCaptureFailure>();
        采集.Failed += 失败.Add;
        采集.Start();
        Assert.Equal("no_device", 失败.Single().Code);
        var 工厂 = new 假工厂();
        var 第二 = new MicrophoneLevelCapture(工厂);
        第二.Failed += 失败.Add;
        第二.Start();
        工厂.设备[0].异常停止(new UnauthorizedAccessException());
        Assert.True(第二.StopCompletion.Wait(5000));
        Assert.Equal("capture_failed", 失败.Last().Code);
        Assert.True(失败.Last().AccessDenied);
    }

    [Fact]
    public void 停止闸门_只停止一次且设备已停时不再停止()
    {
        int 次数 = 0;
        var 闸门 = new MicrophoneStopGate(() => 次数++);
        闸门.RequestStop(); 闸门.RequestStop();
        Assert.Equal(1, 次数);
        Assert.True(闸门.StopRequested);
        var 已停 = new MicrophoneStopGate(() => 次数++);
        已停.MarkStopped(); 已停.RequestStop();
        Assert.Equal(1, 次数);
    }

    [Fact]
    public void 校准_真实Speex测出延迟与电平()
    {
        var 会话 = new AcousticCalibrationSession();
        var 格式 = new AudioFormat(16000, 16, 1);
        var 参考 = 正弦(16000, 1, 3, 300, 0.4);
        // The microphone hears the playback 100 ms later at a third of the level.
        var 麦克风 = new byte[参考.Length];
        for (int i = 1600; i < 参考.Length / 2; i++)
        {
            short s = (short)(((short)(参考[(i - 1600) * 2] | (参考[(i - 1600) * 2 + 1] << 8))) / 3);
            麦克风[i * 2] = (byte)s; 麦克风[i * 2 + 1] = (byte)(s >> 8);
        }
        long 令牌 = 会话.Begin(0.8f);
        for (int i = 0; i < 30; i++)
        {
            会话.AddReference(令牌, new AudioPcmFrame(格式, 参考, i * 3200, 3200, 1000 + i * 100));
            会话.AddMicrophone(new AudioPcmFrame(格式, 麦克风, i * 3200, 3200, 1000 + i * 100));
        }
        会话.End(令牌, true, 4000);
        Assert.Null(会话.Update(4100, out _));
        var 测量 = 会话.Update(4600, out long 结果令牌);
        Assert.True(测量 != null, 会话.Status);
        Assert.Equal(令牌, 结果令牌);
        Assert.InRange(测量.DelayMilliseconds, 90, 110);
        Assert.Equal(0.8f, 测量.PlaybackGain);
    }

    [Fact]
    public void 自适应音量_噪声升高增益与抑制复位()
    {
        var 策略 = new AdaptiveVolumePolicy(new AdaptiveVolumeOptions(0.4f, 0.7f, 1f));
        Assert.Equal(0.7f, 策略.Gain);
        double t = 0;
        for (int i = 0; i < 600; i++, t += 100) 策略.AddLevel(-60, t);
        Assert.Equal(0.4f, 策略.TargetGain);
        for (int i = 0; i < 600; i++, t += 100) 策略.AddLevel(-15, t);
        Assert.Equal(1f, 策略.TargetGain);
        Assert.Equal(1f, 策略.Gain);
        Assert.NotNull(策略.ReadDiagnostics());
        策略.UpdateOptions(new AdaptiveVolumeOptions(0.4f, 0.5f, 0.6f));
        Assert.True(策略.TargetGain <= 0.6f);
        策略.Reset(new AdaptiveVolumeOptions());
        Assert.Equal(0.7f, 策略.Gain);
        Assert.Throws<ArgumentOutOfRangeException>(() => new AdaptiveVolumeOptions(0.9f, 0.7f, 1f));
    }

    sealed class 假输出 : IAudioOutput
    {
        public event Action<Exception> Stopped;
        public AudioClip 片段; public bool 已播放, 已停止, 已释放, 初始化失败;
        public void Init(AudioClip source) { if (初始化失败) throw new InvalidOperationException("无设备"); 片段 = source; }
        public void Play() { 已播放 = true; }
        public void Stop() { 已停止 = true; }
        public void Dispose() { 已释放 = true; }
        public void 播完() { Stopped?.Invoke(null); }
    }

    [Fact]
    public void 播放器_一次一段播完释放停止与取消()
    {
        var 输出们 = new List<假输出>();
        var 播放器 = new AudioPlayer(() => { var o = new 假输出(); 输出们.Add(o); return o; });
        var 格式 = new AudioFormat(16000, 16, 1);
        var 片段 = new AudioClip(格式, (b, o, c) => c);
        Assert.True(播放器.Play(片段));
        Assert.True(播放器.IsPlaying);
        Assert.False(播放器.Play(片段));
        输出们[0].播完();
        Assert.False(播放器.IsPlaying);
        Assert.True(输出们[0].已释放);
        Assert.True(播放器.Play(片段));
        播放器.Stop();
        Assert.True(输出们[1].已停止 && 输出们[1].已释放);
        bool 取消 = false;
        var 可取消 = new AudioClip(格式, (b, o, c) => c, () => 取消);
        Assert.True(播放器.Play(可取消));
        取消 = true;
        Assert.Equal(0, 输出们[2].片段.Read(new byte[10], 0, 10));
        播放器.Stop();
        Assert.False(播放器.Play(可取消));
        var 坏 = new AudioPlayer(() => new 假输出 { 初始化失败 = true });
        Assert.False(坏.Play(片段));
        Assert.False(坏.IsPlaying);
        Assert.NotNull(AudioPlayers.CreatePlayer());
    }
}
