/*
 * Speaks text through the Windows SAPI SpVoice COM object, reached entirely through late-bound
 * reflection so that no speech assembly is referenced. Configure stores the enabled flag and the
 * clamped pitch and frequency. Speak and GetInstalledVoices both get one cached voice through
 * GetVoice, which creates it on first use, and both catch failures and log them instead of
 * throwing. Dispose stops speech, drops the cached voice and releases its COM wrapper, so a later
 * call would create a fresh voice.
 */
using System;
using System.Collections.Generic;
using MelonLoader;

namespace MimicMod
{
    // Late-bound Windows SAPI bridge. The project does not require System.Speech.dll
    // at build time; it works when the default Windows voice is present.
    internal sealed class MimicTTS : IDisposable
    {
        private readonly MelonLogger.Instance _log;
        private object _voice;
        public bool Enabled { get; private set; }
        public float Pitch { get; private set; } = 0.75f;
        public float Frequency { get; private set; } = 0.4f;

        public MimicTTS(MelonLogger.Instance logger) => _log = logger;

        /// <summary>
        /// Out-of-range values are limited by the private Clamp below, and a NaN or infinite pitch
        /// becomes 0.5 while a NaN or infinite frequency becomes 0.
        /// </summary>
        public void Configure(bool enabled, float pitch, float frequency)
        {
            Enabled = enabled;
            Pitch = Clamp(pitch, .5f, 1.5f);
            Frequency = Clamp(frequency, 0f, 1f);
        }

        /// <summary>
        /// Returns an empty list instead of throwing when not on Windows or when the collection is
        /// null. Names gathered before an exception are kept, and voices with a blank description
        /// are skipped.
        /// </summary>
        public IReadOnlyList<string> GetInstalledVoices()
        {
            var voices = new List<string>();
            if (!OperatingSystem.IsWindows()) { _log.Warning("Windows SAPI voice enumeration is only available on Windows."); return voices; }
            object collection = null;
            try
            {
                var spVoice = GetVoice();
                collection = spVoice.GetType().InvokeMember("GetVoices", System.Reflection.BindingFlags.InvokeMethod, null, spVoice, new object[] { "", "" });
                if (collection == null) return voices;

                int count = Convert.ToInt32(collection.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, collection, null));
                for (int i = 0; i < count; i++)
                {
                    var voiceToken = collection.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, collection, new object[] { i });
                    if (voiceToken == null) continue;
                    string name = Convert.ToString(voiceToken.GetType().InvokeMember("GetDescription", System.Reflection.BindingFlags.InvokeMethod, null, voiceToken, new object[] { 0 }));
                    if (!string.IsNullOrWhiteSpace(name)) voices.Add(name);
                }
            }
            catch (Exception ex) { _log.Warning("Could not enumerate Windows SAPI voices: " + ex.Message); }
            finally { ReleaseComObjectIfNeeded(collection); }
            return voices;
        }

        public bool Speak(string text)
        {
            // Returns false when disabled, given blank text, off Windows, or when the COM call
            // throws; true once SAPI accepts the call.
            if (!Enabled || string.IsNullOrWhiteSpace(text)) return false;
            if (!OperatingSystem.IsWindows()) { _log.Warning("Windows SAPI speech is only available on Windows."); return false; }
            try
            {
                var spVoice = GetVoice();
                // Maps the 0.5..1.5 pitch onto an integer from -10 to 10: 0.75 gives round(-0.25 *
                // 20) = -5, and 1.0 gives 0.
                int sapiPitch = (int) Math.Round((Pitch - 1f) * 20f);
                // Escaping &, <, >, quotes and apostrophes keeps the spoken text from being read
                // as markup inside the pitch element.
                string escaped = System.Security.SecurityElement.Escape(text.Trim());
                string ssml = "<pitch absmiddle=\"" + sapiPitch + "\">" + escaped + "</pitch>";
                spVoice.GetType().InvokeMember("Speak", System.Reflection.BindingFlags.InvokeMethod, null, spVoice, new object[] { ssml, 8 }); // SVSFIsXML
                return true;
            }
            catch (Exception ex) { _log.Error("Windows speech synthesis failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Throws when not on Windows or when the SAPI ProgID is missing; both public callers catch
        /// the exception and log it.
        /// </summary>
        private object GetVoice()
        {
            if (_voice != null) return _voice;
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows SAPI is only available on Windows.");
            var type = Type.GetTypeFromProgID("SAPI.SpVoice") ?? throw new InvalidOperationException("Windows SAPI.SpVoice is unavailable.");
            _voice = Activator.CreateInstance(type) ?? throw new InvalidOperationException("Windows SAPI.SpVoice could not be created.");
            return _voice;
        }

        public void Dispose()
        {
            // The field is cleared first, so a repeated Dispose returns early and a later GetVoice
            // builds a new voice.
            var voice = _voice; _voice = null;
            if (voice == null) return;
            // Speaks an empty string with flag value 3; the warning below treats this call as
            // stopping any speech still playing.
            try { if (OperatingSystem.IsWindows()) voice.GetType().InvokeMember("Speak", System.Reflection.BindingFlags.InvokeMethod, null, voice, new object[] { "", 3 }); }
            catch (Exception ex) { _log.Warning("Could not stop Windows speech during shutdown: " + ex.Message); }
            finally { ReleaseComObjectIfNeeded(voice); }
        }

        private static void ReleaseComObjectIfNeeded(object value)
        {
            if (value == null || !OperatingSystem.IsWindows()) return;
            try { if (System.Runtime.InteropServices.Marshal.IsComObject(value)) System.Runtime.InteropServices.Marshal.ReleaseComObject(value); }
            catch { /* RCW cleanup is best-effort. */ }
        }

        private static float Clamp(float value, float min, float max)
        {
            // Checked first because every comparison with NaN is false, which would let NaN
            // through unchanged; positive infinity also maps to min, not max.
            if (float.IsNaN(value) || float.IsInfinity(value)) return min;
            return value < min ? min : (value > max ? max : value);
        }
    }
}
