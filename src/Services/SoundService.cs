/*
 * Plays short sound effects through WinMM waveOut on one background thread. Play reads the sound
 * settings, starts the worker on first use and puts a request into a bounded queue. The worker
 * loads each effect's clips lazily, from user override files, then the bundled wood asset, then a
 * seeded synthesized sound. It rotates through those clips and hands each one to a free voice from
 * a pool of eight. Each voice owns a device handle and native buffers that must stay alive until
 * playback ends. With no device, or with every voice failing to open, the service goes silent for
 * good.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Platform;

namespace Dallenex.Windows.Services;

public sealed class SoundService
{
    /// <summary>
    /// The constructor is private, so there is one queue, one worker and one voice pool per
    /// process.
    /// </summary>
    public static SoundService Shared { get; } = new();

    /// <summary>
    /// Every clip, whether decoded or synthesized, ends up at this rate as mono 16-bit, which is
    /// the format each voice opens its device with.
    /// </summary>
    const int CanonicalRate = 44_100;
    /// <summary>
    /// Synthesis runs at half the canonical rate and Render resamples up; a 0.10 s effect is 2205
    /// generated samples before resampling.
    /// </summary>
    const int SynthRate = 22_050;
    const int VoiceCount = 8;
    /// <summary>
    /// TryAdd fails at once when 32 requests are pending, so a burst drops sounds instead of
    /// stalling the caller.
    /// </summary>
    const int QueueDepth = 32;
    const double Tau = 6.283185307179586;

    /// <summary>
    /// Start index for PickVoice's next search; only the worker thread reads or writes it.
    /// </summary>
    int _rrVoice;

    readonly BlockingCollection<Request> _queue = new(new ConcurrentQueue<Request>(), QueueDepth);
    /// <summary>
    /// Keyed by effect only, so clips loaded under one pack stay in use after the pack setting
    /// changes, until ReloadSounds is called. Only the worker touches it.
    /// </summary>
    readonly Dictionary<SoundEffect, short[][]> _clips = new();
    /// <summary>
    /// Running counter per effect, used to rotate through that effect's clips.
    /// </summary>
    readonly Dictionary<SoundEffect, int> _rrClip = new();
    readonly Voice[] _voices = new Voice[VoiceCount];
    readonly object _startGate = new();
    Thread? _worker;
    volatile bool _silent;       // no usable audio device → never touch Settings again
    /// <summary>
    /// Set by ReloadSounds on any thread and handled by the worker, so the caches are only cleared
    /// on the thread that reads them.
    /// </summary>
    volatile bool _reloadPending;

    /// <summary>
    /// Volume and pack are captured when Play is called, so a settings change only affects later
    /// requests.
    /// </summary>
    readonly record struct Request(SoundEffect Effect, float Volume, Dallenex.Windows.Views.Settings.SoundPack Pack);

    /// <summary>
    /// Voices start closed, and each opens its device on its first play. Hooking ProcessExit makes
    /// Shutdown end the queue and close devices on exit.
    /// </summary>
    SoundService()
    {
        for (int i = 0; i < _voices.Length; i++)
            _voices[i] = new Voice();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
    }

    public void Play(SoundEffect effect)
    {
        // Once silent, Play returns before reading settings or touching any device.
        if (_silent) return;
        var settings = ReadSettings();
        if (!settings.Enabled || settings.Volume <= 0f) return;
        if (!EnsureWorker()) return;
        // TryAdd returns false when the queue is full and throws InvalidOperationException after
        // CompleteAdding.
        try { _queue.TryAdd(new Request(effect, settings.Volume, settings.Pack)); }
        catch (InvalidOperationException) { /* shutting down */ }
    }

    /// <summary>
    /// Only raises the flag: cached clips are dropped when the worker takes its next request, not
    /// now.
    /// </summary>
    public void ReloadSounds() => _reloadPending = true;

    public static string UserPackDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dallenex", "Sounds");

    /// <summary>
    /// Completing the queue lets the worker drain what is left and leave its loop. Closing each
    /// voice resets its device, which stops playback that is in progress.
    /// </summary>
    public void Shutdown()
    {
        try { _queue.CompleteAdding(); }
        catch { /* already completed */ }
        foreach (var voice in _voices)
        {
            try { voice.Close(); }
            catch { /* worker mid-write */ }
        }
    }

    /// <summary>
    /// Volume is clamped, so 1.4 becomes 1.0. If reading settings throws, it falls back to enabled,
    /// 0.7 and the wood pack, so sounds still play.
    /// </summary>
    static (bool Enabled, float Volume, Dallenex.Windows.Views.Settings.SoundPack Pack) ReadSettings()
    {
        try
        {
            var s = AppSettings.Current;
            return (s.SoundsEnabled, (float)Math.Clamp(s.SoundsVolume, 0.0, 1.0), s.SoundPack);
        }
        catch
        {
            return (true, 0.7f, Dallenex.Windows.Views.Settings.SoundPack.Wood);
        }
    }

    /// <summary>
    /// Double-checked start: the unlocked check is the fast path, and the second check under the
    /// lock stops two callers from starting two workers. _worker is never cleared, so later calls
    /// return true even after Shutdown.
    /// </summary>
    bool EnsureWorker()
    {
        if (_worker is not null)
            return true;
        lock (_startGate)
        {
            if (_worker is not null)
                return true;
            if (WaveOut.DeviceCount == 0)
            {
                // Headless box with effects on: no thread, no device traffic, ever again.
                _silent = true;
                return false;
            }
            var thread = new Thread(WorkerLoop)
            {
                Name = "dallenex.sound",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            thread.Start();
            _worker = thread;
            return true;
        }
    }

    void WorkerLoop()
    {
        // Blocks while the queue is empty. The loop ends only after CompleteAdding, once the
        // remaining requests are taken.
        foreach (var request in _queue.GetConsumingEnumerable())
        {
            try
            {
                // The flag is reset before the caches are cleared, so a ReloadSounds call that
                // lands during the clear still forces another reload on the next request.
                if (_reloadPending)
                {
                    _reloadPending = false;
                    _clips.Clear();
                    _rrClip.Clear();
                }
                var clip = NextClip(request.Effect, request.Pack);
                if (clip is null || clip.Length == 0)
                    continue;
                var voice = PickVoice();
                if (voice is null)
                    continue; // all busy: drop the sample rather than stack up
                // Silence needs three things: this play failed, this voice never opened its
                // device, and no other voice is usable. A failed prepare or write on an open
                // device leaves the service active.
                if (!voice.Play(clip, request.Volume) && !voice.Usable && AllVoicesDead())
                    _silent = true; // could not bring a single device up
            }
            catch
            {
                // Never let one bad sample kill the worker.
            }
        }
    }

    /// <summary>
    /// Usable turns false only after a failed open, so voices never tried yet count as alive.
    /// </summary>
    bool AllVoicesDead()
    {
        foreach (var voice in _voices)
            if (voice.Usable) return false;
        return true;
    }

    /// <summary>
    /// Round-robin search from _rrVoice; the next search starts just past the voice returned. With
    /// eight voices, _rrVoice 6 and voice 6 busy, spin 1 returns voice 7 and sets _rrVoice to 0.
    /// </summary>
    Voice? PickVoice()
    {
        for (int spin = 0; spin < _voices.Length; spin++)
        {
            var voice = _voices[(_rrVoice + spin) % _voices.Length];
            if (voice.Busy)
                continue;
            _rrVoice = (_rrVoice + spin + 1) % _voices.Length;
            return voice;
        }
        return null;
    }

    /// <summary>
    /// Clips are loaded with the pack of the first request for the effect, then reused. The counter
    /// cycles them, so three clips play in the order 0, 1, 2, 0, 1.
    /// </summary>
    short[]? NextClip(SoundEffect effect, Dallenex.Windows.Views.Settings.SoundPack pack)
    {
        if (!_clips.TryGetValue(effect, out var clips))
        {
            clips = LoadClips(effect, pack);
            _clips[effect] = clips;
        }
        if (clips.Length == 0)
            return null;
        int i = _rrClip.TryGetValue(effect, out int v) ? v : 0;
        _rrClip[effect] = i + 1;
        return clips[i % clips.Length];
    }

    /// <summary>
    /// Lowercases only the first letter of the enum name, so GameStart gives "gameStart", which is
    /// the stem used for override and asset file names.
    /// </summary>
    public static string FileBaseName(SoundEffect effect)
    {
        var n = effect.ToString();
        return $"{char.ToLowerInvariant(n[0])}{n[1..]}";
    }

    // User pack → bundled wood pack → synthesized, per effect: a wood-only install
    // still gets wood on machines with no override files at all.
    static short[][] LoadClips(SoundEffect effect, Dallenex.Windows.Views.Settings.SoundPack pack)
    {
        // For Move the probe order is move.wav, move-01.wav, move-02.wav and so on, up to
        // move-99.wav.
        var baseName = FileBaseName(effect);
        var clips = new List<short[]>();

        try
        {
            var dir = UserPackDirectory;
            Directory.CreateDirectory(dir); // harmless: ensures the documented override path exists
            for (int i = 0; i <= 99; i++)
            {
                var name = i == 0 ? $"{baseName}.wav" : $"{baseName}-{i:00}.wav";
                var path = Path.Combine(dir, name);
                if (!File.Exists(path))
                {
                    // After index 0, the first gap ends the scan, so numbering must be contiguous:
                    // with move-01 and move-03 present, only move-01 loads.
                    if (i > 0) break;
                    continue; // file 00 may be missing even when 01/02 exist
                }
                var samples = DecodeWavToCanonical(File.ReadAllBytes(path));
                // A file that will not decode is skipped at index 0, but at any later index it
                // ends the scan like a missing file.
                if (samples is not null)
                    clips.Add(samples);
                else if (i > 0) break;
            }
        }
        catch
        {
            // User-pack problems must never silence the game.
        }

        // The bundled asset is only tried for the wood pack; any other pack with no user files
        // goes straight to synthesis.
        if (clips.Count == 0 && pack == Dallenex.Windows.Views.Settings.SoundPack.Wood)
        {
            var bytes = TryReadAsset($"avares://Dallenex/Assets/Sounds/wood/{baseName}.wav");
            if (bytes is not null)
            {
                var samples = DecodeWavToCanonical(bytes);
                if (samples is not null)
                    clips.Add(samples);
            }
        }

        if (clips.Count == 0)
            clips.Add(WavCodec.ToPcm16(Synthesize(effect))); // always in the set: never silence

        return clips.ToArray();
    }

    /// <summary>
    /// Copies the asset stream into memory; a failure to open or read it yields null.
    /// </summary>
    static byte[]? TryReadAsset(string uri)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri(uri));
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch
        {
            return null; // absent asset → fall through to the next pack/synth level
        }
    }

    // --- Synthesized fallback: deterministic, seeded, 22050 Hz internally.
    public static byte[] RenderSynthesizedWav(SoundEffect effect) =>
        EncodeWav(Synthesize(effect), CanonicalRate);

    /// <summary>
    /// Each effect mixes a noise burst from the effect's seeded table with decaying sine partials,
    /// where exp(-t/τ) sets each decay. With τ = 0.004, the Move click falls to about 8% by 0.01 s.
    /// The seed depends only on the effect name, so every run renders the same samples. Effects not
    /// listed yield an empty sample array.
    /// </summary>
    static float[] Synthesize(SoundEffect effect)
    {
        var noise = NoiseTable(SeedFor(effect));
        int n = noise.Length;
        return effect switch
        {
            SoundEffect.Move => Render(0.10, (i, t) =>
                noise[i % n] * Math.Exp(-t / 0.004) * 0.7 +
                (Math.Sin(Tau * 320 * t) + Math.Sin(Tau * 640 * t) * 0.45)
                    * Math.Exp(-t / 0.025) * 0.35),
            SoundEffect.Capture => Render(0.16, (i, t) =>
                noise[i % n] * Math.Exp(-t / 0.006) * 0.85 +
                (Math.Sin(Tau * 180 * t) + Math.Sin(Tau * 360 * t) * 0.6 + Math.Sin(Tau * 540 * t) * 0.3)
                    * Math.Exp(-t / 0.050) * 0.45),
            SoundEffect.Check => Render(0.30, (i, t) =>
                (t < 0.02 ? noise[i % n] : 0.0) * Math.Exp(-t / 0.006) * 0.6 +
                (Math.Sin(Tau * 1760 * t) * 0.5 + Math.Sin(Tau * 2640 * t) * 0.3)
                    * Math.Exp(-t / 0.12) * 0.45),
            SoundEffect.Checkmate => Render(0.55, (i, t) =>
                (t < 0.03 ? noise[i % n] : 0.0) * Math.Exp(-t / 0.012) * 0.9 +
                (Math.Sin(Tau * 140 * t) + Math.Sin(Tau * 280 * t) * 0.6 + Math.Sin(Tau * 420 * t) * 0.3)
                    * Math.Exp(-t / 0.22) * 0.5),
            SoundEffect.GameStart => Render(0.32, (i, t) =>
            {
                // Two knocks: the second restarts the envelope at 0.15 s using the local time lt,
                // and plays at 85% of the level.
                bool second = t >= 0.15;
                double lt = second ? t - 0.15 : t;
                double c = (lt < 0.02 ? noise[i % n] : 0.0) * Math.Exp(-lt / 0.005) * 0.65 +
                           (Math.Sin(Tau * 280 * lt) + Math.Sin(Tau * 560 * lt) * 0.4)
                               * Math.Exp(-lt / 0.030) * 0.3;
                return second ? c * 0.85 : c;
            }),
            SoundEffect.Win => Render(0.50, (i, t) =>
                (t < 0.02 ? noise[i % n] : 0.0) * Math.Exp(-t / 0.005) * 0.5 +
                (Math.Sin(Tau * 523 * t) * Math.Exp(-t / 0.35) +
                 (t > 0.10 ? Math.Sin(Tau * 659 * (t - 0.10)) * Math.Exp(-(t - 0.10) / 0.30) : 0.0) +
                 (t > 0.20 ? Math.Sin(Tau * 784 * (t - 0.20)) * Math.Exp(-(t - 0.20) / 0.25) : 0.0))
                    * 0.28),
            SoundEffect.Loss => Render(0.55, (i, t) =>
                (t < 0.02 ? noise[i % n] : 0.0) * Math.Exp(-t / 0.005) * 0.5 +
                (Math.Sin(Tau * 440 * t) * Math.Exp(-t / 0.35) +
                 (t > 0.12 ? Math.Sin(Tau * 370 * (t - 0.12)) * Math.Exp(-(t - 0.12) / 0.30) : 0.0) +
                 (t > 0.24 ? Math.Sin(Tau * 277 * (t - 0.24)) * Math.Exp(-(t - 0.24) / 0.25) : 0.0))
                    * 0.28),
            SoundEffect.Draw => Render(0.40, (i, t) =>
                (t < 0.01 ? noise[i % n] : 0.0) * Math.Exp(-t / 0.004) * 0.3 +
                (Math.Sin(Tau * 523 * t) + Math.Sin(Tau * 660 * t) * 0.4)
                    * Math.Exp(-t / 0.18) * 0.35),
            SoundEffect.Illegal => Render(0.12, (i, t) =>
            {
                // Noise runs through the whole 0.12 s here, unlike the gated bursts of the other
                // effects, and sits under the 90 Hz tone.
                double buzz = noise[i % n];
                return (buzz * 0.4 + Math.Sin(Tau * 90 * t) * 0.3) * Math.Exp(-t / 0.020) * 0.55;
            }),
            SoundEffect.Chat => Render(0.15, (i, t) =>
                (t < 0.005 ? noise[i % n] : 0.0) * 0.2 +
                (Math.Sin(Tau * 1320 * t) * 0.5 + Math.Sin(Tau * 1760 * t) * 0.3)
                    * Math.Exp(-t / 0.05) * 0.4),
            _ => Array.Empty<float>()
        };
    }

    static float[] Render(double duration, Func<int, double, double> generator)
    {
        // Truncates, so 0.10 s gives 2205 samples. Math.Max keeps at least one element, which
        // stays zero when length is 0.
        int length = (int)(duration * SynthRate);
        var raw = new float[Math.Max(1, length)];
        for (int i = 0; i < length; i++)
        {
            double t = i / (double)SynthRate;
            double v = generator(i, t);
            // Clamping before resampling keeps every sample within -1..1, even where partials add
            // up past full scale.
            raw[i] = (float)Math.Clamp(v, -1.0, 1.0);
        }
        // If Resample returns null, the 22050 Hz samples are returned as they are.
        return WavCodec.Resample(raw, SynthRate, CanonicalRate) ?? raw;
    }

    static double[] NoiseTable(int seed)
    {
        // OR-ing in 1 forces a non-zero state, since this shift-xor step maps zero to zero
        // forever; a negative seed sign-extends and stays non-zero.
        ulong state = (ulong)(seed | 1);
        var table = new double[4096];
        for (int i = 0; i < table.Length; i++)
        {
            state ^= state >> 12;
            state ^= state << 25;
            state ^= state >> 27;
            ulong mixed = state * 2685821657736338717UL;
            // The scrambled value read as signed and divided by 2^63 lands in [-1, 1).
            table[i] = (long)mixed / 9.223372036854776e18;
        }
        return table;
    }

    /// <summary>
    /// Hashes the effect's name with xor-then-multiply per character. The arithmetic is unchecked,
    /// so the multiply wraps, and the cast can give a negative seed.
    /// </summary>
    static int SeedFor(SoundEffect effect)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in effect.ToString())
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }

    static short[]? DecodeWavToCanonical(byte[] data) =>
        WavCodec.DecodeWavToCanonical(data, CanonicalRate);

    /// <summary>
    /// Writes a 44-byte RIFF header for mono 16-bit PCM, then the samples. For 1000 samples,
    /// dataSize is 2000 and the RIFF size field is 2036, the file length minus the first 8 bytes.
    /// </summary>
    static byte[] EncodeWav(float[] samples, int rate)
    {
        var pcm = WavCodec.ToPcm16(samples);
        int dataSize = pcm.Length * 2;
        var buf = new byte[44 + dataSize];
        void U32(int at, uint v) => BitConverter.GetBytes(v).CopyTo(buf, at);
        void U16(int at, ushort v) => BitConverter.GetBytes(v).CopyTo(buf, at);
        U32(0, 0x46464952);          // "RIFF"
        U32(4, (uint)(36 + dataSize));
        U32(8, 0x45564157);          // "WAVE"
        U32(12, 0x20746D66);         // "fmt "
        U32(16, 16);                 // PCM fmt chunk size
        U16(20, 1);                  // PCM
        U16(22, 1);                  // mono
        U32(24, (uint)rate);
        U32(28, (uint)(rate * 2));   // byte rate = rate * blockAlign(2)
        U16(32, 2);                  // block align
        U16(34, 16);                 // bits per sample
        U32(36, 0x61746164);         // "data"
        U32(40, (uint)dataSize);
        // BlockCopy counts bytes, which is why dataSize, not pcm.Length, is passed.
        Buffer.BlockCopy(pcm, 0, buf, 44, dataSize);
        return buf;
    }

    // --- Output: one waveOutWrite per sample; Close resets the device and ends
    // playback immediately. Raw memory is hand-managed because every waveOutWrite
    // hands the OS a pointer that must outlive playback.
    sealed class Voice
    {
        /// <summary>
        /// Marshalled size of the header struct; it is passed to every waveOut call that takes a
        /// header.
        /// </summary>
        static readonly int HeaderSize = Marshal.SizeOf<WaveOut.WaveHdr>();

        nint _device;     // HWAVEOUT device handle
        nint _header;     // WAVEHDR, owned by this voice, reused across plays
        nint _buffer;     // current PCM allocation
        /// <summary>
        /// True from a successful prepare until the next Release; Busy reads the native header only
        /// while this holds.
        /// </summary>
        bool _prepared;
        /// <summary>
        /// Set only when the device fails to open; a broken voice never retries.
        /// </summary>
        bool _broken;

        public bool Usable => !_broken; // device opened OK and no write has failed
        /// <summary>
        /// With no callback registered, polling the driver's done flag is the only way the voice
        /// learns that playback finished.
        /// </summary>
        public bool Busy
        {
            get
            {
                if (!_prepared) return false;
                var hdr = Marshal.PtrToStructure<WaveOut.WaveHdr>(_header);
                return (hdr.Flags & WaveOut.WhdrDone) == 0; // prepared but not yet done
            }
        }

        /// <summary>
        /// Returns false without touching the device if it cannot open or the clip is empty. The
        /// previous buffer is released only once PickVoice has seen this voice not busy, so the
        /// driver is done with it. Gain scales each sample, so 20000 at 0.7 becomes 14000, and
        /// results outside the short range saturate.
        /// </summary>
        public bool Play(short[] pcm, float gain)
        {
            if (!EnsureOpen() || pcm.Length == 0)
                return false;
            Release();
            int samples = pcm.Length;
            var scaled = new short[samples];
            for (int i = 0; i < samples; i++)
            {
                int v = (int)(pcm[i] * gain);
                scaled[i] = (short)(v > short.MaxValue ? short.MaxValue : v < short.MinValue ? short.MinValue : v);
            }
            int byteLength = samples * 2;
            _buffer = Marshal.AllocHGlobal(byteLength); // WinMM: must outlive playback
            Marshal.Copy(scaled, 0, _buffer, samples);
            // A fresh struct clears the done flag left by the last play, so Busy reads true until
            // the driver finishes this one.
            Marshal.StructureToPtr(new WaveOut.WaveHdr
            {
                Data = _buffer,
                BufferLength = (uint)byteLength
            }, _header, false);
            // On a failed prepare only the buffer is freed; _prepared stays false, so Release will
            // not unprepare.
            if (WaveOut.waveOutPrepareHeader(_device, _header, (uint)HeaderSize) != 0)
            {
                Marshal.FreeHGlobal(_buffer);
                _buffer = nint.Zero;
                return false;
            }
            _prepared = true;
            // On a failed write, Release unprepares the header and frees the buffer, since the
            // driver never queued them.
            if (WaveOut.waveOutWrite(_device, _header, (uint)HeaderSize) != 0)
            {
                Release();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the mapped default device for mono 16-bit at the canonical rate, with no callback.
        /// One header block is allocated per open and reused by every play until Close.
        /// </summary>
        bool EnsureOpen()
        {
            if (_device != nint.Zero)
                return true;
            if (_broken)
                return false;
            var format = new WaveOut.WaveFormatEx
            {
                FormatTag = WaveOut.PcmFormat,
                Channels = 1,
                SamplesPerSec = (uint)CanonicalRate,
                AvgBytesPerSec = (uint)(CanonicalRate * 2),
                BlockAlign = 2,
                BitsPerSample = 16,
                Size = 0
            };
            if (WaveOut.waveOutOpen(out var device, WaveOut.WaveMapper, ref format, nint.Zero, nint.Zero,
                    WaveOut.CallbackNull) != 0)
            {
                _broken = true;
                return false;
            }
            _device = device;
            _header = Marshal.AllocHGlobal(HeaderSize); // WinMM: must outlive playback
            return true;
        }

        /// <summary>
        /// Unprepare must come before the free, because the prepared header still points at the
        /// buffer.
        /// </summary>
        void Release()
        {
            if (_prepared)
            {
                WaveOut.waveOutUnprepareHeader(_device, _header, (uint)HeaderSize);
                _prepared = false;
            }
            if (_buffer != nint.Zero)
            {
                Marshal.FreeHGlobal(_buffer);
                _buffer = nint.Zero;
            }
        }

        /// <summary>
        /// Reset stops playback and hands back the header, then the header is unprepared and the
        /// buffer freed, then the device is closed, and the header block is freed last. Afterwards
        /// _device is zero and _broken unchanged, so a later Play reopens the device.
        /// </summary>
        public void Close()
        {
            if (_device == nint.Zero)
                return;
            WaveOut.waveOutReset(_device); // drops queued samples: kill-on-interrupt
            Release();
            WaveOut.waveOutClose(_device);
            _device = nint.Zero;
            if (_header != nint.Zero)
            {
                Marshal.FreeHGlobal(_header);
                _header = nint.Zero;
            }
        }
    }

    /// <summary>
    /// Win32 winmm.dll imports, plus the constants and struct layouts those calls expect.
    /// </summary>
    static class WaveOut
    {
        /// <summary>
        /// Device id that lets the system choose the output device.
        /// </summary>
        public const uint WaveMapper = 0xFFFFFFFF;
        /// <summary>
        /// No callback: completion is found by polling the header's done flag.
        /// </summary>
        public const uint CallbackNull = 0x00000000;
        public const uint WhdrDone = 0x00000001;
        public const ushort PcmFormat = 1;

        [DllImport("winmm.dll")]
        static extern uint waveOutGetNumDevs();

        [DllImport("winmm.dll")]
        public static extern uint waveOutOpen(out nint device, uint deviceId, ref WaveFormatEx format,
                                              nint callback, nint instance, uint flags);
        [DllImport("winmm.dll")]
        public static extern uint waveOutPrepareHeader(nint device, nint header, uint size);
        [DllImport("winmm.dll")]
        public static extern uint waveOutUnprepareHeader(nint device, nint header, uint size);
        [DllImport("winmm.dll")]
        public static extern uint waveOutWrite(nint device, nint header, uint size);
        [DllImport("winmm.dll")]
        public static extern uint waveOutReset(nint device);
        [DllImport("winmm.dll")]
        public static extern uint waveOutClose(nint device);

        public static uint DeviceCount
        {
            get
            {
                try { return waveOutGetNumDevs(); }
                catch { return 0; } // no winmm / mapper unavailable
            }
        }

        /// <summary>
        /// Pack = 1 removes padding, giving 18 bytes, the same size as the native format block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct WaveFormatEx
        {
            public ushort FormatTag;
            public ushort Channels;
            public uint SamplesPerSec;
            public uint AvgBytesPerSec;
            public ushort BlockAlign;
            public ushort BitsPerSample;
            public ushort Size;
        }

        /// <summary>
        /// Sequential layout with pointer-sized fields, so the size follows the process bitness;
        /// HeaderSize is measured from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WaveHdr
        {
            public nint Data;
            public uint BufferLength;
            public uint BytesRecorded;
            public nint User;
            /// <summary>
            /// Written by the driver; Busy tests the done bit here.
            /// </summary>
            public uint Flags;
            public uint Loops;
            public nint Next;
            public nint Reserved;
        }
    }
}
