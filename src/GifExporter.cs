/*
 * Turns a recorded clip into a looping animated GIF, or one frame into a PNG, in a clips folder
 * under the BepInEx root. ExportClipToGifCoroutine runs on the main thread. It picks evenly spaced
 * frames, scales each one into a scratch render texture and reads back its RGBA bytes while the
 * recorder's export lock is set. It then hands those arrays to a background thread that calls
 * EncodeGif89a and writes the file. EncodeGif89a builds one shared 256-color palette, precomputes
 * a nearest-color table over all RGB555 values and LZW-compresses each indexed frame, while the
 * coroutine polls for completion and reports through its callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

namespace KillCam
{
    /// <summary>
    /// GIF 89a encoder.
    /// Samples the colors in the clip to build a 256-color median-cut palette,
    /// maps every frame through a 15-bit lookup table and LZW-encodes it
    /// on a background thread to keep the main game thread responsive.
    /// </summary>
    public sealed class GifExporter
    {
        private readonly KillCamConfig _config;
        private readonly FrameBufferRecorder _recorder;

        /// <summary>
        /// Set and cleared only by the coroutine on the main thread; it rejects a second export
        /// while one is running.
        /// </summary>
        private bool _isExporting;
        /// <summary>
        /// These fields are written by the encoder thread and read by the coroutine or UI, hence
        /// volatile. _progress is 0.02 at start, 0.05–0.45 while frames are read back, 0.45–0.99
        /// while encoding, and 1 when finished.
        /// </summary>
        private volatile float _progress;
        private volatile string _completedPath;
        private volatile string _completedError;
        /// <summary>
        /// A long cannot be volatile, so it is written and read through Interlocked to stay atomic
        /// on 32-bit runtimes.
        /// </summary>
        private long _completedBytes;

        public bool IsExporting => _isExporting;
        public float Progress => _progress;
        public string ClipsDirectory { get; }

        public GifExporter(KillCamConfig config, FrameBufferRecorder recorder)
        {
            _config = config;
            _recorder = recorder;
            // The folder is only named here. Every writer calls Directory.CreateDirectory before
            // using it, so it need not exist yet.
            ClipsDirectory = Path.Combine(BepInEx.Paths.BepInExRootPath, "KillCam_Clips");
        }

        public void OpenClipsFolder()
        {
            try
            {
                // Creating the folder first gives the shell something to open on a fresh install.
                // With UseShellExecute the OS opens the directory in its default file browser, and
                // any failure is only logged.
                Directory.CreateDirectory(ClipsDirectory);
                Process.Start(new ProcessStartInfo
                {
                    FileName = ClipsDirectory,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                KillCamPlugin.Log?.LogWarning("Could not open clips folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies one replay frame from the GPU and writes it as a PNG, returning false with a
        /// message instead of throwing. An out-of-range frameIndex is clamped, so -1 picks the
        /// first frame and a large value picks the last.
        /// </summary>
        public bool SaveCurrentFramePng(ReplayClip clip, int frameIndex, out string savedPath, out string error)
        {
            savedPath = null;
            error = null;
            if (clip == null || clip.FrameCount <= 0)
            {
                error = "No active replay frame to save.";
                return false;
            }

            try
            {
                Directory.CreateDirectory(ClipsDirectory);
                int index = Mathf.Clamp(frameIndex, 0, clip.FrameCount - 1);
                RenderTexture rt = clip.Frames[index];
                if (rt == null || !rt.IsCreated())
                {
                    error = "Frame texture unavailable.";
                    return false;
                }

                // ReadPixels reads from whatever RenderTexture is active, so the frame is made
                // active for the read and the previous target is restored afterwards. RGB24 drops
                // alpha.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;

                Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0, false);
                tex.Apply(false, false);
                RenderTexture.active = prev;

                byte[] png = tex.EncodeToPNG();
                UnityEngine.Object.Destroy(tex);

                // The name carries the time to the second plus the clip's tag, so saves made in
                // different seconds get different names.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                savedPath = Path.Combine(ClipsDirectory, "KillCam_" + stamp + "_" + clip.Meta.FileTag + ".png");
                File.WriteAllBytes(savedPath, png);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Export Pipeline
        // ------------------------------------------------------------------

        public IEnumerator ExportClipToGifCoroutine(
            ReplayClip clip,
            PlaybackSpeedMode speedMode,
            Action<string, long> onSuccess,
            Action<string> onError)
        {
            // Both checks run before any state changes, so a rejected call leaves a running export
            // untouched. At least four frames are required.
            if (_isExporting)
            {
                onError?.Invoke("Export already in progress.");
                yield break;
            }
            if (clip == null || clip.FrameCount < 4)
            {
                onError?.Invoke("Clip too short to export.");
                yield break;
            }

            _isExporting = true;
            _progress = 0.02f;
            _completedPath = null;
            _completedError = null;
            _completedBytes = 0;
            // The lock stays set only while the clip's render textures are being read. The finally
            // below clears it before encoding starts.
            _recorder.IsExportLockActive = true;

            // The configured width is clamped to 320–720 and rounded down to even with & ~1, and
            // the height follows the clip's aspect. Example: width 480 on a 768×432 clip gives
            // aspect 1.78 and height 270, which is inside 180–540 and already even.
            int exportW = Mathf.Clamp(_config.GifExportWidth.Value, 320, 720) & ~1;
            float aspect = (float)clip.Width / Math.Max(1, clip.Height);
            int exportH = Mathf.Clamp(Mathf.RoundToInt(exportW / aspect), 180, 540) & ~1;
            int targetFps = Mathf.Clamp(_config.GifExportFps.Value, 8, 24);
            // Stride between sampled frames: a 24 fps capture exported at 12 fps gives step 2,
            // keeping frames 0, 2, 4 and so on. Max keeps step at least 1 when the target exceeds
            // the capture rate.
            int step = Mathf.Max(1, Mathf.RoundToInt(clip.CaptureFps / targetFps));

            List<int> sampledIndices = new List<int>();
            for (int i = 0; i < clip.FrameCount; i += step)
            {
                sampledIndices.Add(i);
            }
            // The last captured frame is appended when the stride skips it, so the GIF always ends
            // on the final moment. With 84 frames and step 2 the list ends 80, 82, 83.
            if (sampledIndices.Count > 0 && sampledIndices[sampledIndices.Count - 1] != clip.FrameCount - 1)
            {
                sampledIndices.Add(clip.FrameCount - 1);
            }

            int frameCount = sampledIndices.Count;
            byte[][] rawRgbaFrames = new byte[frameCount][];
            int[] delaysCs = new int[frameCount];

            RenderTexture scratchRt = null;
            Texture2D scratchTex = null;
            bool captureDone = false;
            try
            {
                scratchRt = new RenderTexture(exportW, exportH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
                scratchRt.Create();
                scratchTex = new Texture2D(exportW, exportH, TextureFormat.RGBA32, false);
                Rect fullRect = new Rect(0, 0, exportW, exportH);

                for (int i = 0; i < frameCount; i++)
                {
                    int srcIdx = sampledIndices[i];
                    RenderTexture srcRt = clip.Frames[srcIdx];

                    if (srcRt == null || !srcRt.IsCreated())
                    {
                        // A missing or released frame repeats the previous frame's bytes, or is
                        // all-zero (black) for the first frame, so every slot holds a full-size
                        // buffer for the encoder.
                        rawRgbaFrames[i] = i > 0 ? rawRgbaFrames[i - 1] : new byte[exportW * exportH * 4];
                    }
                    else
                    {
                        // Blit scales the source to export size. The scratch textures are reused
                        // for every frame, and each frame's bytes are taken out before the next
                        // frame is drawn into them.
                        Graphics.Blit(srcRt, scratchRt);
                        RenderTexture prevActive = RenderTexture.active;
                        RenderTexture.active = scratchRt;
                        scratchTex.ReadPixels(fullRect, 0, 0, false);
                        RenderTexture.active = prevActive;
                        rawRgbaFrames[i] = scratchTex.GetRawTextureData();
                    }

                    // The delay for each sampled frame comes from the clip, given the stride and
                    // speed mode, in hundredths of a second as GIF stores it.
                    delaysCs[i] = clip.ComputeGifFrameDelayCentiseconds(srcIdx, step, speedMode);
                    _progress = 0.05f + 0.40f * ((float)(i + 1) / frameCount);

                    // Yielding after every second frame spreads the GPU readbacks over several
                    // game frames instead of stalling one.
                    if ((i & 1) == 1)
                    {
                        yield return null;
                    }
                }
                captureDone = true;
            }
            finally
            {
                // Runs even if a readback throws, so the scratch GPU resources are freed and the
                // recorder's lock is cleared on every path out of the capture loop. A capture that
                // did not finish also ends the export and reports it, so later exports are not
                // refused.
                if (scratchTex != null)
                {
                    UnityEngine.Object.Destroy(scratchTex);
                }
                if (scratchRt != null)
                {
                    scratchRt.Release();
                    UnityEngine.Object.Destroy(scratchRt);
                }
                _recorder.IsExportLockActive = false;
                if (!captureDone)
                {
                    _isExporting = false;
                    onError?.Invoke("GIF capture was interrupted.");
                }
            }

            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string fileName = "KillCam_" + stamp + "_" + clip.Meta.FileTag + ".gif";
            string targetPath = Path.Combine(ClipsDirectory, fileName);
            bool threadDone = false;

            // The thread gets the captured byte arrays and export size through the closure. It
            // reports back only through the volatile fields and threadDone, and it uses no Unity
            // objects, which may only be touched on the main thread.
            Thread encoderThread = new Thread(() =>
            {
                try
                {
                    Directory.CreateDirectory(ClipsDirectory);
                    byte[] gifBytes = EncodeGif89a(rawRgbaFrames, exportW, exportH, delaysCs,
                        p =>
                        {
                            _progress = 0.45f + 0.54f * p;
                        });

                    // Writing to a .tmp file and then moving it means the target name never holds
                    // a partly written GIF. An existing file is deleted first because File.Move
                    // will not replace one.
                    string tmpPath = targetPath + ".tmp";
                    File.WriteAllBytes(tmpPath, gifBytes);
                    if (File.Exists(targetPath)) File.Delete(targetPath);
                    File.Move(tmpPath, targetPath);
                    Interlocked.Exchange(ref _completedBytes, gifBytes.Length);
                    _completedPath = targetPath;
                }
                catch (Exception ex)
                {
                    _completedError = ex.Message;
                }
                finally
                {
                    threadDone = true;
                }
            });
            // As a background thread it does not keep the process alive if the game exits during
            // an encode.
            encoderThread.IsBackground = true;
            encoderThread.Name = "KillCam-GifEncoder";
            encoderThread.Start();

            // Polls once per game frame until the thread sets threadDone in its finally, which
            // runs on success and on failure.
            while (!threadDone)
            {
                yield return null;
            }

            _progress = 1.0f;
            _isExporting = false;

            // An error message takes precedence; otherwise the path and byte count set by the
            // thread are reported.
            if (!string.IsNullOrEmpty(_completedError))
            {
                onError?.Invoke(_completedError);
            }
            else
            {
                onSuccess?.Invoke(_completedPath, Interlocked.Read(ref _completedBytes));
            }
        }

        /// <summary>
        /// Builds a complete GIF89a file in memory. Frames are width×height RGBA buffers with the
        /// bottom row first, as Unity reads them, and all share one global palette. A missing or
        /// short delay array falls back to 7 centiseconds per frame, and an empty frame list
        /// throws.
        /// </summary>
        public static byte[] EncodeGif89a(
            byte[][] bottomUpRgbaFrames,
            int width,
            int height,
            int[] delaysCentiseconds,
            Action<float> onProgress = null)
        {
            if (bottomUpRgbaFrames == null || bottomUpRgbaFrames.Length == 0)
            {
                throw new ArgumentException("At least one frame is required.");
            }

            // Build a 256-color median-cut palette from 15-bit color samples
            byte[] paletteRgb = BuildMedianCutPalette(bottomUpRgbaFrames, width, height);
            // Stores the palette index for every 15-bit color, so each pixel later costs one table
            // read instead of a 256-entry search.
            byte[] lookup = BuildRgb555Lookup(paletteRgb);

            // The capacity of two bytes per pixel only sets the starting buffer size; the stream
            // grows as needed.
            using (MemoryStream output = new MemoryStream(width * height * 2))
            {
                // Header
                output.Write(Encoding.ASCII.GetBytes("GIF89a"), 0, 6);
                // Logical screen descriptor: canvas size, then a packed byte setting the
                // global-table flag, 8-bit color resolution and a table size of 2^(7+1).
                WriteUInt16(output, (ushort)width);
                WriteUInt16(output, (ushort)height);
                output.WriteByte(0xF7); // Global color table with 256 entries
                // Background color index 0, then pixel aspect ratio 0, meaning no aspect
                // information.
                output.WriteByte(0x00); 
                output.WriteByte(0x00);
                output.Write(paletteRgb, 0, 256 * 3);

                // NETSCAPE2.0 looping application extension (infinite loop)
                output.WriteByte(0x21);
                // Application extension: label 0xFF and an 11-byte identifier. Then comes a 3-byte
                // sub-block with id 1 and loop count 0, meaning repeat forever, closed by a zero
                // terminator.
                output.WriteByte(0xFF);
                output.WriteByte(0x0B);
                output.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"), 0, 11);
                output.WriteByte(0x03);
                output.WriteByte(0x01);
                WriteUInt16(output, 0);
                output.WriteByte(0x00);

                // One index buffer and one encoder are reused for every frame; the encoder resets
                // its state at the start of each Encode call.
                byte[] currentIndices = new byte[width * height];
                GifLzwEncoder lzwEncoder = new GifLzwEncoder();

                for (int fIdx = 0; fIdx < bottomUpRgbaFrames.Length; fIdx++)
                {
                    byte[] rgba = bottomUpRgbaFrames[fIdx];
                    // Delays below 2 centiseconds are raised to 2.
                    int delayCs = delaysCentiseconds != null && fIdx < delaysCentiseconds.Length
                        ? Math.Max(2, delaysCentiseconds[fIdx]) : 7;

                    // Map bottom-up RGBA rows to top-down palette indices
                    int rowStride = width * 4;
                    int dst = 0;
                    // Reading source rows from last to first flips Unity's bottom-up order into
                    // GIF's top-down order. Alpha is ignored and each channel keeps its top 5
                    // bits: (200, 100, 50) becomes (25, 12, 6), key 25·1024 + 12·32 + 6 = 25990.
                    for (int y = height - 1; y >= 0; y--)
                    {
                        int src = y * rowStride;
                        for (int x = 0; x < width; x++)
                        {
                            int r5 = rgba[src] >> 3;
                            int g5 = rgba[src + 1] >> 3;
                            int b5 = rgba[src + 2] >> 3;
                            currentIndices[dst++] = lookup[r5 << 10 | g5 << 5 | b5];
                            src += 4;
                        }
                    }

                    // Graphic Control Extension (GCE)
                    output.WriteByte(0x21);
                    output.WriteByte(0xF9);
                    output.WriteByte(0x04);
                    output.WriteByte(0x04); // Disposal Method 1 (do not dispose), no transparency
                    WriteUInt16(output, (ushort)delayCs);
                    output.WriteByte(0x00); // Transparent index
                    output.WriteByte(0x00); // Block terminator

                    // Image Descriptor
                    output.WriteByte(0x2C);
                    // Each frame sits at 0,0 and covers the whole canvas. Packed byte 0 also means
                    // not interlaced, so rows go out top to bottom as mapped.
                    WriteUInt16(output, 0);
                    WriteUInt16(output, 0);
                    WriteUInt16(output, (ushort)width);
                    WriteUInt16(output, (ushort)height);
                    output.WriteByte(0x00); // No local color table

                    // Minimum code size 8 matches the 256-entry palette.
                    lzwEncoder.Encode(output, currentIndices, 8);

                    if (onProgress != null)
                    {
                        onProgress((float)(fIdx + 1) / bottomUpRgbaFrames.Length);
                    }
                }

                output.WriteByte(0x3B); // GIF trailer
                return output.ToArray();
            }
        }

        /// <summary>
        /// Counts pixels from up to eight evenly spaced frames into a 32768-bin RGB555 histogram.
        /// Median cut then splits the occupied colors into at most 256 boxes, and their weighted
        /// averages become the palette. Unused entries stay 0,0,0.
        /// </summary>
        private static byte[] BuildMedianCutPalette(byte[][] frames, int width, int height)
        {
            int[] hist = new int[32768];
            int samples = Math.Min(frames.Length, 8);
            // The sampling stride aims at about 14000 pixels per frame: 480×270 = 129600 pixels
            // gives skip 9.
            int skip = Math.Max(1, (width * height) / 14000);

            for (int s = 0; s < samples; s++)
            {
                // Spreads the samples from first to last frame; with 30 frames the picks are 0, 4,
                // 8, 12, 16, 20, 24, 29.
                int idx = samples == 1 ? 0 : s * (frames.Length - 1) / (samples - 1);
                byte[] rgba = frames[idx];
                if (rgba == null) continue;
                int pxCount = Math.Min(width * height, rgba.Length / 4);
                for (int p = 0; p < pxCount; p += skip)
                {
                    int off = p * 4;
                    int r5 = rgba[off] >> 3;
                    int g5 = rgba[off + 1] >> 3;
                    int b5 = rgba[off + 2] >> 3;
                    int key = (r5 << 10) | (g5 << 5) | b5;
                    hist[key]++;
                }
            }

            List<ColorBin> bins = new List<ColorBin>(2048);
            for (int k = 0; k < 32768; k++)
            {
                int count = hist[k];
                if (count > 0)
                {
                    // Each non-empty bin becomes one color, its 5-bit values scaled back to 0–255
                    // (31 → 255, 16 → 131), weighted by its pixel count.
                    byte r = (byte)(((k >> 10) & 31) * 255 / 31);
                    byte g = (byte)(((k >> 5) & 31) * 255 / 31);
                    byte b = (byte)((k & 31) * 255 / 31);
                    bins.Add(new ColorBin { R = r, G = g, B = b, Count = count });
                }
            }

            byte[] palette = new byte[256 * 3];
            // With no sampled pixels the palette falls back to a 256-step gray ramp.
            if (bins.Count == 0)
            {
                for (int i = 0; i < 256; i++) { palette[i * 3] = (byte)i; palette[i * 3 + 1] = (byte)i; palette[i * 3 + 2] = (byte)i; }
                return palette;
            }

            List<ColorBox> boxes = new List<ColorBox>(256);
            boxes.Add(new ColorBox(bins, 0, bins.Count));

            // Each pass splits the box whose widest channel range times pixel weight is largest,
            // so large, heavily used color regions get more entries. Single-color boxes cannot
            // split, and the loop ends early when none can.
            while (boxes.Count < 256)
            {
                int splitIndex = -1;
                long maxScore = -1;
                for (int i = 0; i < boxes.Count; i++)
                {
                    if (boxes[i].Length > 1)
                    {
                        long score = (long)boxes[i].MaxRange * boxes[i].TotalWeight;
                        if (score > maxScore)
                        {
                            maxScore = score;
                            splitIndex = i;
                        }
                    }
                }
                if (splitIndex < 0) break;

                ColorBox extracted = boxes[splitIndex];
                // The left half replaces the parent in place and the right half is appended. Both
                // index into the same bins list, which Split sorts only within the parent's range,
                // so other boxes stay valid.
                extracted.Split(bins, out ColorBox left, out ColorBox right);
                boxes[splitIndex] = left;
                boxes.Add(right);
            }

            for (int i = 0; i < boxes.Count && i < 256; i++)
            {
                boxes[i].ComputeAverage(bins, out byte r, out byte g, out byte b);
                palette[i * 3] = r;
                palette[i * 3 + 1] = g;
                palette[i * 3 + 2] = b;
            }

            return palette;
        }

        /// <summary>
        /// For each of the 32768 RGB555 colors, finds the nearest palette entry by squared distance
        /// weighted 3:4:2 for red, green and blue. That is about 8.4 million comparisons, paid on
        /// the calling thread, which during export is the encoder thread.
        /// </summary>
        private static byte[] BuildRgb555Lookup(byte[] paletteRgb)
        {
            byte[] lookup = new byte[32768];
            for (int r5 = 0; r5 < 32; r5++)
            {
                int rActual = r5 * 255 / 31;
                for (int g5 = 0; g5 < 32; g5++)
                {
                    int gActual = g5 * 255 / 31;
                    for (int b5 = 0; b5 < 32; b5++)
                    {
                        int bActual = b5 * 255 / 31;
                        int bestIdx = 0;
                        int bestDist = int.MaxValue;
                        for (int p = 0; p < 256; p++)
                        {
                            int dr = rActual - paletteRgb[p * 3];
                            int dg = gActual - paletteRgb[p * 3 + 1];
                            int db = bActual - paletteRgb[p * 3 + 2];
                            int perceptualDist = dr * dr * 3 + dg * dg * 4 + db * db * 2;
                            if (perceptualDist < bestDist)
                            {
                                bestDist = perceptualDist;
                                bestIdx = p;
                                // An exact match cannot be beaten, so the scan stops. On ties the
                                // earlier entry wins because the test is strict.
                                if (perceptualDist == 0) break;
                            }
                        }
                        lookup[(r5 << 10) | (g5 << 5) | b5] = (byte)bestIdx;
                    }
                }
            }
            return lookup;
        }

        /// <summary>
        /// GIF stores 16-bit fields little-endian, low byte first.
        /// </summary>
        private static void WriteUInt16(Stream s, ushort val)
        {
            s.WriteByte((byte)(val & 0xFF));
            s.WriteByte((byte)((val >> 8) & 0xFF));
        }

        /// <summary>
        /// One occupied RGB555 histogram bin: its expanded color and pixel count.
        /// </summary>
        private struct ColorBin
        {
            public byte R, G, B;
            public int Count;
        }

        /// <summary>
        /// A contiguous slice [Start, Start+Length) of the shared bins list. The constructor sums
        /// its weight and picks its widest channel as the split axis, with ties going to green,
        /// then red.
        /// </summary>
        private sealed class ColorBox
        {
            public int Start;
            public int Length;
            public int TotalWeight;
            public int MaxRange;
            private int _splitAxis;

            public ColorBox(List<ColorBin> list, int start, int length)
            {
                Start = start;
                Length = length;

                int rMin = 255, rMax = 0, gMin = 255, gMax = 0, bMin = 255, bMax = 0;
                TotalWeight = 0;

                for (int i = start; i < start + length; i++)
                {
                    ColorBin cb = list[i];
                    if (cb.R < rMin) rMin = cb.R;
                    if (cb.R > rMax) rMax = cb.R;
                    if (cb.G < gMin) gMin = cb.G;
                    if (cb.G > gMax) gMax = cb.G;
                    if (cb.B < bMin) bMin = cb.B;
                    if (cb.B > bMax) bMax = cb.B;
                    TotalWeight += cb.Count;
                }

                int dr = rMax - rMin;
                int dg = gMax - gMin;
                int db = bMax - bMin;

                if (dg >= dr && dg >= db)
                {
                    MaxRange = dg;
                    _splitAxis = 1;
                }
                else if (dr >= db)
                {
                    MaxRange = dr;
                    _splitAxis = 0;
                }
                else
                {
                    MaxRange = db;
                    _splitAxis = 2;
                }
            }

            public void Split(List<ColorBin> list, out ColorBox left, out ColorBox right)
            {
                int axis = _splitAxis;
                list.Sort(Start, Length, Comparer<ColorBin>.Create((a, b) =>
                {
                    if (axis == 0) return a.R.CompareTo(b.R);
                    if (axis == 1) return a.G.CompareTo(b.G);
                    return a.B.CompareTo(b.B);
                }));

                // Walks the sorted bins until half the weight is reached. splitPoint starts at 1
                // and the loop stops one bin short of the end, so each side keeps at least one
                // bin. Example: counts 5, 1, 1, 1 (total 8, half 4) stop at the first bin, giving
                // 1 and 3 bins.
                int halfWeight = TotalWeight / 2;
                int cumulative = 0;
                int splitPoint = 1;
                for (int i = 0; i < Length - 1; i++)
                {
                    cumulative += list[Start + i].Count;
                    splitPoint = i + 1;
                    if (cumulative >= halfWeight) break;
                }

                left = new ColorBox(list, Start, splitPoint);
                right = new ColorBox(list, Start + splitPoint, Length - splitPoint);
            }

            public void ComputeAverage(List<ColorBin> list, out byte r, out byte g, out byte b)
            {
                long sumR = 0, sumG = 0, sumB = 0, sumW = 0;
                for (int i = Start; i < Start + Length; i++)
                {
                    ColorBin cb = list[i];
                    sumR += (long)cb.R * cb.Count;
                    sumG += (long)cb.G * cb.Count;
                    sumB += (long)cb.B * cb.Count;
                    sumW += cb.Count;
                }

                // A box with no weight gives black instead of dividing by zero.
                if (sumW <= 0)
                {
                    r = g = b = 0;
                    return;
                }
                r = (byte)(sumR / sumW);
                g = (byte)(sumG / sumW);
                b = (byte)(sumB / sumW);
            }
        }

        /// <summary>
        /// Variable-width LZW as GIF requires. An open-addressing hash maps (prefix code, next
        /// pixel) pairs to codes, and codes are packed LSB-first into sub-blocks of up to 255
        /// bytes.
        /// </summary>
        private sealed class GifLzwEncoder
        {
            private const int HashSize = 5003;
            private readonly int[] _hashTable = new int[HashSize];
            private readonly int[] _codeTable = new int[HashSize];
            private readonly byte[] _blockBuf = new byte[256];
            private int _blockCount;
            private int _bitAcc;
            private int _bitCount;

            public void Encode(Stream output, byte[] pixels, int minCodeSize)
            {
                // With minCodeSize 8 the clear code is 256, the end code 257 and the first new
                // code 258, and codes start 9 bits wide.
                int clearCode = 1 << minCodeSize;
                int endCode = clearCode + 1;
                int codeSize = minCodeSize + 1;
                int nextCode = endCode + 1;
                int maxCode = (1 << codeSize) - 1;

                output.WriteByte((byte)minCodeSize);
                _blockCount = 0;
                _bitAcc = 0;
                _bitCount = 0;
                ClearHashTable();
                WriteCode(output, clearCode, codeSize);

                // The pixel array must be non-empty. prefix holds the code for the longest run
                // matched so far.
                int prefix = pixels[0];
                for (int p = 1; p < pixels.Length; p++)
                {
                    int pixel = pixels[p];
                    // The key packs the next pixel above a 12-bit prefix code, which fits because
                    // codes stay below 4096. A -1 in the table marks an empty slot.
                    int key = (pixel << 12) | prefix;
                    int h = (pixel << 4) ^ prefix;
                    if (h >= HashSize) h %= HashSize;

                    bool found = false;
                    if (_hashTable[h] == key)
                    {
                        prefix = _codeTable[h];
                        found = true;
                    }
                    else if (_hashTable[h] >= 0)
                    {
                        // Collisions probe backwards by a fixed stride taken from the first slot,
                        // wrapping at zero, until the key or an empty slot is found. h then points
                        // at the slot to fill.
                        int stride = h == 0 ? 1 : HashSize - h;
                        do
                        {
                            h -= stride;
                            if (h < 0) h += HashSize;
                            if (_hashTable[h] == key)
                            {
                                prefix = _codeTable[h];
                                found = true;
                                break;
                            }
                        } while (_hashTable[h] >= 0);
                    }

                    if (!found)
                    {
                        // The run cannot grow, so its code is emitted and run-plus-pixel gets the
                        // next code. The code width grows when that code no longer fits the
                        // current width.
                        WriteCode(output, prefix, codeSize);
                        if (nextCode < 4096)
                        {
                            if (nextCode > maxCode && codeSize < 12)
                            {
                                codeSize++;
                                maxCode = (1 << codeSize) - 1;
                            }
                            _hashTable[h] = key;
                            _codeTable[h] = nextCode++;
                        }
                        else
                        {
                            // When all 4096 codes are used, a clear code is sent and the
                            // dictionary and code width reset, matching what a decoder does when
                            // it reads that code.
                            WriteCode(output, clearCode, codeSize);
                            ClearHashTable();
                            codeSize = minCodeSize + 1;
                            nextCode = endCode + 1;
                            maxCode = (1 << codeSize) - 1;
                        }
                        prefix = pixel;
                    }
                }

                // Emits the final run and the end code, pads the last partial byte, writes out the
                // pending sub-block and closes the image data with a zero-length block.
                WriteCode(output, prefix, codeSize);
                WriteCode(output, endCode, codeSize);
                FlushBits(output);
                FlushBlock(output);
                output.WriteByte(0x00);
            }

            private void ClearHashTable()
            {
                for (int i = 0; i < HashSize; i++) _hashTable[i] = -1;
            }

            private void WriteCode(Stream output, int code, int bits)
            {
                // New bits go above those already held. Each full byte moves into the block
                // buffer, and a block is written as soon as it reaches 255 bytes, the GIF
                // sub-block limit.
                _bitAcc |= code << _bitCount;
                _bitCount += bits;
                while (_bitCount >= 8)
                {
                    _blockBuf[_blockCount++] = (byte)(_bitAcc & 0xFF);
                    _bitAcc >>= 8;
                    _bitCount -= 8;
                    if (_blockCount == 255) FlushBlock(output);
                }
            }

            private void FlushBits(Stream output)
            {
                if (_bitCount > 0)
                {
                    _blockBuf[_blockCount++] = (byte)(_bitAcc & 0xFF);
                    _bitAcc = 0;
                    _bitCount = 0;
                    if (_blockCount == 255) FlushBlock(output);
                }
            }

            private void FlushBlock(Stream output)
            {
                if (_blockCount > 0)
                {
                    output.WriteByte((byte)_blockCount);
                    output.Write(_blockBuf, 0, _blockCount);
                    _blockCount = 0;
                }
            }
        }
    }
}
