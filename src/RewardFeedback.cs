/*
 * Shows a short private icon and sound to the local player for reward events. OnEvent turns an
 * event into a cue through RewardFeedbackRules, queues it, and starts display if nothing is
 * showing. Update fades and scales the icon over Duration, then calls Next for the following cue
 * until the queue is empty. Awake builds every sprite and clip once: RewardArtwork cuts sprites
 * from a lazily loaded embedded atlas, and RewardAudio synthesizes the sample data. OnDestroy
 * destroys those sprites, clips and the atlas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace StraftatDeathmatch
{
    // Lightweight HUD layer owned by the deathmatch mod. It never allocates textures per frame,
    // and its audio follows the game's effects volume.
    internal sealed class RewardFeedback : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; OnEvent and Clear do nothing while it is null.
        /// </summary>
        private static RewardFeedback _instance;
        private readonly Queue<RewardCue> _pending = new Queue<RewardCue>();
        private readonly Dictionary<RewardCue, Sprite> _icons = new Dictionary<RewardCue, Sprite>();
        private readonly Dictionary<RewardCue, AudioClip> _sounds = new Dictionary<RewardCue, AudioClip>();
        private Canvas _canvas;
        private Image _image;
        private RectTransform _rect;
        private AudioSource _audio;
        /// <summary>
        /// Unscaled start time of the cue on screen, so the animation runs while time scale is
        /// zero.
        /// </summary>
        private float _started;
        private const float Duration = 1.3f;

        private void Awake()
        {
            _instance = this;
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 1100;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 1 scales by height only, so the icon keeps its size relative to screen
            // height at any aspect ratio.
            scaler.matchWidthOrHeight = 1f;
            GameObject root = new GameObject("Private reward icon", typeof(RectTransform));
            root.transform.SetParent(transform, false);
            _rect = root.GetComponent<RectTransform>();
            // Anchored at horizontal center, a quarter of the way up; Update moves
            // anchoredPosition relative to this point.
            _rect.anchorMax = _rect.anchorMin = new Vector2(.5f, .25f);
            _rect.sizeDelta = new Vector2(220f, 137.5f);
            _image = root.AddComponent<Image>();
            _image.raycastTarget = false;
            _image.preserveAspect = true;
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 0f;
            _audio.loop = false;
            _audio.ignoreListenerVolume = false;
            _audio.ignoreListenerPause = false;
            _audio.priority = 180;
            // Next indexes these dictionaries directly, so only these three cues can be shown;
            // OnEvent filters out None.
            foreach (RewardCue cue in new[] { RewardCue.Bounty, RewardCue.Nemesis, RewardCue.Revenge })
            {
                _icons[cue] = RewardArtwork.Icon(cue);
                _sounds[cue] = RewardArtwork.Sound(cue);
            }
            // The canvas enabled flag also means "a cue is playing"; OnEvent and Update both
            // branch on it.
            _canvas.enabled = false;
        }

        internal static void OnEvent(string kind, int actor, int target)
        {
            if (_instance == null) return;
            RewardCue cue = RewardFeedbackRules.ForEvent(kind, actor, target,
                PlayerLookup.LocalPlayerId);
            if (cue == RewardCue.None) return;
            // The queue holds at most four waiting cues. A fifth event arriving while four wait
            // drops the oldest one.
            if (_instance._pending.Count >= 4) _instance._pending.Dequeue();
            _instance._pending.Enqueue(cue);
            // Display starts here only when idle; otherwise Update reaches Next once the current
            // cue's Duration has elapsed.
            if (!_instance._canvas.enabled) _instance.Next();
        }

        private void Next()
        {
            // An empty queue hides the canvas, which ends the Update chain.
            if (_pending.Count == 0) { _canvas.enabled = false; return; }
            RewardCue cue = _pending.Dequeue();
            _image.sprite = _icons[cue];
            // Starts fully transparent at 0.9 scale; Update fades and grows it in.
            _image.color = new Color(1f, 1f, 1f, 0f);
            _rect.anchoredPosition = Vector2.zero;
            _rect.localScale = Vector3.one * .9f;
            _started = Time.unscaledTime;
            _canvas.enabled = true;
            // The volume is also refreshed every frame in Update, so a settings change during a
            // cue takes effect at once.
            UpdateSoundLevel();
            _audio.clip = _sounds[cue];
            _audio.Play();
        }

        private void UpdateSoundLevel()
        {
            AudioSource effects = SoundManager.Instance != null
                ? SoundManager.Instance._effectsSource : null;
            // With the effects source at volume 0.8 the cue plays at 0.65 × 0.8 = 0.52. Without a
            // source, the saved effectsVolume preference is used, clamped to 0–1.
            _audio.volume = RewardAudio.PlaybackGain * (effects != null
                ? effects.volume : Mathf.Clamp01(PlayerPrefs.GetFloat("effectsVolume", 1f)));
            _audio.mute = effects != null && effects.mute;
            // Copying the mixer group sends the cue through the same mixer path as the game's
            // effects.
            _audio.outputAudioMixerGroup = effects != null ? effects.outputAudioMixerGroup : null;
        }

        private void Update()
        {
            if (!_canvas.enabled) return;
            // Losing the local player or returning to the main menu drops the current cue and
            // everything queued.
            if (PlayerLookup.LocalPlayerId < 0 ||
                (PauseManager.Instance != null && PauseManager.Instance.inMainMenu))
            {
                Clear();
                return;
            }
            UpdateSoundLevel();
            float age = Time.unscaledTime - _started;
            if (age >= Duration)
            {
                Next();
                return;
            }
            // appear rises 0→1 over the first 0.14 s; settle rises 0→1 from 0.8 s to 1.3 s. At age
            // 1.05 s, settle is SmoothStep of 0.5 = 0.5, so alpha is 0.5 and the icon sits 4.5
            // units up.
            float appear = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / .14f));
            float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - .8f) / .5f));
            _image.color = new Color(1f, 1f, 1f, appear * (1f - settle));
            _rect.localScale = Vector3.one * Mathf.Lerp(.9f, 1f, appear);
            _rect.anchoredPosition = new Vector2(0f, settle * 9f);
        }

        /// <summary>
        /// Unlike a finished cue, this does not call Next; pending cues are discarded.
        /// </summary>
        internal static void Clear()
        {
            if (_instance == null) return;
            _instance._pending.Clear();
            _instance._canvas.enabled = false;
            _instance._audio.Stop();
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static reference.
            if (_instance == this) _instance = null;
            foreach (Sprite sprite in _icons.Values) Destroy(sprite);
            RewardArtwork.ReleaseAtlas();
            foreach (AudioClip clip in _sounds.Values) Destroy(clip);
        }
    }

    // Reward icons cut from one embedded atlas texture, loaded once.
    internal static class RewardArtwork
    {
        /// <summary>
        /// Loaded on the first Icon call and shared by all sprites until ReleaseAtlas.
        /// </summary>
        private static Texture2D _atlas;

        internal static Sprite Icon(RewardCue cue)
        {
            if (_atlas == null)
            {
                using (Stream stream = typeof(RewardArtwork).Assembly.GetManifestResourceStream(
                    "StraftatDeathmatch.RewardIcons.png"))
                {
                    if (stream == null) throw new InvalidOperationException("Embedded reward artwork is missing.");
                    using (MemoryStream encoded = new MemoryStream())
                    {
                        stream.CopyTo(encoded);
                        // The 2×2 size is replaced by the PNG's own size when LoadImage succeeds.
                        Texture2D atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        atlas.name = "Deathmatch metal reward atlas";
                        atlas.hideFlags = HideFlags.HideAndDontSave;
                        atlas.wrapMode = TextureWrapMode.Clamp;
                        atlas.filterMode = FilterMode.Bilinear;
                        // markNonReadable drops the CPU copy after upload. On a decode failure the
                        // texture is destroyed before throwing so it is not kept.
                        if (!ImageConversion.LoadImage(atlas, encoded.ToArray(), markNonReadable: true))
                        {
                            UnityEngine.Object.Destroy(atlas);
                            throw new InvalidOperationException("Embedded reward artwork could not be decoded.");
                        }
                        _atlas = atlas;
                    }
                }
            }
            Rect rect;
            switch (cue)
            {
                // Rects are in atlas pixels, with Unity's origin at the bottom-left corner.
                case RewardCue.Bounty: rect = new Rect(0f, 226f, 488f, 510f); break;
                case RewardCue.Nemesis: rect = new Rect(488f, 306f, 587f, 350f); break;
                case RewardCue.Revenge: rect = new Rect(1075f, 306f, 597f, 350f); break;
                default: throw new ArgumentOutOfRangeException("cue");
            }
            // Centered pivot, 100 pixels per unit, and a full-rect mesh with no extrusion.
            Sprite sprite = Sprite.Create(_atlas, rect, new Vector2(.5f, .5f), 100f, 0u, SpriteMeshType.FullRect);
            sprite.name = "Deathmatch " + cue;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// After release, the next Icon call loads the atlas again.
        /// </summary>
        internal static void ReleaseAtlas()
        {
            if (_atlas != null) UnityEngine.Object.Destroy(_atlas);
            _atlas = null;
        }

        internal static AudioClip Sound(RewardCue cue)
        {
            float[] samples = RewardAudio.Samples(cue);
            // A mono clip whose length in samples equals the array length.
            AudioClip clip = AudioClip.Create("Deathmatch " + cue + " cue", samples.Length, 1,
                RewardAudio.SampleRate, stream: false);
            clip.hideFlags = HideFlags.HideAndDontSave;
            clip.SetData(samples, 0);
            return clip;
        }
    }

    // Synthesized reward cues: a two-tone chime for bounties and layered metallic impacts
    // for nemesis and revenge.
    internal static class RewardAudio
    {
        internal const int SampleRate = 22050;
        // Gain applied on top of the game's effects volume.
        internal const float PlaybackGain = 0.65f;

        internal static float[] Samples(RewardCue cue)
        {
            // Bounty lasts 0.30 s (6615 samples), Nemesis 0.48 s (10584) and Revenge 0.50 s
            // (11025).
            float duration = cue == RewardCue.Nemesis ? .48f : (cue == RewardCue.Bounty ? .30f : .50f);
            float[] output = new float[(int)(duration * SampleRate)];
            // The fixed seed per cue makes the noise, and so the clip, identical on every build.
            System.Random random = new System.Random(1700 + (int)cue);
            float peak = 0f; double noiseSmooth = 0d;
            for (int i = 0; i < output.Length; i++)
            {
                double t = i / (double)SampleRate;
                double value;
                if (cue == RewardCue.Bounty)
                {
                    // Two decaying tones, the second starting 65 ms later at 1.5 times the first
                    // frequency.
                    value = (Tone(t, 880d, .100d) + .65d * Tone(t - .065d, 1320d, .090d)) * .42d;
                }
                else
                {
                    double noiseRaw = random.NextDouble() * 2d - 1d;
                    // Half the difference of successive random values, which keeps mostly
                    // high-frequency noise.
                    double noise = (noiseRaw - noiseSmooth) * .5d;
                    noiseSmooth = noiseRaw;

                    if (cue == RewardCue.Nemesis)
                    {
                        // Two hits 105 ms apart: a deep thump with a metallic ring, then a lower,
                        // longer ring and thump.
                        value = .95d * Impact(t, 60d, 90d, .110d) +
                            .58d * Metal(t, 330d, .075d) + .78d * Metal(t - .105d, 220d, .170d) +
                            .62d * Impact(t - .105d, 44d, 55d, .120d) +
                            noise * (.20d * Envelope(t, .025d) + .14d * Envelope(t - .105d, .020d));
                    }
                    else
                    {
                        // One thump followed by three brighter metallic layers at 0, 55 and 115
                        // ms, with a stronger noise burst.
                        value = 1.05d * Impact(t, 58d, 145d, .110d) +
                            .72d * Metal(t, 540d, .075d) + .48d * Metal(t - .055d, 890d, .120d) +
                            .30d * Metal(t - .115d, 1280d, .100d) +
                            noise * (.75d * Envelope(t, .032d) + .32d * Envelope(t - .045d, .025d));
                    }

                    // Soft saturation of the layered hits.
                    value = Math.Tanh(value * 1.35d);
                }
                // Linear fade over the last 25 ms (Bounty) or 35 ms. At t = 0.29 s in Bounty the
                // gain is (0.30 − 0.29) / 0.025 = 0.4.
                value *= Clamp01((duration - t) / (cue == RewardCue.Bounty ? .025d : .035d));
                output[i] = (float)value; peak = Math.Max(peak, Math.Abs(output[i]));
            }
            // The impact cues are normalized; the bounty chime keeps its own level.
            if (cue != RewardCue.Bounty && peak > 0f)
                for (int i = 0; i < output.Length; i++) output[i] *= .85f / peak;
            // Forcing the first and last samples to zero makes the clip start and end at silence.
            output[0] = output[output.Length - 1] = 0f;
            return output;
        }

        private static double Clamp01(double value) { return Math.Max(0d, Math.Min(1d, value)); }
        /// <summary>
        /// A 2 ms linear attack, then exponential decay with the given time constant; zero before
        /// the start time.
        /// </summary>
        private static double Envelope(double t, double decay)
        {
            return t < 0d ? 0d : Clamp01(t / .002d) * Math.Exp(-t / decay);
        }
        /// <summary>
        /// A 6 ms attack, with a sine plus a 0.18-level partial at 2.01× the frequency.
        /// </summary>
        private static double Tone(double t, double frequency, double decay)
        {
            return t < 0d ? 0d : Clamp01(t / .006d) * Math.Exp(-t / decay) *
                (Math.Sin(2d * Math.PI * frequency * t) + .18d * Math.Sin(2d * Math.PI * frequency * 2.01d * t));
        }
        /// <summary>
        /// Inharmonic partials at 1.63× and 2.37× give the ring a metallic rather than tonal sound.
        /// </summary>
        private static double Metal(double t, double frequency, double decay)
        {
            if (t < 0d) return 0d;
            return Envelope(t, decay) * (Math.Sin(2d * Math.PI * frequency * t) +
                .48d * Math.Sin(2d * Math.PI * frequency * 1.63d * t) +
                .27d * Math.Sin(2d * Math.PI * frequency * 2.37d * t));
        }
        /// <summary>
        /// The phase integrates a frequency that starts at low + drop and falls toward low with a
        /// 22 ms time constant. The Nemesis opening hit sweeps from 150 Hz down toward 60 Hz.
        /// </summary>
        private static double Impact(double t, double low, double drop, double decay)
        {
            return t < 0d ? 0d : Envelope(t, decay) *
                Math.Sin(2d * Math.PI * (low * t + drop * .022d * (1d - Math.Exp(-t / .022d))));
        }
    }
}
