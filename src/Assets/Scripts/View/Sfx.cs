/*
 * Builds every game sound at startup by synthesizing enveloped oscillator and filtered-noise
 * layers into sample buffers, then lets recorded clips from Resources/Sounds replace the takes of
 * any matching sound key, each with its own playback gain. Build must run before LoadRecorded,
 * because recordings only override keys that already exist and are normalized against the loudness
 * of the synthesized takes they replace. At play time, Handle maps simulation events to sound
 * keys, Place turns a world position into camera-relative gain and pan or culls it, Allow
 * throttles each key by a minimum gap, and Play hands a random take to the first idle source of a
 * fixed pool. Handle stays silent until Bind supplies the session, world view and camera, while Ui
 * works without binding. One seeded random generator is shared by noise synthesis and take
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using FluxWar.Sim;
using EventType = FluxWar.Sim.EventType;

namespace FluxWar.View
{
    /// <summary>Procedural synthesized sound engine. Sounds are small AudioClips synthesized at boot
    /// from oscillator/noise/sweep envelopes, optionally replaced by recorded takes. Panned and scaled
    /// relative to the RTS camera, with variant pools so repeated sounds never machine-gun.</summary>
    public sealed class Sfx : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key holding the mute flag as 1 or 0; read in Awake and written by
        /// ToggleMute.
        /// </summary>
        const string MuteKey = "flux-war-muted";
        /// <summary>
        /// Final multiplier on every pooled source and on the ambience, applied after clamping, so
        /// no one-shot plays above 0.6 volume.
        /// </summary>
        const float Master = 0.6f;

        /// <summary>
        /// Sound key to its takes; Variants stores three, One stores one, and LoadRecorded may
        /// replace an entry with any number of recorded takes.
        /// </summary>
        readonly Dictionary<string, AudioClip[]> clips = new Dictionary<string, AudioClip[]>();
        /// <summary>
        /// Holds entries only for recorded clips; Gain falls back to 1 for anything missing, which
        /// covers all synthesized clips.
        /// </summary>
        readonly Dictionary<AudioClip, float> clipGain = new Dictionary<AudioClip, float>();
        /// <summary>
        /// Fixed set of one-shot sources; when every source is busy, a new sound is dropped rather
        /// than cutting one off.
        /// </summary>
        readonly List<AudioSource> pool = new List<AudioSource>();
        /// <summary>
        /// Unscaled time of the last accepted play per throttle key, read and updated only by
        /// Allow.
        /// </summary>
        readonly Dictionary<string, float> last = new Dictionary<string, float>();
        /// <summary>
        /// Fixed seed; the same generator feeds noise synthesis and take selection, so noise
        /// content depends on the order of calls into it.
        /// </summary>
        readonly System.Random rnd = new System.Random(3);
        /// <summary>
        /// Output sample rate; every buffer and clip is built at this rate, so seconds convert to
        /// sample counts through it.
        /// </summary>
        int sr;
        AudioSource ambience;
        GameSession session;
        WorldView world;
        RtsCamera rts;
        public bool Muted { get; private set; }

        void Awake()
        {
            // Must be set before Build, since Buf, Tone, Noise and Clip all depend on it.
            sr = AudioSettings.outputSampleRate;
            Muted = PlayerPrefs.GetInt(MuteKey, 0) == 1;
            // Mute acts through the global listener volume, so the ambience keeps running but is
            // silent; Play also skips one-shots while muted.
            AudioListener.volume = Muted ? 0 : 1;
            // Twenty-four sources bound how many one-shots can sound at once.
            for (int i = 0; i < 24; i++)
            {
                var s = gameObject.AddComponent<AudioSource>();
                // Fully 2D output; distance fall-off and panning come from Place instead of
                // Unity's 3D audio.
                s.playOnAwake = false; s.spatialBlend = 0; pool.Add(s);
            }
            // Build has to come first: LoadRecorded only overrides keys Build created and measures
            // their loudness for normalization.
            Build();
            LoadRecorded();
            // always-on ambient wind bed
            ambience = gameObject.AddComponent<AudioSource>();
            // Takes the first take of "wind", which may be a recorded clip after LoadRecorded, so
            // its gain factor is applied here too; this source sits outside the pool.
            ambience.clip = clips["wind"][0]; ambience.loop = true; ambience.volume = Master * Gain(ambience.clip); ambience.Play();
        }

        /// <summary>
        /// Handle does nothing until this runs, and Place dereferences all three references.
        /// </summary>
        public void Bind(GameSession s, WorldView w, RtsCamera cam) { session = s; world = w; rts = cam; }

        public bool ToggleMute()
        {
            // Persisted at once, so the next Awake restores the same state.
            Muted = !Muted; PlayerPrefs.SetInt(MuteKey, Muted ? 1 : 0);
            AudioListener.volume = Muted ? 0 : 1;
            return Muted;
        }

        // ---------- synthesis ----------
        enum Wave { Sine, Square, Saw, Triangle }
        enum Filter { Low, High, Band }

        /// <summary>
        /// Example: 0.12 s at 48000 Hz gives 5760 samples, rounded up so the last partial sample
        /// still fits.
        /// </summary>
        float[] Buf(float seconds) { return new float[Mathf.CeilToInt(seconds * sr)]; }

        /// <summary>
        /// Exponential rise from 0.0001 to vol over the attack, then exponential decay back to
        /// 0.0001 at dur; with vol 0.9 and attack 0.005 it gives 0.0001 at x=0, 0.9 at x=0.005 and
        /// 0.0001 at x=dur. The ratios require vol above zero.
        /// </summary>
        static float Env(float x, float dur, float vol, float attack)
        {
            if (x < attack) return 0.0001f * Mathf.Pow(vol / 0.0001f, x / attack);
            return vol * Mathf.Pow(0.0001f / vol, (x - attack) / Mathf.Max(0.0001f, dur - attack));
        }

        void Tone(float[] b, float t, float dur, Wave w, float f0, float f1, float vol, float attack = 0.005f)
        {
            // The layer starts at t seconds into the buffer and is mixed in additively, so several
            // calls can stack on one buffer.
            int start = (int)(t * sr), n = (int)(dur * sr);
            double ph = 0;
            // Stops at the buffer end, so a layer running past it is truncated instead of
            // overflowing.
            for (int i = 0; i < n && start + i < b.Length; i++)
            {
                float x = i / (float)sr;
                // At x=0 the frequency is f0 and at x=dur it is f1; for 95→32 Hz over 0.5 s it
                // passes about 55 Hz at 0.25 s, the geometric mean.
                float f = f0 * Mathf.Pow(f1 / f0, x / dur); // geometric glide
                // Phase accumulates in cycles as a double, so changing frequency never jumps the
                // waveform; only the fractional part is used.
                ph += f / sr;
                float p = (float)(ph - System.Math.Floor(ph));
                float s;
                switch (w)
                {
                    case Wave.Sine: s = Mathf.Sin(p * 2f * Mathf.PI); break;
                    case Wave.Square: s = p < 0.5f ? 1f : -1f; break;
                    case Wave.Saw: s = p * 2f - 1f; break;
                    // Maps p=0 to -1 and p=0.5 to +1.
                    default: s = 1f - 4f * Mathf.Abs(p - 0.5f); break; // triangle
                }
                b[start + i] += s * Env(x, dur, vol, attack);
            }
        }

        /// <summary>White noise through a RBJ biquad (low/high/bandpass), optionally sweeping cutoff.</summary>
        void Noise(float[] b, float t, float dur, Filter type, float f0, float f1, float vol, float q = 0.8f, bool sustain = false)
        {
            int start = (int)(t * sr), n = (int)(dur * sr);
            // Direct-form-I state: the last two inputs and outputs, carried across coefficient
            // updates so a sweep stays continuous.
            float x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            float a0 = 0, a1 = 0, a2 = 0, bb1 = 0, bb2 = 0;
            for (int i = 0; i < n && start + i < b.Length; i++)
            {
                float x = i / (float)sr;
                // Coefficients are recomputed every 32 samples, so the cutoff follows the sweep
                // without costing trig calls on every sample.
                if (i % 32 == 0)
                {
                    // The cutoff glides geometrically like Tone's pitch, with f1 floored at 20 Hz
                    // and the result kept between 20 Hz and 0.45 of the sample rate, below
                    // Nyquist.
                    float fc = Mathf.Clamp(f0 * Mathf.Pow(Mathf.Max(20, f1) / f0, x / dur), 20f, sr * 0.45f);
                    float w0 = 2f * Mathf.PI * fc / sr;
                    // aa is the bandwidth term sin(w0)/(2q); a larger q narrows the band and
                    // sharpens the resonance.
                    float cw = Mathf.Cos(w0), aa = Mathf.Sin(w0) / (2f * q);
                    switch (type)
                    {
                        case Filter.Low: a0 = (1 - cw) * 0.5f; a1 = 1 - cw; a2 = (1 - cw) * 0.5f; break;
                        case Filter.High: a0 = (1 + cw) * 0.5f; a1 = -(1 + cw); a2 = (1 + cw) * 0.5f; break;
                        // Bandpass form with a constant 0 dB peak gain.
                        default: a0 = aa; a1 = 0; a2 = -aa; break;
                    }
                    float ao = 1 + aa;
                    bb1 = -2 * cw; bb2 = 1 - aa;
                    // Everything is divided by the leading denominator term so the recursion below
                    // assumes a unit coefficient on y.
                    a0 /= ao; a1 /= ao; a2 /= ao; bb1 /= ao; bb2 /= ao;
                }
                // Uniform white noise in [-1, 1) from the shared generator.
                float r = (float)rnd.NextDouble() * 2f - 1f;
                float y = a0 * r + a1 * x1 + a2 * x2 - bb1 * y1 - bb2 * y2;
                x2 = x1; x1 = r; y2 = y1; y1 = y;
                // With sustain the envelope is skipped and noise runs at constant level, which the
                // wind bed uses.
                b[start + i] += y * (sustain ? vol : Env(x, dur, vol, 0.005f));
            }
        }

        /// <summary>
        /// Mono, non-streamed clip at the output rate; every take of a key carries the same name.
        /// </summary>
        AudioClip Clip(string name, float[] data)
        {
            var c = AudioClip.Create(name, data.Length, 1, sr, false);
            c.SetData(data, 0);
            return c;
        }

        /// <summary>Build N slightly-varied takes of one sound (random pick => never repetitive).</summary>
        void Variants(string key, float seconds, Action<float[], float> render)
        {
            var list = new List<AudioClip>();
            // Three takes scale pitch and cutoff by ±12%; for "arty" the opening boom starts at
            // 83.6, 95 and 106.4 Hz.
            foreach (float v in new[] { 0.88f, 1f, 1.12f })
            {
                var b = Buf(seconds); render(b, v); list.Add(Clip(key, b));
            }
            clips[key] = list.ToArray();
        }

        /// <summary>
        /// Single-take sound, so Play's random pick always returns this one clip.
        /// </summary>
        void One(string key, float seconds, Action<float[]> render)
        {
            var b = Buf(seconds); render(b); clips[key] = new[] { Clip(key, b) };
        }

        // ---------- the sound library ----------
        void Build()
        {
            // WEAPON FIRE — every weapon has its own voice so combat reads by ear
            Variants("arty", 0.9f, (b, v) => { Tone(b, 0, 0.5f, Wave.Sine, 95 * v, 32, 0.9f); Noise(b, 0, 0.7f, Filter.Low, 900, 120, 0.6f); Tone(b, 0.05f, 0.6f, Wave.Sine, 900 * v, 1600, 0.05f, 0.2f); }); // artillery/MRL: deep boom + crack
            Variants("light", 0.12f, (b, v) => { Tone(b, 0, 0.07f, Wave.Square, 1100 * v, 280, 0.12f); Noise(b, 0, 0.05f, Filter.High, 4000, 2000, 0.25f); });                   // smg: light zap
            Variants("cannon", 0.35f, (b, v) => { Tone(b, 0, 0.22f, Wave.Sine, 150 * v, 48, 0.7f); Noise(b, 0, 0.28f, Filter.Low, 2600 * v, 260, 0.55f); });            // mg/cannon: thump + snap
            Variants("missile", 0.6f, (b, v) => { Noise(b, 0, 0.5f, Filter.Band, 900 * v, 3200 * v, 0.45f, 1.2f); Tone(b, 0, 0.12f, Wave.Sine, 180 * v, 70, 0.4f); }); // homing missile: hiss + swoosh
            Variants("bomb", 0.8f, (b, v) => { Tone(b, 0, 0.75f, Wave.Sine, 1500 * v, 500, 0.08f, 0.1f); });                                                             // falling bomb: descending scream
            // IMPACTS — heavier shell → deeper boom + more debris
            foreach (float size in new[] { 0.8f, 1.5f, 3f, 5f })
            {
                // Duration grows with shell size, for example size 3 gives 0.61 s, and the buffer
                // adds 0.05 s so the tail is not cut.
                float dur = 0.25f + size * 0.12f;
                // Invariant culture keeps the decimal point as a dot in any locale, producing
                // "impact0.8", "impact1.5", "impact3" and "impact5", which Handle's Impact case
                // must match exactly.
                One("impact" + size.ToString(CultureInfo.InvariantCulture), dur + 0.05f, (b) =>
                {
                    Noise(b, 0, dur, Filter.Low, (1400 + size * 300), 90, 0.8f);              // debris roar
                    // Only sizes 1.5 and up get the low boom layer.
                    if (size >= 1.5f) Tone(b, 0, dur * 0.8f, Wave.Sine, 90, 30, 0.6f);       // shockwave boom for the big shells
                });
            }
            // UNIT DESTRUCTION — small = brief pop, commander = long spectacular boom
            foreach (float tier in new[] { 1f, 2.2f, 5.5f })
            {
                // For example tier 2.2 lasts 1.15 s; the buffer adds 0.3 s for the shard layer and
                // tail.
                float dur = 0.6f + tier * 0.25f;
                // Produces "death1", "death2.2" and "death5.5", the keys Handle's Death case picks
                // from.
                One("death" + tier.ToString(CultureInfo.InvariantCulture), dur + 0.3f, (b) =>
                {
                    Noise(b, 0, dur, Filter.Low, 1800, 60, 0.9f, 0.6f);                     // explosion body
                    Tone(b, 0, dur * 0.7f, Wave.Sine, 110, 28, 0.8f);                         // sub boom
                    Noise(b, 0.1f, 0.3f, Filter.Band, 2400, 900, 0.25f, 4f);                  // metal shards
                });
            }
            One("commander", 4.5f, (b) => { Noise(b, 0, 4f, Filter.Low, 2400, 40, 1f, 0.5f); Tone(b, 0, 3.5f, Wave.Sine, 70, 22, 1f); Noise(b, 0.15f, 1.5f, Filter.Band, 3000, 400, 0.4f, 1.5f); });
            // DISCHARGERS — white-gold lance, arc zap, violet beam, heavy emp blast
            Variants("lance", 1.2f, (b, v) => { Noise(b, 0, 0.12f, Filter.High, 6000, 2500, 0.6f); Tone(b, 0, 0.9f, Wave.Saw, 2400 * v, 180, 0.18f); Tone(b, 0, 0.6f, Wave.Sine, 160, 60, 0.6f); });  // high_energy_laser
            Variants("zap", 0.1f, (b, v) => { Tone(b, 0, 0.06f, Wave.Saw, 2600 * v, 900, 0.12f); });                                                     // lightning_gun
            Variants("beam", 0.4f, (b, v) => { Tone(b, 0, 0.28f, Wave.Saw, 1500 * v, 220, 0.22f); Tone(b, 0, 0.25f, Wave.Square, 750 * v, 110, 0.08f); Noise(b, 0, 0.15f, Filter.Band, 3000, 1200, 0.25f, 2f); }); // zeta_beam
            One("blast", 2.2f, (b) => { Noise(b, 0, 2f, Filter.Low, 2000, 40, 1f, 0.5f); Tone(b, 0, 1.6f, Wave.Sine, 80, 24, 0.9f); Tone(b, 0, 0.8f, Wave.Sine, 1200, 300, 0.08f); }); // ptokh hv blast
            // BUILD / PRODUCE / PROMOTE — gentle chimes
            One("built", 0.6f, (b) => { Tone(b, 0, 0.25f, Wave.Triangle, 660, 660, 0.4f); Tone(b, 0.12f, 0.35f, Wave.Triangle, 990, 990, 0.35f); });
            One("produced", 0.25f, (b) => { Tone(b, 0, 0.16f, Wave.Sine, 520, 820, 0.4f); });
            One("promoted", 0.7f, (b) => { Tone(b, 0, 0.18f, Wave.Triangle, 784, 784, 0.32f); Tone(b, 0.11f, 0.18f, Wave.Triangle, 988, 988, 0.32f); Tone(b, 0.22f, 0.45f, Wave.Triangle, 1175, 1175, 0.36f); Tone(b, 0.22f, 0.45f, Wave.Sine, 2350, 2350, 0.06f); });
            // UI
            One("select", 0.08f, (b) => { Tone(b, 0, 0.05f, Wave.Sine, 1300, 1500, 0.18f); });
            One("order", 0.15f, (b) => { Tone(b, 0, 0.06f, Wave.Sine, 700, 700, 0.2f); Tone(b, 0.05f, 0.07f, Wave.Sine, 950, 950, 0.18f); });
            One("click", 0.06f, (b) => { Tone(b, 0, 0.04f, Wave.Triangle, 1800, 1200, 0.2f); });
            One("error", 0.2f, (b) => { Tone(b, 0, 0.15f, Wave.Square, 220, 180, 0.12f); });
            // Two high-low cycles 0.32 s apart; the last tone ends at 0.61 s, inside the 0.8 s
            // buffer.
            One("alert", 0.8f, (b) => { for (int i = 0; i < 2; i++) { Tone(b, i * 0.32f, 0.14f, Wave.Square, 880, 880, 0.12f); Tone(b, i * 0.32f + 0.15f, 0.14f, Wave.Square, 660, 660, 0.12f); } });
            // wind bed — long low filtered-noise swell
            One("wind", 8f, (b) =>
            {
                // Constant-level noise through a fixed 380 Hz lowpass; the level shaping is done
                // by the loop below.
                Noise(b, 0, 8f, Filter.Low, 380, 380, 1f, 0.7f, true);
                for (int i = 0; i < b.Length; i++)
                {                                          // slow volume waves for a natural feel
                    float x = (float)i / sr;
                    // Level swings between 0.04 and 0.16 over exactly one 8 s sine period, so the
                    // curve ends where it began and the looped clip has no volume jump.
                    b[i] *= (0.05f + 0.03f * Mathf.Sin((x / 8f) * 2f * Mathf.PI)) * 2f;
                }
            });
        }

        // ---------- recorded sounds override the synth for the events they cover ----------
        /// <summary>Swap in any recorded clips named soundid_N (e.g. bomb_2 →
        /// sound "bomb" take 2) found under Resources/Sounds. Recorded takes replace the procedural
        /// variants wholesale, and each take is normalized to the replaced set's loudest so one hot
        /// recording can't blast.</summary>
        void LoadRecorded()
        {
            var byKey = new Dictionary<string, List<AudioClip>>();
            foreach (var c in Resources.LoadAll<AudioClip>("Sounds"))
            {
                // Splits on the last underscore, so "bomb_2" gives key "bomb" and "a_b_3" gives
                // "a_b"; names with no underscore, or one only at the start, are skipped.
                int u = c.name.LastIndexOf('_');
                if (u <= 0) continue;                                   // not a <sound>_<take> file
                string key = c.name.Substring(0, u);
                if (!byKey.TryGetValue(key, out var list)) byKey[key] = list = new List<AudioClip>();
                list.Add(c);
            }
            foreach (var kv in byKey)
            {
                // Only keys Build created can be overridden; other groups are ignored and also
                // left out of the log.
                if (!clips.TryGetValue(kv.Key, out var existing)) continue;  // unknown event id
                float peak = 0;
                // Reference level is the loudest synthesized take being replaced.
                foreach (var c in existing) peak = Mathf.Max(peak, Loudness(c));
                // Ordinal order puts "_10" before "_2"; the order only decides which take is
                // first, the one the log reports and the ambience uses for "wind".
                kv.Value.Sort((a, b) => string.CompareOrdinal(a.name, b.name));   // _1,_2,_3…
                // playback gain normalizes ALL takes of the sound to the loudest of the old set
                // without touching the clip data — recorded takes never come back at 100% amplitude
                foreach (var c in kv.Value)
                {
                    float l = Loudness(c);
                    // Example: reference 0.2 and take loudness 0.5 give gain 0.4; silent or
                    // unreadable takes keep 1, and the factor stays within 0.05 to 4.
                    clipGain[c] = l > 0.0001f && peak > 0 ? Mathf.Clamp(peak / l, 0.05f, 4f) : 1f;
                }
                clips[kv.Key] = kv.Value.ToArray();
            }
            // log what actually loaded so a missing folder/import is obvious in the console
            var loaded = new List<string>();
            foreach (var kv in byKey) if (clips.ContainsKey(kv.Key)) loaded.Add($"{kv.Key}×{kv.Value.Count} (gain {Gain(kv.Value[0]):0.00})");
            Debug.Log($"FLUXWAR sfx: recorded takes for {loaded.Count} sounds: {string.Join(", ", loaded)}");
        }

        /// <summary>Highest 100 ms RMS window across the clip — transient-proof, unlike raw sample peak.</summary>
        static float Loudness(AudioClip c)
        {
            // Clips that are not loaded yet are loaded here so GetData can read samples.
            if (c.loadState != AudioDataLoadState.Loaded) c.LoadAudioData();
            // Interleaved buffer holding every channel's samples.
            var data = new float[c.samples * c.channels];
            if (!c.GetData(data, 0)) return 0;
            // Window of one tenth of a second of interleaved samples, for example 8820 at 44100 Hz
            // stereo.
            int win = Mathf.Max(1, c.frequency * c.channels / 10);
            double sum = 0, maxSum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                sum += data[i] * data[i];
                if (i >= win) sum -= data[i - win] * data[i - win];
                // The running sum counts only once the window is full; a clip shorter than the
                // window is measured over its whole length.
                if (i >= Mathf.Min(win, data.Length) - 1 && sum > maxSum) maxSum = sum;
            }
            // Root of the mean square of the loudest window; 0 when GetData fails.
            return (float)System.Math.Sqrt(maxSum / Mathf.Min(win, data.Length));
        }

        /// <summary>Playback gain for a clip — 1 for procedural takes, the normalization factor for recorded ones.</summary>
        float Gain(AudioClip c) { return clipGain.TryGetValue(c, out float g) ? g : 1f; }

        // ---------- playback ----------
        bool Allow(string key, float gap)
        {
            // Unscaled time keeps throttling working when the game's time scale is paused or
            // changed.
            float now = Time.unscaledTime;
            // Rejected calls leave the timestamp alone; with gap 0.05, calls at 0, 0.03 and 0.06 s
            // let the first and third through.
            if (last.TryGetValue(key, out float t) && now - t < gap) return false;
            last[key] = now; return true;
        }

        void Play(string key, float gain, float pan)
        {
            // Unknown keys are dropped silently, like muted ones.
            if (Muted || !clips.TryGetValue(key, out var list)) return;
            AudioSource src = null;
            // Picks the first idle source; if none is idle, the sound is skipped.
            foreach (var a in pool) if (!a.isPlaying) { src = a; break; }
            if (!src) return;
            src.clip = list[rnd.Next(list.Length)];
            // Example: gain 0.5 with clip factor 4 clamps to 1 and ends at 0.6, so normalization
            // can raise a quiet take only up to full source volume.
            src.volume = Mathf.Clamp01(Mathf.Clamp01(gain) * Gain(src.clip)) * Master;
            src.panStereo = pan;
            src.Play();
        }

        /// <summary>Camera-relative gain (falling off with ground distance) and left/right pan, or null if culled.</summary>
        (float gain, float pan)? Place(Vector3 pos, int team)
        {
            // Sounds from teams other than the player's are heard only where the position is
            // visible to the player.
            if (team != session.PlayerTeam && !world.VisibleToPlayer(Fix.F(pos.x), Fix.F(pos.z))) return null;
            Vector3 v = rts.Cam.WorldToViewportPoint(pos);
            // Horizontal distance from the camera's target point; height is ignored.
            float d = new Vector2(pos.x - rts.Target.x, pos.z - rts.Target.z).magnitude;
            // ground distance plus a steep fall-off past the visible field — sounds far beyond the
            // screen (artillery impacts, remote battles) are close to inaudible
            float off = d / (rts.Dist * 0.9f);
            // With camera distance 100 the base is 0.7; at 90 units off is 1 and gain 0.28, while
            // at 360 units off is 4 and gain 0.028, below the cutoff below, so it is culled.
            float g = Mathf.Clamp(70f / rts.Dist, 0.45f, 1f) / (1f + off * off * 1.5f);
            if (g < 0.03f) return null;
            // pan within the visible band; off-screen sounds keep only a faint directional whisper
            float pan = Mathf.Clamp(v.x * 2 - 1, -1f, 1f) * 0.7f;
            return (g, pan);
        }

        // ---------- public hooks ----------
        public void Ui(string kind)
        {
            // The "ui-" prefix keeps UI throttles apart from event keys; alerts repeat at most
            // once a second, other UI sounds every 0.05 s.
            if (!Allow("ui-" + kind, kind == "alert" ? 1f : 0.05f)) return;
            // UI sounds skip placement, play centered at full gain and work before Bind.
            Play(kind, 1f, 0f);
        }

        public void Handle(GameEvent ev)
        {
            // No session means Bind has not been called.
            if (session == null) return;
            switch (ev.Type)
            {
                case EventType.Fire:
                {
                    Entity f = ev.Entity;
                    WeaponDef w = f.Def.Weapon;
                    var pl = Place(WorldView.V(ev.Pos), f.Team);
                    if (pl == null) break;
                    var (g, pan) = pl.Value;
                    // The weapon's arc is checked first; only direct-fire weapons fall through to
                    // the size test, where 0.2 or smaller counts as light.
                    if (w.Arc == Arc.High) { if (Allow("arty", 0.08f)) Play("arty", g, pan); }
                    else if (w.Arc == Arc.Missile) { if (Allow("missile", 0.06f)) Play("missile", g * 0.8f, pan); }
                    else if (w.Arc == Arc.Bomb) { if (Allow("bomb", 0.1f)) Play("bomb", g, pan); }
                    else if (w.Size <= Fix.F(0.2)) { if (Allow("light", 0.045f)) Play("light", g * 0.7f, pan); }
                    else { if (Allow("cannon", 0.05f)) Play("cannon", g, pan); }
                    break;
                }
                case EventType.BeamFire:
                {
                    Entity f = ev.Entity;
                    WeaponDef w = f.Def.Weapon;
                    var pl = Place(WorldView.V(ev.Pos), f.Team);
                    if (pl == null) break;
                    var (g, pan) = pl.Value;
                    // Damage of 200 or more picks the lance, under 20 the zap, anything between
                    // the beam.
                    if (w.Damage >= 200) { if (Allow("lance", 0.1f)) Play("lance", g, pan); }
                    else if (w.Damage < 20) { if (Allow("zap", 0.04f)) Play("zap", g * 0.6f, pan); }
                    else { if (Allow("beam", 0.05f)) Play("beam", g, pan); }
                    break;
                }
                case EventType.Impact:
                {
                    var pl = Place(WorldView.V(ev.Pos), -1);
                    // One throttle covers all impact sizes, so a large impact right after a small
                    // one is dropped.
                    if (pl == null || !Allow("impact", 0.035f)) break;
                    float sz = ev.Size.ToFloat();
                    // Example: size 2.5 picks "impact3" with a factor of min(1, 0.45 + 0.375) =
                    // 0.825.
                    string k = sz < 1.2f ? "impact0.8" : sz < 2.2f ? "impact1.5" : sz < 4 ? "impact3" : "impact5";
                    Play(k, pl.Value.gain * Mathf.Min(1f, 0.45f + sz * 0.15f), pl.Value.pan);
                    break;
                }
                case EventType.Death:
                {
                    Entity f = ev.Entity;
                    // Placed at the dying entity's own position rather than the event position.
                    var pl = Place(WorldView.V(f.Pos), -1);
                    if (pl == null) break;
                    // Commander deaths bypass throttling and distance gain; only culling applies,
                    // and the pan is halved.
                    if (f.Def.Commander) { Play("commander", 1f, pl.Value.pan * 0.5f); break; }
                    if (!Allow("death", 0.06f)) break;
                    float r = f.Def.Radius.ToFloat();
                    // Example: radius 2 picks "death2.2" with factor 1.0; radius 4 picks
                    // "death5.5" with factor 1.3, which Play clamps to 1.
                    string k = r < 1.6f ? "death1" : r < 3.5f ? "death2.2" : "death5.5";
                    Play(k, pl.Value.gain * (0.7f + r * 0.15f), pl.Value.pan);
                    break;
                }
                case EventType.Explosion:
                {
                    var pl = Place(WorldView.V(ev.Pos), -1);
                    if (pl == null || !Allow("blast", 0.15f)) break;
                    // The 1.3 boost lets a distant blast reach full volume sooner; Play clamps
                    // anything above 1.
                    Play("blast", pl.Value.gain * 1.3f, pl.Value.pan);
                    break;
                }
                case EventType.Built:
                    // These notices play only for the player's own team, centered at a fixed gain
                    // with no placement.
                    if (ev.Entity.Team == session.PlayerTeam && Allow("built", 0.2f)) Play("built", 0.35f, 0f);
                    break;
                case EventType.Produced:
                    if (ev.Entity.Team == session.PlayerTeam && Allow("produced", 0.15f)) Play("produced", 0.4f, 0f);
                    break;
                case EventType.Promoted:
                    if (ev.Entity.Team == session.PlayerTeam && Allow("promoted", 0.5f)) Play("promoted", 0.45f, 0f);
                    break;
            }
        }
    }
}
