/*
 * Estimates how strongly played audio returns through the microphone. Analyze validates two 16 kHz
 * sample arrays and finds their delay by normalized cross-correlation, first on a coarse grid and
 * then per sample. It then runs the speexdsp echo canceller frame by frame over the aligned
 * overlap. Frame energies give an enhancement figure, a stability check between the two halves and
 * a final test for echo left in the output. The result is a measurement or a reason string.
 * SpeexNative loads the library once per full path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Calbetia.AudioPlayback
{
    internal sealed class AcousticAnalysis
    {
        internal AcousticMeasurement Measurement;
        internal string Reason;
        internal AcousticAnalysis(string reason) { Reason = reason; }
    }

    internal sealed class SpeexAcousticAnalyzer
    {
        /// <summary>
        /// FrameSize is 20 ms at 16000 Hz and MaximumSamples is 10 s; each input needs at least
        /// Rate samples, which is one second.
        /// </summary>
        internal const int Rate = 16000, FrameSize = 320, MaximumSamples = 160000;
        private readonly string libraryPath;

        internal SpeexAcousticAnalyzer(string libraryPath = null)
        {
            this.libraryPath = libraryPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "AcousticAudio", "win-x64", "speexdsp.dll");
        }

        internal AcousticAnalysis Analyze(short[] render, short[] microphone, float gain)
        {
            // 原生 DLL 只随 x64 构建；32 位进程不得尝试加载它。
            if (!Environment.Is64BitProcess) return new AcousticAnalysis("unsupported-architecture");
            // NaN fails both range comparisons, so it needs its own test to be rejected.
            if (render == null || microphone == null || render.Length < Rate || microphone.Length < Rate ||
                render.Length > MaximumSamples || microphone.Length > MaximumSamples ||
                gain < 0.1f || gain > 1f || float.IsNaN(gain)) return new AcousticAnalysis("insufficient-audio");
            if (Clipped(render) || Clipped(microphone)) return new AcousticAnalysis("clipping");
            int renderStart = StrongWindow(render);
            // StrongWindow returns only starts with 8000 samples after them, and render has at
            // least 16000, so probeCount is 8000 here.
            int probeCount = Math.Min(8000, render.Length - renderStart);
            // The average power per sample of the loudest half second must reach -45 dB relative
            // to full scale.
            if (Db(Energy(render, renderStart, probeCount) / probeCount) < -45) return new AcousticAnalysis("quiet-reference");
            int best = 0; double bestScore = 0;
            // Lags run from -4000 to +24000 samples (-250 ms to 1.5 s) and use every fourth sample
            // at every fourth lag; a positive lag means the microphone copy comes later.
            for (int lag = -4000; lag <= 24000; lag += 4)
            {
                double score = Correlation(render, microphone, renderStart, probeCount, lag, 4);
                if (score > bestScore) { bestScore = score; best = lag; }
            }
            int refined = best;
            // 4 帧粗搜索存在 ±2 帧偏差；在其 ±4 帧邻域内做逐帧精修。
            for (int candidate = refined - 4; candidate <= refined + 4; candidate++)
            {
                double score = Correlation(render, microphone, renderStart, probeCount, candidate, 1);
                if (score > bestScore) { bestScore = score; best = candidate; }
            }
            if (bestScore < 0.22) return new AcousticAnalysis("uncorrelated-reference");
            // captureStart indexes render and renderOverlap indexes microphone: best = 800 starts
            // render at 0 and microphone at 800, and best = -400 starts render at 400 and
            // microphone at 0.
            int captureStart = Math.Max(0, -best), renderOverlap = Math.Max(0, best);
            int overlap = Math.Min(render.Length - captureStart, microphone.Length - renderOverlap);
            if (overlap < Rate) return new AcousticAnalysis("short-overlap");
            try
            {
                var native = SpeexNative.Load(libraryPath);
                // Uses a 320-sample frame and a 4096-sample (256 ms) filter; a zero handle means
                // no state was created.
                IntPtr state = native.Create(FrameSize, 4096);
                if (state == IntPtr.Zero) return new AcousticAnalysis("native-init-failed");
                try
                {
                    int rate = Rate;
                    // Request 24 passes the sample rate by reference, and any nonzero return
                    // counts as failure; finally still destroys the state.
                    if (native.Control(state, 24, ref rate) != 0) return new AcousticAnalysis("native-format-failed");
                    short[] renderFrame = new short[FrameSize], captureFrame = new short[FrameSize];
                    short[] cleaned = new short[FrameSize], residual = new short[overlap];
                    double captureEnergy = 0, residualEnergy = 0, noiseEnergy = 0;
                    double firstNoise = 0, firstSpeech = 0, lastNoise = 0, lastSpeech = 0;
                    int frames = 0;
                    // Only whole frames are processed, so a tail shorter than 320 samples stays
                    // zero in residual.
                    for (int offset = 0; offset + FrameSize <= overlap; offset += FrameSize)
                    {
                        Array.Copy(render, captureStart + offset, renderFrame, 0, FrameSize);
                        Array.Copy(microphone, renderOverlap + offset, captureFrame, 0, FrameSize);
                        // The microphone frame is the input and the render frame the reference;
                        // the output also goes into residual for the final echo test.
                        native.Cancel(state, captureFrame, renderFrame, cleaned);
                        Array.Copy(cleaned, 0, residual, offset, FrameSize);
                        double renderRms = Energy(renderFrame, 0, FrameSize);
                        // Statistics skip the first 8000 samples of the overlap and any frame
                        // whose reference power is under -45 dB.
                        if (offset >= 8000 && Db(renderRms / FrameSize) >= -45)
                        {
                            double residualPower = 0;
                            for (int sample = 0; sample < FrameSize; sample++)
                            {
                                // residualPower sums input minus output, which is what the
                                // canceller removed; captureEnergy sums the output and noiseEnergy
                                // the raw input.
                                double residualSample = (captureFrame[sample] - cleaned[sample]) / 32768.0;
                                residualPower += residualSample * residualSample;
                                double referenceSample = cleaned[sample] / 32768.0;
                                captureEnergy += referenceSample * referenceSample;
                                double capture = captureFrame[sample] / 32768.0;
                                noiseEnergy += capture * capture;
                            }
                            residualEnergy += residualPower;
                            frames++;
                            if (offset < overlap / 2)
                            {
                                firstNoise += residualPower;
                                firstSpeech += renderRms;
                            }
                            else
                            {
                                lastNoise += residualPower;
                                lastSpeech += renderRms;
                            }
                        }
                    }
                    // Needs at least 20 qualifying frames (0.4 s) and nonzero reference energy in
                    // both halves, so that the ratios below are defined.
                    if (frames < 20 || firstSpeech <= 0 || lastSpeech <= 0 || residualEnergy <= 0)
                        return new AcousticAnalysis("insufficient-steady-reference");
                    // The raw input energy is compared with the output energy: an input ten times
                    // the output gives 10 dB.
                    double erle = 10 * Math.Log10(Math.Max(1e-12, noiseEnergy) / Math.Max(1e-12, captureEnergy));
                    // The drift is the dB change in the removed-to-reference ratio between the
                    // halves: 0.2 followed by 0.05 gives about 6 dB, which is above the 5 dB
                    // limit.
                    double noiseDrift = Math.Abs(10 * Math.Log10(Math.Max(1e-12, firstNoise / firstSpeech) /
                        Math.Max(1e-12, lastNoise / lastSpeech)));
                    if (erle < 1.5 || noiseDrift > 5)
                        return new AcousticAnalysis("unstable-acoustic-path");
                    if (ResidualContainsEcho(render, captureStart, residual, residualEnergy / (frames * FrameSize)))
                        return new AcousticAnalysis("residual-echo");
                    // Starts at 0.5 and adds up to 0.25 each from correlation and erle: a score of
                    // 0.4 with erle 12 gives 0.5 + 0.2 + 0.25 = 0.95.
                    double confidence = Math.Min(1, 0.5 + Math.Min(0.25, bestScore / 2) + Math.Min(0.25, erle / 24.0));
                    // The delay is best * 1000 / Rate milliseconds, so best = 800 gives 50 ms.
                    return new AcousticAnalysis("learned")
                    {
                        Measurement = new AcousticMeasurement(Db(residualEnergy / (frames * FrameSize)),
                            Db(captureEnergy / (frames * FrameSize)), gain, confidence, best * 1000.0 / Rate)
                    };
                }
                finally { native.Destroy(state); }
            }
            catch (DllNotFoundException) { return new AcousticAnalysis("native-missing"); }
            catch (BadImageFormatException) { return new AcousticAnalysis("native-invalid"); }
            catch (EntryPointNotFoundException) { return new AcousticAnalysis("native-exports"); }
            catch (Exception)
            {
                // 声学证据是可选能力；任何解析/学习错误只跳过本次，不破坏解码或播放。
                return new AcousticAnalysis("analysis-failed");
            }
        }

        /// <summary>
        /// Looks for render audio that still correlates with the canceller output. Residual is now
        /// the reference argument, so the lag range is mirrored. Echo is reported when the refined
        /// peak reaches 0.2 and the correlated power exceeds 1% of speechPower.
        /// </summary>
        private static bool ResidualContainsEcho(short[] render, int renderStart, short[] residual, double speechPower)
        {
            // The search starts at 8000 or later; residual holds at least 16000 samples, so
            // probeCount is 8000.
            int residualStart = StrongWindow(residual, 8000), probeCount = Math.Min(8000, residual.Length - residualStart);
            int strongestLag = 0; double strongestScore = 0;
            for (int lag = -24000; lag <= 4000; lag += 4)
            {
                double score = Correlation(residual, render, residualStart, probeCount, renderStart + lag, 4);
                if (score > strongestScore) { strongestScore = score; strongestLag = lag; }
            }
            // Reset so that only the per-sample pass decides the score.
            strongestScore = 0;
            for (int lag = strongestLag - 4; lag <= strongestLag + 4; lag++)
                strongestScore = Math.Max(strongestScore, Correlation(residual, render, residualStart, probeCount, renderStart + lag, 1));
            // The squared correlation times the window's mean power estimates the share explained
            // by render: a score of 0.3 keeps 9%.
            double correlatedPower = strongestScore * strongestScore * Energy(residual, residualStart, probeCount) / probeCount;
            return strongestScore >= 0.2 && correlatedPower > speechPower * 0.01;
        }

        /// <summary>
        /// Returns the start of the highest-energy 8000-sample window, stepping by 2000; if no
        /// window fits, or all are silent, minimumStart is returned.
        /// </summary>
        private static int StrongWindow(short[] data, int minimumStart = 0)
        {
            int best = minimumStart; double bestEnergy = 0;
            for (int start = minimumStart; start + 8000 <= data.Length; start += 2000)
            {
                double energy = Energy(data, start, 8000);
                if (energy > bestEnergy) { bestEnergy = energy; best = start; }
            }
            return best;
        }

        /// <summary>
        /// Returns the magnitude of the normalized cross-correlation, sampling every step-th index.
        /// A window that falls outside capture scores 0, and the caller keeps the reference range
        /// valid. Abs counts inverted polarity, and the floor of 1 avoids dividing by zero on
        /// silence.
        /// </summary>
        private static double Correlation(short[] reference, short[] capture, int start, int count, int lag, int step)
        {
            if (start + lag < 0 || start + lag + count > capture.Length) return 0;
            double rr = 0, cc = 0, rc = 0;
            for (int index = start; index < start + count; index += step)
            {
                double r = reference[index], c = capture[index + lag];
                rr += r * r; cc += c * c; rc += r * c;
            }
            return Math.Abs(rc) / Math.Sqrt(Math.Max(1, rr * cc));
        }

        /// <summary>
        /// Counts as clipped when more than one sample in 500 reaches magnitude 32700: 16000
        /// samples allow 32.
        /// </summary>
        private static bool Clipped(short[] data)
        {
            int clipped = 0;
            for (int index = 0; index < data.Length; index++) if (Math.Abs((int)data[index]) >= 32700) clipped++;
            return clipped > data.Length / 500;
        }

        /// <summary>
        /// Returns the sum of squared samples scaled to full scale, not their mean; callers divide
        /// by count.
        /// </summary>
        private static double Energy(short[] data, int start, int count)
        {
            double value = 0;
            for (int index = start; index < start + count; index++) { double sample = data[index] / 32768.0; value += sample * sample; }
            return value;
        }

        /// <summary>
        /// Floored at 1e-12, which is -120 dB, so silence never yields negative infinity.
        /// </summary>
        private static double Db(double power) { return 10 * Math.Log10(Math.Max(1e-12, power)); }
    }

    internal sealed class SpeexNative
    {
        /// <summary>
        /// Cache of loaded instances keyed by full path, ignoring case; it is also Load's lock.
        /// </summary>
        private static readonly Dictionary<string, SpeexNative> Libraries = new Dictionary<string, SpeexNative>(StringComparer.OrdinalIgnoreCase);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr CreateDelegate(int frame, int filter);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void DestroyDelegate(IntPtr state);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int ControlDelegate(IntPtr state, int request, ref int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void CancelDelegate(IntPtr state, short[] input, short[] reference, [Out] short[] output);
        internal readonly CreateDelegate Create;
        internal readonly DestroyDelegate Destroy;
        internal readonly ControlDelegate Control;
        internal readonly CancelDelegate Cancel;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LoadLibraryEx")]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr reserved, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "GetProcAddress")]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        private static extern bool FreeLibrary(IntPtr module);

        private SpeexNative(IntPtr module)
        {
            Create = Export<CreateDelegate>(module, "speex_echo_state_init");
            Destroy = Export<DestroyDelegate>(module, "speex_echo_state_destroy");
            Control = Export<ControlDelegate>(module, "speex_echo_ctl");
            Cancel = Export<CancelDelegate>(module, "speex_echo_cancellation");
        }

        private static T Export<T>(IntPtr module, string name) where T : Delegate
        {
            IntPtr address = GetProcAddress(module, name);
            if (address == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer<T>(address);
        }

        // 进程级原生模块无法安全卸载；各轮必须复用固定路径的同一有效实例。
        internal static SpeexNative Load(string path)
        {
            path = Path.GetFullPath(path);
            lock (Libraries)
            {
                SpeexNative existing;
                if (Libraries.TryGetValue(path, out existing)) return existing;
                // AcousticAudio 是外部依赖；缺失时不得回退到应用进程目录。
                if (!File.Exists(path)) throw new DllNotFoundException();
                // Value 8 is the altered-search-path flag, so the DLL's dependencies are resolved
                // from its own folder.
                const uint loadWithAlteredSearchPath = 8;
                IntPtr module = LoadLibraryEx(path, IntPtr.Zero, loadWithAlteredSearchPath);
                if (module == IntPtr.Zero) throw new BadImageFormatException();
                // Only a fully bound instance is cached; if binding fails, the module is freed and
                // the error rethrown.
                try { var loaded = new SpeexNative(module); Libraries.Add(path, loaded); return loaded; }
                catch { FreeLibrary(module); throw; }
            }
        }
    }
}
