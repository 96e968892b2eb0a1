/*
 * Synthesizes two short mono cues in memory and plays them through one non-spatial AudioSource on
 * a host object. Initialize must run first, and the play methods do nothing before it or after
 * Dispose.
 */
using UnityEngine;

namespace KillCam
{
    public sealed class BroadcastAudio
    {
        private AudioSource _source;
        private AudioClip _triggerClip;
        private AudioClip _shutterClip;

        public void Initialize(GameObject host)
        {
            if (host == null) return;
            // An AudioSource already on the host is reused, so calling Initialize twice does not
            // add a second one. A spatialBlend of 0 keeps cues 2D, and ignoreListenerPause lets
            // them sound while the listener is paused.
            _source = host.GetComponent<AudioSource>() ?? host.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = false;
            _source.spatialBlend = 0f;
            _source.ignoreListenerPause = true;
            _triggerClip = BuildBroadcastSwoosh();
            _shutterClip = BuildShutterClick();
        }

        public void PlayTriggerCue(KillCamConfig config)
        {
            if (config == null || !config.EnableAudioCues.Value || _source == null || _triggerClip == null) return;
            float vol = Mathf.Clamp01(config.AudioVolume.Value);
            // After clamping, a volume of 0.005 or less is skipped rather than played inaudibly.
            if (vol <= 0.005f) return;
            _source.PlayOneShot(_triggerClip, vol);
        }

        public void PlayShutterCue(KillCamConfig config)
        {
            if (config == null || !config.EnableAudioCues.Value || _source == null || _shutterClip == null) return;
            // The shutter plays at 85% of the configured volume, so a setting of 1.0 gives 0.85.
            float vol = Mathf.Clamp01(config.AudioVolume.Value * 0.85f);
            if (vol <= 0.005f) return;
            _source.PlayOneShot(_shutterClip, vol);
        }

        public void Dispose()
        {
            // Only the generated clips are destroyed. Nulling them makes both play methods return
            // early afterwards.
            if (_triggerClip != null) Object.Destroy(_triggerClip);
            if (_shutterClip != null) Object.Destroy(_shutterClip);
            _triggerClip = null;
            _shutterClip = null;
        }

        private static AudioClip BuildBroadcastSwoosh()
        {
            // At 22050 Hz, 0.24 s gives 5292 samples. Pitch rises from 240 to 520 Hz over the
            // first 55%, then eases to 440 Hz, under a half-sine envelope. Phase is accumulated
            // per sample so the changing frequency never makes the waveform jump.
            int rate = 22050;
            int samples = Mathf.RoundToInt(rate * 0.24f);
            float[] data = new float[samples];
            double phase = 0;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)samples;
                float env = Mathf.Sin(Mathf.PI * t);
                env = Mathf.Pow(env, 1.3f);
                float freq = t < 0.55f ? Mathf.Lerp(240f, 520f, t / 0.55f) : Mathf.Lerp(520f, 440f, (t - 0.55f) / 0.45f);
                phase += (2.0 * System.Math.PI * freq) / rate;
                float sample = (float)(System.Math.Sin(phase) * 0.55 + System.Math.Sin(phase * 1.5) * 0.2);
                data[i] = sample * env * 0.45f;
            }
            var clip = AudioClip.Create("KillCam_Trigger", samples, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioClip BuildShutterClick()
        {
            int rate = 22050;
            // The cast truncates 1984.5 to 1984 samples. The tone sweeps linearly from 980 to 420
            // Hz.
            int samples = (int)(rate * 0.09f);
            float[] data = new float[samples];
            double phase = 0;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)samples;
                float env = Mathf.Exp(-t * 24f) * Mathf.Sin(Mathf.PI * Mathf.Min(1f, t * 8f));
                float freq = Mathf.Lerp(980f, 420f, t);
                phase += (2.0 * System.Math.PI * freq) / rate;
                data[i] = (float)System.Math.Sin(phase) * env * 0.5f;
            }
            var clip = AudioClip.Create("KillCam_Shutter", samples, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
