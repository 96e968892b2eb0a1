/*
 * Holds the ordered frames and timestamps of one replay and derives pacing from each frame's
 * distance to the impact frame. EvaluatePlaybackSpeed drives the speed curve, which
 * ComputeGifFrameDelayCentiseconds reuses for export timing. IsInImpactWindow marks the contact
 * span.
 */
using UnityEngine;

namespace KillCam
{
    public sealed class ReplayClip
    {
        public RenderTexture[] Frames { get; }
        public float[] FrameTimestamps { get; }
        public int FrameCount { get; }
        public int ImpactFrameIndex { get; }
        public int Width { get; }
        public int Height { get; }
        public float CaptureFps { get; }
        public KillEventMetadata Meta { get; }

        public ReplayClip(
            RenderTexture[] orderedFrames,
            float[] orderedTimestamps,
            int frameCount,
            int impactFrameIndex,
            int width,
            int height,
            float captureFps,
            KillEventMetadata meta)
        {
            Frames = orderedFrames;
            FrameTimestamps = orderedTimestamps;
            FrameCount = frameCount;
            // With frameCount 0, Max keeps the upper bound at 0, so the index becomes 0 rather
            // than meeting an inverted range.
            ImpactFrameIndex = Mathf.Clamp(impactFrameIndex, 0, Mathf.Max(0, frameCount - 1));
            Width = width;
            Height = height;
            // A floor of 1 fps keeps the seconds-from-impact divisions below finite.
            CaptureFps = Mathf.Max(1f, captureFps);
            Meta = meta ?? new KillEventMetadata();
        }

        public float NormalizedImpactPosition
        {
            // Example: impact index 45 of 61 frames gives 45/60 = 0.75. With zero or one frame the
            // value falls back to 0.8.
            get => FrameCount > 1
                ? Mathf.Clamp01((float)ImpactFrameIndex / (FrameCount - 1))
                : 0.8f;
        }

        public float EvaluatePlaybackSpeed(float cursorFrame, PlaybackSpeedMode mode)
        {
            // Fixed modes ignore the cursor, while AutoRamp and unknown values fall through to the
            // impact-based curve.
            switch (mode)
            {
                case PlaybackSpeedMode.Quarter: return 0.25f;
                case PlaybackSpeedMode.Half: return 0.50f;
                case PlaybackSpeedMode.Normal: return 1.00f;
                case PlaybackSpeedMode.AutoRamp:
                default: break;
            }

            if (Meta.IsManualClip) return 0.75f;

            // The cursor counts stored frames, so at 30 fps a cursor 30 frames before impact is
            // -1.0 s and plays at normal speed.
            float secondsFromImpact = (cursorFrame - ImpactFrameIndex) / CaptureFps;

            // well before impact: normal speed
            if (secondsFromImpact < -0.85f) return 1.0f;
            // lead-up: gentle slowdown entering the slam
            if (secondsFromImpact < -0.45f)
            {
                // This maps -0.85..-0.45 s onto 0..1. For example, -0.65 s gives t = 0.5, the
                // eased value is 0.5, and the speed is 0.675.
                float t = (secondsFromImpact + 0.85f) / 0.40f;
                return Mathf.Lerp(1.0f, 0.35f, SmoothStep(t));
            }
            // contact window: maximum slow-motion
            if (secondsFromImpact <= 0.25f) return 0.35f;
            // impact release
            if (secondsFromImpact <= 0.60f)
            {
                // This maps 0.25..0.60 s onto 0..1, easing from the 0.35 plateau up to the 0.65
                // aftermath speed.
                float t = (secondsFromImpact - 0.25f) / 0.35f;
                return Mathf.Lerp(0.35f, 0.65f, SmoothStep(t));
            }
            // post-impact aftermath
            return 0.65f;
        }

        public bool IsInImpactWindow(float cursorFrame)
        {
            if (Meta.IsManualClip) return false;
            float secondsFromImpact = (cursorFrame - ImpactFrameIndex) / CaptureFps;
            // The window starts at -0.5 s, before the 0.35 plateau begins at -0.45 s, and ends
            // just after it at 0.28 s.
            return secondsFromImpact >= -0.5f && secondsFromImpact <= 0.28f;
        }

        public int ComputeGifFrameDelayCentiseconds(int frameIdx, int frameStep, PlaybackSpeedMode speedMode)
        {
            float secondsPerStorageFrame = frameStep / CaptureFps;
            float speed = EvaluatePlaybackSpeed(frameIdx, speedMode);
            // Example: 30 fps with step 2 gives 0.0667 s, which at speed 0.35 becomes 0.19 s, or
            // 19 cs. The result is clamped to 4..24 cs.
            float playbackDuration = secondsPerStorageFrame / Mathf.Max(0.25f, speed);
            return Mathf.Clamp(Mathf.RoundToInt(playbackDuration * 100f), 4, 24);
        }

        private static float SmoothStep(float t)
        {
            t = Mathf.Clamp01(t);
            // This is the Hermite ease 3t²-2t³, which has zero slope at both ends, so each ramp
            // meets the flat segments without a jump.
            return t * t * (3f - 2f * t);
        }
    }
}
