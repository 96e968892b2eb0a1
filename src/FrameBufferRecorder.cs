/*
 * Records the game camera into a fixed-size ring of render textures and freezes that history into
 * a replay clip on a knockout. A tap component on the camera forwards each rendered image to
 * OnCameraRendered, which throttles to the configured rate and blits into the live ring.
 * CaptureAndSwapClip swaps the live and frozen rings, so captured frames stay untouched while
 * recording continues. While the export lock is set, the frozen ring is neither swapped nor
 * reallocated.
 */
using System;
using UnityEngine;

namespace KillCam
{
    public sealed class KillCamCameraTap : MonoBehaviour
    {
        internal FrameBufferRecorder Recorder;

        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            // The image is passed through first so the screen still renders. Recorder exceptions
            // are swallowed so they never interrupt rendering.
            Graphics.Blit(source, destination);
            if (Recorder != null)
            {
                try { Recorder.OnCameraRendered(source); }
                catch { }
            }
        }
    }

    public sealed class FrameBufferRecorder
    {
        private sealed class RingBuffer
        {
            /// <summary>
            /// Slots and Timestamps are parallel arrays. WriteIndex is the next slot to overwrite,
            /// and Count stops growing at Capacity.
            /// </summary>
            public RenderTexture[] Slots;
            public float[] Timestamps;
            public int Capacity;
            public int WriteIndex;
            public int Count;
            public int Width;
            public int Height;

            public void Allocate(int capacity, int width, int height)
            {
                Release();
                // At least 8 slots are used, and every texture is created up front.
                Capacity = Math.Max(8, capacity);
                Width = width;
                Height = height;
                Slots = new RenderTexture[Capacity];
                Timestamps = new float[Capacity];
                WriteIndex = 0;
                Count = 0;
                for (int i = 0; i < Capacity; i++)
                {
                    var rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                    rt.filterMode = FilterMode.Bilinear;
                    rt.wrapMode = TextureWrapMode.Clamp;
                    rt.useMipMap = false;
                    rt.autoGenerateMips = false;
                    rt.antiAliasing = 1;
                    rt.name = $"KillCam_Slot_{i}";
                    rt.Create();
                    Slots[i] = rt;
                }
            }

            /// <summary>
            /// Only the counters are reset, and the existing textures are simply overwritten later.
            /// </summary>
            public void Clear()
            {
                WriteIndex = 0;
                Count = 0;
            }

            public void Release()
            {
                if (Slots != null)
                {
                    for (int i = 0; i < Slots.Length; i++)
                    {
                        if (Slots[i] != null)
                        {
                            Slots[i].Release();
                            UnityEngine.Object.Destroy(Slots[i]);
                            Slots[i] = null;
                        }
                    }
                }
                Slots = null;
                Timestamps = null;
                Capacity = 0;
                WriteIndex = 0;
                Count = 0;
            }
        }

        private readonly KillCamConfig _config;
        private Camera _attachedCamera;
        private KillCamCameraTap _tap;
        private bool _isRecordingAllowed;
        private bool _isFrozenLockedByExport;
        private RingBuffer _live = new RingBuffer();
        private RingBuffer _frozen = new RingBuffer();
        private float _captureInterval = 1f / 24f;
        private float _lastCaptureUnscaledTime;
        private int _configuredHeight;
        private int _configuredFps;
        private float _configuredDuration;
        private int _lastSourceWidth;
        private int _lastSourceHeight;

        public bool HasAllocatedBuffers { get { return _live.Slots != null && _live.Capacity > 0; } }
        public int LiveFrameCount { get { return _live.Count; } }
        public float CaptureFps { get { return _configuredFps > 0 ? _configuredFps : 24f; } }
        public bool IsExportLockActive { get { return _isFrozenLockedByExport; } set { _isFrozenLockedByExport = value; } }

        public FrameBufferRecorder(KillCamConfig config)
        {
            _config = config;
        }

        public void SetRecordingActive(bool active)
        {
            _isRecordingAllowed = active;
        }

        public void ClearLiveBuffer()
        {
            _live.Clear();
        }

        public void EnsureCameraAttached()
        {
            Camera cam = null;
            try
            {
                // The game's camera wrapper is preferred, with Camera.main as the fallback if it
                // is missing or throws.
                if (MainCam.instance != null && MainCam.instance.cam != null)
                    cam = MainCam.instance.cam;
            }
            catch { }
            if (cam == null) cam = Camera.main;
            if (cam == null || !cam.isActiveAndEnabled) return;
            // Retapping removes the old tap first, so only one camera ever feeds the recorder.
            if (_attachedCamera == cam && _tap != null) return;

            DetachCamera();
            _attachedCamera = cam;
            _tap = cam.gameObject.GetComponent<KillCamCameraTap>() ?? cam.gameObject.AddComponent<KillCamCameraTap>();
            _tap.Recorder = this;
        }

        public void DetachCamera()
        {
            if (_tap != null)
            {
                _tap.Recorder = null;
                UnityEngine.Object.Destroy(_tap);
                _tap = null;
            }
            _attachedCamera = null;
        }

        internal void OnCameraRendered(RenderTexture source)
        {
            if (!_isRecordingAllowed || source == null || !_config.Enabled.Value) return;
            float now = Time.unscaledTime;
            // The 0.92 factor lets a slightly early frame still be captured. At 24 fps, the 0.0417
            // s interval becomes a threshold of about 0.0383 s.
            if (now - _lastCaptureUnscaledTime < _captureInterval * 0.92f) return;

            // A resolution or config change reallocates the live ring before anything is written
            // into it.
            EnsureBuffersMatchSettings(source.width, source.height);
            if (_live.Slots == null || _live.Capacity == 0) return;

            RenderTexture dest = _live.Slots[_live.WriteIndex];
            if (dest == null || !dest.IsCreated()) return;

            Graphics.Blit(source, dest);
            _live.Timestamps[_live.WriteIndex] = now;
            _live.WriteIndex = (_live.WriteIndex + 1) % _live.Capacity;
            if (_live.Count < _live.Capacity) _live.Count++;
            _lastCaptureUnscaledTime = now;
        }

        public ReplayClip CaptureAndSwapClip(KillEventMetadata meta, float impactRealtime)
        {
            if (_isFrozenLockedByExport) return null;
            // Fewer than 6 frames is too short for a clip, so nothing is swapped.
            if (_live.Slots == null || _live.Count < 6) return null;

            // The filled ring becomes frozen and its textures are handed out by reference. The old
            // frozen ring becomes live, and it is reallocated only if its size differs.
            RingBuffer swap = _live;
            _live = _frozen;
            _frozen = swap;

            if (_live.Slots == null || _live.Capacity != _frozen.Capacity || _live.Width != _frozen.Width || _live.Height != _frozen.Height)
            {
                _live.Allocate(_frozen.Capacity, _frozen.Width, _frozen.Height);
            }
            else
            {
                _live.Clear();
            }

            int frameCount = _frozen.Count;
            var frames = new RenderTexture[frameCount];
            var ts = new float[frameCount];
            // When the ring is full, WriteIndex points at the oldest frame, and otherwise frames
            // start at 0. For example, with capacity 8, a full ring and WriteIndex 3, the order is
            // 3,4,5,6,7,0,1,2.
            int oldest = frameCount == _frozen.Capacity ? _frozen.WriteIndex : 0;

            // Picks the frame whose timestamp is nearest the impact time, defaulting to the newest
            // frame.
            int impactIndex = frameCount - 1;
            float bestDelta = float.MaxValue;
            for (int i = 0; i < frameCount; i++)
            {
                int idx = (oldest + i) % _frozen.Capacity;
                frames[i] = _frozen.Slots[idx];
                ts[i] = _frozen.Timestamps[idx];
                float delta = Mathf.Abs(ts[i] - impactRealtime);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    impactIndex = i;
                }
            }

            float fps = CaptureFps;
            // The playback rate is measured when the clip spans more than 0.25 s. For example, 49
            // frames over 2 s give 48 / 2 = 24 fps, clamped to 8–60.
            if (frameCount >= 4)
            {
                float span = ts[frameCount - 1] - ts[0];
                if (span > 0.25f)
                    fps = Mathf.Clamp((frameCount - 1) / span, 8f, 60f);
            }

            return new ReplayClip(frames, ts, frameCount, impactIndex, _frozen.Width, _frozen.Height, fps, meta);
        }

        public void ApplySettingsIfChanged()
        {
            // This needs a source size from an earlier capture.
            if (_lastSourceWidth <= 0 || _lastSourceHeight <= 0) return;
            if (_isFrozenLockedByExport) return;
            EnsureBuffersMatchSettings(_lastSourceWidth, _lastSourceHeight);
        }

        private void EnsureBuffersMatchSettings(int srcWidth, int srcHeight)
        {
            if (srcWidth <= 0 || srcHeight <= 0) return;
            int desiredHeight;
            int desiredFps;
            _config.GetRecordingSpec(out desiredHeight, out desiredFps);
            float desiredDuration = Mathf.Clamp(_config.ClipDurationSeconds.Value, 2f, 6f);
            // For example, a 1920×1080 source at a desired height of 360 gives width 640, clamped
            // to 320–1280 and made even. At 4 s and 24 fps the capacity is 96, clamped to 24–180.
            float aspect = Mathf.Clamp(srcWidth / (float)srcHeight, 1f, 2.8f);
            int desiredWidth = Mathf.Clamp(Mathf.RoundToInt(desiredHeight * aspect), 320, 1280);
            desiredWidth &= ~1;
            int evenHeight = desiredHeight & ~1;
            int desiredCapacity = Mathf.Clamp(Mathf.RoundToInt(desiredDuration * desiredFps), 24, 180);

            // Comparing against the last applied settings catches config changes even when the
            // buffer size stays the same.
            bool dirty = _live.Slots == null
                || _live.Width != desiredWidth
                || _live.Height != evenHeight
                || _live.Capacity != desiredCapacity
                || _configuredHeight != desiredHeight
                || _configuredFps != desiredFps
                || Mathf.Abs(_configuredDuration - desiredDuration) > 0.05f;

            _lastSourceWidth = srcWidth;
            _lastSourceHeight = srcHeight;
            _configuredHeight = desiredHeight;
            _configuredFps = desiredFps;
            _configuredDuration = desiredDuration;
            // Rates below 10 still capture at 10 fps, so the interval is at most 0.1 s.
            _captureInterval = 1f / Mathf.Max(10, desiredFps);

            if (!dirty) return;
            _live.Allocate(desiredCapacity, desiredWidth, evenHeight);
            // Both rings get equal sizes so that later swaps need no reallocation.
            if (!_isFrozenLockedByExport)
                _frozen.Allocate(desiredCapacity, desiredWidth, evenHeight);
        }

        public void Dispose()
        {
            // Detaching first stops the tap from calling into the recorder before its textures are
            // released.
            DetachCamera();
            _live.Release();
            _frozen.Release();
        }
    }
}
