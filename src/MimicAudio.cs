/*
 * Records short clips from a Windows microphone through the winmm waveIn API and plays them back
 * through a Unity AudioSource. RefreshDevices builds the device list, RecordTestClip opens a
 * WinMicCapture on the selected device, and Update ends the capture after ClipSeconds, which hands
 * the PCM bytes to FinishRecording. FinishRecording turns the bytes into an AudioClip and stores
 * it in a 12-slot ring. PlayLatest, PlayLatestAt and the autonomous timer in Update pick clips
 * from that ring and play them through one lazily created AudioSource. Update must be called every
 * frame, and Dispose releases the capture, the clips and the audio object.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using System.Runtime.InteropServices;

namespace MimicMod
{
    /// <summary>
    /// Native Windows microphone capture test.
    ///
    /// Captures through winmm.dll with P/Invoke and plays the captured clips back
    /// through a Unity AudioSource.
    /// </summary>
    internal sealed partial class MimicAudio : IDisposable
    {
        private readonly MelonLogger.Instance _log;

        /// <summary>
        /// P/Invoke declarations for winmm waveIn. The structs use sequential layout, so their
        /// field order and types must match the native layout exactly, or the driver reads and
        /// writes the wrong offsets.
        /// </summary>
        private static class NativeWaveIn
        {
            [DllImport("winmm.dll", EntryPoint="waveInGetNumDevs")]
            internal static extern uint waveInGetNumDevs();

            /// <summary>
            /// The W entry point and CharSet.Unicode go together, so szPname is marshaled as a
            /// UTF-16 string.
            /// </summary>
            [DllImport("winmm.dll", EntryPoint="waveInGetDevCapsW", CharSet=CharSet.Unicode)]
            internal static extern int waveInGetDevCaps(UIntPtr uDeviceID, ref WAVEINCAPS pwic, uint cbwic);

            /// <summary>
            /// waveInGetDevCaps is given Marshal.SizeOf of this struct as cbwic, so adding or
            /// reordering fields changes what the driver fills in.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            internal struct WAVEINCAPS
            {
                public ushort wMid;
                public ushort wPid;
                public uint vDriverVersion;
                /// <summary>
                /// Fixed inline buffer of 32 characters; marshaling reads it as a string that ends
                /// at the first null.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)]
                public string szPname;
                public uint dwFormats;
                public ushort wChannels;
                public ushort wReserved1;
                public uint dwSupport;
            }

            [DllImport("winmm.dll", EntryPoint="waveInOpen")]
            internal static extern int waveInOpen(out IntPtr phwi, uint uDeviceID,
                ref WAVEFORMATEX pwfx, WaveInProc dwCallback, IntPtr dwInstance, uint fdwOpen);

            [DllImport("winmm.dll", EntryPoint="waveInPrepareHeader")]
            internal static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, uint cbwh);

            [DllImport("winmm.dll", EntryPoint="waveInUnprepareHeader")]
            internal static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, uint cbwh);

            [DllImport("winmm.dll", EntryPoint="waveInAddBuffer")]
            internal static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, uint cbwh);

            [DllImport("winmm.dll", EntryPoint="waveInStart")]
            internal static extern int waveInStart(IntPtr hwi);

            [DllImport("winmm.dll", EntryPoint="waveInStop")]
            internal static extern int waveInStop(IntPtr hwi);

            [DllImport("winmm.dll", EntryPoint="waveInReset")]
            internal static extern int waveInReset(IntPtr hwi);

            [DllImport("winmm.dll", EntryPoint="waveInClose")]
            internal static extern int waveInClose(IntPtr hwi);

            /// <summary>
            /// Callback signature for CALLBACK_FUNCTION mode. dwParam1 and dwParam2 are
            /// pointer-sized, so the signature fits both 32- and 64-bit processes.
            /// </summary>
            internal delegate void WaveInProc(IntPtr hwi, uint uMsg,
                IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);

            [StructLayout(LayoutKind.Sequential)]
            internal struct WAVEFORMATEX
            {
                public ushort wFormatTag;
                public ushort nChannels;
                public uint nSamplesPerSec;
                public uint nAvgBytesPerSec;
                public ushort nBlockAlign;
                public ushort wBitsPerSample;
                public ushort cbSize;
            }

            /// <summary>
            /// Pointer fields are IntPtr or UIntPtr, so the struct size follows the process
            /// bitness, and Marshal.SizeOf gives the right cbwh.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            internal struct WAVEHDR
            {
                public IntPtr lpData;
                public uint dwBufferLength;
                /// <summary>
                /// Filled in by the driver, and it can be smaller than dwBufferLength for the last
                /// buffer of a capture.
                /// </summary>
                public uint dwBytesRecorded;
                public UIntPtr dwUser;
                public uint dwFlags;
                public uint dwLoops;
                public IntPtr lpNext;
                public UIntPtr reserved;
            }
        }

        /// <summary>
        /// Id is the waveIn device number passed to waveInOpen. Name is what the user sees, and it
        /// is also how RefreshDevices finds the selection again.
        /// </summary>
        private sealed class MicDevice
        {
            public uint Id;
            public string Name;
        }

        private sealed partial class WinMicCapture : IDisposable
        {
            /// <summary>
            /// Tells waveInOpen that dwCallback is a function pointer, so the driver calls
            /// _callback directly.
            /// </summary>
            private const uint CALLBACK_FUNCTION = 0x00030000;
            /// <summary>
            /// winmm message id that reports a filled input buffer.
            /// </summary>
            private const uint WIM_DATA = 0x3C0;
            /// <summary>
            /// Three buffers of 4096 bytes each. At 22050 Hz, 16-bit mono, one buffer holds 2048
            /// samples, about 93 ms, so the queue covers about 280 ms.
            /// </summary>
            private const int BufferCount = 3;
            private const int BufferBytes = 4096;
            private readonly uint _deviceId;
            private readonly int _sampleRate;
            private readonly MelonLogger.Instance _log;
            /// <summary>
            /// Holding the delegate in a field keeps it reachable while the native side holds its
            /// function pointer.
            /// </summary>
            private readonly NativeWaveIn.WaveInProc _callback;
            private IntPtr _handle;
            private bool _capturing;
            private bool _closed;
            private readonly object _sync = new object();
            private readonly List<byte> _data = new List<byte>();
            /// <summary>
            /// Unmanaged WAVEHDR blocks from Start, one per queued buffer. Each block's lpData
            /// points to its own AllocHGlobal data block.
            /// </summary>
            private readonly List<IntPtr> _headers = new List<IntPtr>();

            public WinMicCapture(uint deviceId, int sampleRate, MelonLogger.Instance logger)
            {
                _deviceId = deviceId;
                _sampleRate = sampleRate;
                _log = logger;
                // Created once, so the same delegate instance is passed to waveInOpen and stays
                // referenced.
                _callback = OnWaveMessage;
            }

            /// <summary>
            /// Order matters: open the device, then prepare and queue every buffer, then start. Any
            /// nonzero WinMM result throws, and RecordTestClip catches it.
            /// </summary>
            public void Start()
            {
                // PCM format (tag 1), mono, 16 bits. nBlockAlign is 1 channel × 2 bytes = 2. At
                // 22050 Hz, nAvgBytesPerSec is 22050 × 2 = 44100.
                var format = new NativeWaveIn.WAVEFORMATEX
                {
                    wFormatTag = 1,
                    nChannels = 1,
                    nSamplesPerSec = (uint)_sampleRate,
                    wBitsPerSample = 16,
                    nBlockAlign = 2,
                    nAvgBytesPerSec = (uint)(_sampleRate * 2),
                    cbSize = 0
                };

                int result = NativeWaveIn.waveInOpen(out _handle, _deviceId, ref format,
                    _callback, IntPtr.Zero, CALLBACK_FUNCTION);
                // A nonzero MMRESULT means the device was not opened. The thrown message carries
                // the code.
                if (result != 0)
                    throw new InvalidOperationException("waveInOpen failed with WinMM code " + result + ".");

                _capturing = true;
                for (int i = 0; i < BufferCount; i++)
                {
                    // Buffers live in unmanaged memory so their addresses stay fixed while the
                    // driver writes into them.
                    IntPtr data = Marshal.AllocHGlobal(BufferBytes);
                    IntPtr header = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeWaveIn.WAVEHDR)));
                    var native = new NativeWaveIn.WAVEHDR
                    {
                        lpData = data,
                        dwBufferLength = BufferBytes,
                        dwBytesRecorded = 0,
                        dwUser = UIntPtr.Zero,
                        dwFlags = 0,
                        dwLoops = 0,
                        lpNext = IntPtr.Zero,
                        reserved = UIntPtr.Zero
                    };
                    // false because the freshly allocated block holds no earlier structure to
                    // release.
                    Marshal.StructureToPtr(native, header, false);
                    // Tracked before it is prepared, so the header is in the list even if prepare
                    // or add throws.
                    _headers.Add(header);

                    // A header must be prepared before waveInAddBuffer will accept it.
                    Check(NativeWaveIn.waveInPrepareHeader(_handle, header,
                        (uint)Marshal.SizeOf(typeof(NativeWaveIn.WAVEHDR))), "waveInPrepareHeader");
                    Check(NativeWaveIn.waveInAddBuffer(_handle, header,
                        (uint)Marshal.SizeOf(typeof(NativeWaveIn.WAVEHDR))), "waveInAddBuffer");
                }

                // Capture begins only after all BufferCount buffers are queued.
                Check(NativeWaveIn.waveInStart(_handle), "waveInStart");
            }

            /// <summary>
            /// Turns a nonzero WinMM return code into an exception named after the failed call.
            /// </summary>
            private static void Check(int code, string operation)
            {
                if (code != 0)
                    throw new InvalidOperationException(operation + " failed with WinMM code " + code + ".");
            }
        }

        /// <summary>
        /// Number of filled ring slots, capped at _clips.Length.
        /// </summary>
        private int _clipCount;
        /// <summary>
        /// Ring slot the next recording writes to. The newest clip is the slot just before it.
        /// </summary>
        private int _nextClip;
        /// <summary>
        /// Ring of the last 12 recordings. The 13th recording replaces the oldest.
        /// </summary>
        private readonly AudioClip[] _clips = new AudioClip[12];
        private readonly List<MicDevice> _devices = new List<MicDevice>();
        /// <summary>
        /// Index into _devices, not a waveIn device id.
        /// </summary>
        private int _deviceIndex;
        private WinMicCapture _capture;
        private AudioSource _source;
        private GameObject _audioObject;
        /// <summary>
        /// Gate for RecordTestClip. Turning it off also ends a recording in progress.
        /// </summary>
        private bool _recordingEnabled;
        private bool _recordingInProgress;
        private bool _autonomous;
        private bool _glitches;
        private bool _disposed;
        /// <summary>
        /// Timestamps use Time.unscaledTime, so pausing or slowing game time does not stretch a
        /// recording or the autonomous delays.
        /// </summary>
        private float _recordStartedAt;
        private float _nextAutonomousAt;
        private float _nextScanAt;
        /// <summary>
        /// 22050 Hz mono 16-bit gives 44100 bytes per second, so a 5-second clip is about 220500
        /// bytes, or 110250 samples.
        /// </summary>
        private const int SampleRate = 22050;
        private const int ClipSeconds = 5;

        /// <summary>
        /// Enumerates devices right away, so the menu has a list before the first Update.
        /// </summary>
        public MimicAudio(MelonLogger.Instance logger)
        {
            _log = logger;
            RefreshDevices();
        }

        /// <summary>
        /// Drives the time-based parts: periodic rescans, ending a recording after ClipSeconds, and
        /// autonomous playback.
        /// </summary>
        public void Update()
        {
            if (_disposed)
                return;

            // Runs at most every 5 seconds, and it only rescans when the list is empty and nothing
            // is recording.
            if (Time.unscaledTime >= _nextScanAt)
            {
                _nextScanAt = Time.unscaledTime + 5f;

                if (_devices.Count == 0 && !_recordingInProgress)
                    RefreshDevices();
            }

            // Recording has no native stop timer; this check ends it once ClipSeconds of unscaled
            // time have passed.
            if (_recordingInProgress && Time.unscaledTime - _recordStartedAt >= ClipSeconds)
                FinishRecording();

            if (_autonomous && _clipCount > 0 && Time.unscaledTime >= _nextAutonomousAt)
            {
                // While a clip is playing the timer is not moved on, so the next random clip
                // starts on the first Update after playback ends.
                if (_source == null || !_source.isPlaying)
                {
                    PlayRandomClip();
                    // The next autonomous clip comes 8 to 22 seconds after this one starts.
                    _nextAutonomousAt = Time.unscaledTime + UnityEngine.Random.Range(8f, 22f);
                }
            }
        }

        /// <summary>
        /// Disabling finishes a capture in progress, so its audio is still turned into a clip.
        /// </summary>
        public void SetRecordingEnabled(bool enabled)
        {
            _recordingEnabled = enabled;
            if (!enabled && _recordingInProgress)
                FinishRecording();

            _log.Msg("Native Windows microphone recording " + (enabled ? "enabled." : "disabled."));

            if (enabled && _devices.Count == 0)
                RefreshDevices();
        }

        public void SetAutonomous(bool enabled)
        {
            _autonomous = enabled;
            // The first autonomous clip waits 4 to 10 seconds from the toggle, and the timer is
            // reset on every call.
            _nextAutonomousAt = Time.unscaledTime + UnityEngine.Random.Range(4f, 10f);
            _log.Msg("Autonomous voice playback " + (enabled ? "enabled." : "disabled."));
        }

        public void SetGlitches(bool enabled)
        {
            _glitches = enabled;
            _log.Msg("Audio glitches " + (enabled ? "enabled." : "disabled."));
        }

        /// <summary>
        /// Refreshes first, so a selection whose name is gone falls back to index 0 before
        /// advancing. With 3 devices, index 2 wraps to 0.
        /// </summary>
        public void CycleMicrophone()
        {
            if (_recordingInProgress)
            {
                _log.Warning("Finish the current recording before changing microphones.");
                return;
            }

            RefreshDevices();
            if (_devices.Count == 0)
            {
                _log.Warning("Windows waveIn did not report any recording devices.");
                return;
            }

            _deviceIndex = (_deviceIndex + 1) % _devices.Count;
            _log.Msg("Selected Windows microphone: " + _devices[_deviceIndex].Name +
                " (device " + _devices[_deviceIndex].Id + ").");
        }

        public void RefreshMicrophones()
        {
            RefreshDevices();
        }

        public void LogMicrophones()
        {
            RefreshDevices();
            if (_devices.Count == 0)
            {
                _log.Warning("No Windows microphones found.");
                return;
            }
            _log.Msg("=== Mimic Mod: Available Microphones ===");
            for (int i = 0; i < _devices.Count; i++)
            {
                string selected = (i == _deviceIndex) ? " [SELECTED]" : "";
                _log.Msg("[" + i + "] " + _devices[i].Name + selected);
            }
        }

        public int MicrophoneCount => _devices.Count;
        public int SelectedMicrophoneIndex => _deviceIndex;

        /// <summary>
        /// Bounds-checked, so a stale index returns the fallback text and never throws.
        /// </summary>
        public string SelectedMicrophoneName
        {
            get
            {
                if (_devices.Count > 0 && _deviceIndex >= 0 && _deviceIndex < _devices.Count)
                    return _devices[_deviceIndex].Name;
                return "No microphone detected";
            }
        }

        public string[] GetMicrophoneNames()
        {
            var names = new string[_devices.Count];
            for (int i = 0; i < _devices.Count; i++)
                names[i] = _devices[i].Name;
            return names;
        }

        /// <summary>
        /// Selection is locked during recording because the capture already holds the chosen device
        /// open.
        /// </summary>
        public void SelectMicrophone(int index)
        {
            if (_recordingInProgress)
            {
                _log.Warning("Finish the current recording before changing microphones.");
                return;
            }
            if (index < 0 || index >= _devices.Count)
            {
                _log.Warning("Microphone index is out of range. Refresh the device list.");
                return;
            }
            _deviceIndex = index;
            _log.Msg("Selected Windows microphone: " + _devices[_deviceIndex].Name +
                " (device " + _devices[_deviceIndex].Id + ").");
        }

        /// <summary>
        /// Matches names ignoring case and takes the first match, then goes through the index
        /// overload.
        /// </summary>
        public void SelectMicrophone(string name)
        {
            if (_recordingInProgress)
            {
                _log.Warning("Finish the current recording before changing microphones.");
                return;
            }
            for (int i = 0; i < _devices.Count; i++)
            {
                if (string.Equals(_devices[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    SelectMicrophone(i);
                    return;
                }
            }
            _log.Warning("That microphone is no longer available. Refresh the microphone list.");
        }

        public bool HasRecordedClip => _clipCount > 0;

        /// <summary>
        /// Rebuilds _devices from waveIn and tries to keep the current selection by name. Failures
        /// are logged and not thrown.
        /// </summary>
        private void RefreshDevices()
        {
            try
            {
                // The selected name is saved before the list is cleared, because after Clear the
                // index no longer points at anything.
                string selected = _devices.Count > 0 && _deviceIndex >= 0 && _deviceIndex < _devices.Count ? _devices[_deviceIndex].Name : null;
                _devices.Clear();
                uint count = NativeWaveIn.waveInGetNumDevs();
                for (uint id = 0; id < count; id++)
                {
                    var caps = new NativeWaveIn.WAVEINCAPS();
                    // Only devices whose caps query returns 0 are listed, so a list index can
                    // differ from the device Id when an Id is skipped.
                    if (NativeWaveIn.waveInGetDevCaps((UIntPtr)id, ref caps,
                            (uint)Marshal.SizeOf(typeof(NativeWaveIn.WAVEINCAPS))) == 0)
                    {
                        _devices.Add(new MicDevice
                        {
                            Id = id,
                            Name = string.IsNullOrEmpty(caps.szPname) ? "Windows microphone " + id : caps.szPname
                        });
                    }
                }
                // The index is reset, then restored only on an exact, case-sensitive name match;
                // with duplicate names the first one wins.
                _deviceIndex = 0;
                if (!string.IsNullOrEmpty(selected))
                {
                    for (int i = 0; i < _devices.Count; i++) if (_devices[i].Name == selected) { _deviceIndex = i; break; }
                }

                if (_devices.Count == 0)
                    _log.Warning("No Windows waveIn recording devices found. Check Windows sound settings and Quest Link microphone routing.");
                else
                    _log.Msg("Windows microphones found: " + _devices.Count + ". Selected: " + _devices[_deviceIndex].Name);
            }
            catch (Exception ex)
            {
                // An exception after Clear leaves only the devices added before it.
                _log.Error("Windows microphone enumeration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts a capture without blocking; Update calls FinishRecording after ClipSeconds.
        /// </summary>
        public void RecordTestClip()
        {
            if (_disposed)
                return;

            if (!_recordingEnabled)
            {
                _log.Warning("Turn on 'Microphone Recording' in BoneMenu first.");
                return;
            }

            if (_recordingInProgress)
            {
                _log.Warning("A recording is already in progress.");
                return;
            }

            if (_devices.Count == 0)
                RefreshDevices();

            if (_devices.Count == 0)
            {
                _log.Warning("No Windows microphone available.");
                return;
            }

            try
            {
                // Clamps the index into the list as a second guard before indexing.
                int device = Math.Max(0, Math.Min(_deviceIndex, _devices.Count - 1));
                _capture = new WinMicCapture(_devices[device].Id, SampleRate, _log);
                _capture.Start();
                _recordingInProgress = true;
                _recordStartedAt = Time.unscaledTime;
                _log.Msg("Recording a 5-second native Windows microphone test. Speak now.");
            }
            catch (Exception ex)
            {
                // On failure the state is rolled back and any partly opened capture is disposed,
                // so a new attempt can start fresh.
                _recordingInProgress = false;
                if (_capture != null)
                    _capture.Dispose();
                _capture = null;
                _log.Error("Native microphone capture failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing unless a recording is active. The finally block always clears the flag and
        /// disposes the capture, including the early return when there is too little audio.
        /// </summary>
        private void FinishRecording()
        {
            if (!_recordingInProgress) return;
            byte[] pcm = null;
            // Anything under 2048 bytes (1024 samples, about 46 ms) is dropped. Each pair of
            // little-endian bytes becomes a signed 16-bit sample divided by 32768: bytes 0x00,0x80
            // give -32768, which is -1.0, and 0xFF,0x7F give about 0.99997. The clip goes into
            // _nextClip, and any clip already there is destroyed first. The slot then advances, so
            // with 12 slots a write to slot 11 wraps _nextClip to 0.
            try { if (_capture != null) pcm = _capture.StopAndGetPcm(); if (pcm == null || pcm.Length < 2048) { _log.Warning("Microphone capture returned too little audio. Check the selected Windows input device and its privacy permission."); return; } int sc = pcm.Length / 2; float[] values = new float[sc]; for (int i = 0, o = 0; i < sc; i++, o += 2) { short s = (short)(pcm[o] | (pcm[o+1] << 8)); values[i] = s / 32768f; } AudioClip clip = AudioClip.Create("MimicMic_" + DateTime.Now.Ticks, sc, 1, SampleRate, false); clip.SetData(values, 0); AudioClip old = _clips[_nextClip]; if (old != null) UnityEngine.Object.Destroy(old); _clips[_nextClip] = clip; _nextClip = (_nextClip + 1) % _clips.Length; _clipCount = Math.Min(_clipCount + 1, _clips.Length); _log.Msg("Native mic test captured " + sc + " samples. Stored clips: " + _clipCount + ". Use Play Latest Clip."); }
            catch (Exception ex) { _log.Error("Could not finish native microphone recording: " + ex.Message); }
            finally { _recordingInProgress = false; if (_capture != null) _capture.Dispose(); _capture = null; }
        }

        public void PlayLatest()
        {
            // Newest clip sits just before _nextClip. With _nextClip 0, (0 - 1 + 12) % 12 = 11.
            AudioClip clip = _clipCount > 0 ? _clips[(_nextClip - 1 + _clips.Length) % _clips.Length] : null;
            if (clip == null)
            {
                _log.Warning("No recorded clips yet. Enable recording and record a test clip first.");
                return;
            }

            PlayClip(clip, null);
        }

        /// <summary>
        /// Same as PlayLatest, but silent when there is no clip, and the sound plays at the given
        /// transform.
        /// </summary>
        public void PlayLatestAt(Transform location)
        {
            AudioClip clip = _clipCount > 0 ? _clips[(_nextClip - 1 + _clips.Length) % _clips.Length] : null;
            if (clip == null) return;
            PlayClip(clip, location);
        }

        /// <summary>
        /// Draws up to 12 random slots with Unity's max-exclusive int Range. If every draw lands on
        /// an empty slot, nothing plays this time.
        /// </summary>
        private void PlayRandomClip()
        {
            for (int attempt = 0; attempt < _clips.Length; attempt++)
            {
                AudioClip clip = _clips[UnityEngine.Random.Range(0, _clips.Length)];
                if (clip != null) { PlayClip(clip, null); return; }
            }
        }

        /// <summary>
        /// Reuses the single AudioSource, so any playing clip is cut off and replaced.
        /// </summary>
        private void PlayClip(AudioClip clip, Transform location)
        {
            if (clip == null || _disposed) return;
            EnsureAudioSource();
            if (_source == null) return;
            _source.Stop();
            // Detached first, so a world position set below is not taken relative to the camera it
            // was last attached to.
            _source.transform.SetParent(null, false);
            // A located source plays fully 3D, with logarithmic rolloff between 1 and 22 units.
            if (location != null) { _source.transform.position = location.position; _source.spatialBlend = 1f; _source.minDistance = 1f; _source.maxDistance = 22f; _source.rolloffMode = AudioRolloffMode.Logarithmic; }
            else { Transform head = Camera.main != null ? Camera.main.transform : null; if (head != null) _source.transform.SetParent(head, false); _source.transform.localPosition = new Vector3(0f, 0f, 1.2f); _source.spatialBlend = 0f; }
            // With glitches on, each play gets a random pitch in 0.78–1.20 and volume in 0.55–1.0;
            // otherwise both are 1.
            _source.clip = clip; _source.pitch = _glitches ? UnityEngine.Random.Range(0.78f, 1.20f) : 1f; _source.volume = _glitches ? UnityEngine.Random.Range(0.55f, 1f) : 1f; _source.Play(); _log.Msg("Playing captured microphone audio" + (location != null ? " from Mimic position" : " near the player") + (_glitches ? " with glitch variation." : "."));
        }

        /// <summary>
        /// Creates the audio object once, on first playback. Nothing is created after Dispose.
        /// </summary>
        private void EnsureAudioSource()
        {
            if (_source != null || _disposed) return;
            _audioObject = new GameObject("MimicMod_Audio");
            // Kept across scene loads, so the cached _source stays valid.
            UnityEngine.Object.DontDestroyOnLoad(_audioObject);
            Transform head = Camera.main != null ? Camera.main.transform : null;
            if (head != null) _audioObject.transform.SetParent(head, false);
            // 1.2 units in front of the camera when attached; without a camera this is a world
            // position.
            _audioObject.transform.localPosition = new Vector3(0f, 0f, 1.2f);
            _source = _audioObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = false;
            _source.spatialBlend = 0f;
            _source.dopplerLevel = 0f;
        }

        public void StopPlayback()
        {
            if (_source != null)
                _source.Stop();
            _log.Msg("Mimic audio playback stopped.");
        }

        /// <summary>
        /// Order matters: a capture in progress is finished first, so its finally block releases
        /// the native capture. Only then is the object marked disposed and the Unity objects
        /// destroyed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _autonomous = false;
            if (_recordingInProgress)
                FinishRecording();
            if (_capture != null)
            {
                _capture.Dispose();
                _capture = null;
            }

            _disposed = true;

            if (_source != null)
                _source.Stop();

            // Destroys every stored clip; the ring is not cleared, so later calls must rely on
            // _disposed.
            for (int i = 0; i < _clips.Length; i++)
            {
                if (_clips[i] != null)
                    UnityEngine.Object.Destroy(_clips[i]);
            }

            if (_audioObject != null)
                UnityEngine.Object.Destroy(_audioObject);
        }
    }
}
