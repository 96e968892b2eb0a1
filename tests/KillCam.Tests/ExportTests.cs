/*
 * Check KillCam's exports end to end: a looping GIF of a kill, a PNG of an instant clip, the
 * picture-in-picture instant clip that blocks a second export, and the GIF encoder on its own.
 * Saved files are decoded with StbImageSharp, and single pixels are compared with the expected
 * sprite colours through Near.
 */
using KillCam;
using StbImageSharp;

namespace KillCam.Tests;

public class ExportTests
{
    private static readonly byte[] Orange = { 255, 153, 46 }, Blue = { 61, 171, 255 };

    /// <summary>The decoder hands out one frame object again and again, so each is copied.</summary>
    private static List<(int Width, int Height, byte[] Data, int DelayInMs)> Decode(byte[] gif) =>
        ImageResult.AnimatedGifFramesFromStream(new MemoryStream(gif), ColorComponents.RedGreenBlueAlpha)
            .Select(f => (f.Width, f.Height, f.Data.ToArray(), f.DelayInMs)).ToList();

    private static bool Near(byte[] rgba, int width, int x, int y, byte[] rgb)
    {
        // Decoded data is RGBA, top row first, and each of R, G and B may differ by up to 12. For
        // x 172, y 135 in a 480-wide frame, the pixel starts at byte (135 * 480 + 172) * 4 =
        // 259888.
        int o = (y * width + x) * 4;
        return Enumerable.Range(0, 3).All(c => Math.Abs(rgba[o + c] - rgb[c]) <= 12);
    }

    [Fact]
    public void GifExportWritesALoopingAnimationOfTheKillWithSlowFramesAtTheImpact()
    {
        using var host = new HostSession();
        host.Do("frames 30", "start", "battle", "frames 120", "hit 1 2 100", "frames 40", "key F8", "frames 1");
        Assert.Contains(host.Screen, l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^Button .* GIF \d+%$"));
        Assert.True(host.WaitFor("— ready to share!"));
        Assert.Matches(@"Saved GIF \(\d+ KB\) — ready to share!", host.ScreenText);

        // Single also proves the export wrote exactly one file.
        string gif = Directory.GetFiles(host.ClipsDir).Single();
        Assert.Matches(@"KillCam_\d{8}_\d{6}_killcam\.gif$", gif);
        byte[] bytes = File.ReadAllBytes(gif);
        Assert.Contains("NETSCAPE2.0", System.Text.Encoding.ASCII.GetString(bytes));
        var frames = Decode(bytes);
        Assert.True(frames.Count > 10);
        Assert.All(frames, f => Assert.Equal((480, 270), (f.Width, f.Height)));
        Assert.True(Near(frames[0].Data, 480, 172, 135, Orange) && Near(frames[0].Data, 480, 307, 135, Blue));
        // The first frame holds both colours; in the last, blue is gone from (307, 135) while
        // orange remains at (172, 135).
        Assert.True(Near(frames[^1].Data, 480, 172, 135, Orange) && !Near(frames[^1].Data, 480, 307, 135, Blue));
        // A delay longer than the first frame's shows slowed frames at the impact.
        Assert.True(frames.Max(f => f.DelayInMs) > frames[0].DelayInMs);

        host.Do(host.ClickOn("OPEN FOLDER"), "frames 1");
        Assert.True(host.WaitFor("[xdg-open] " + host.ClipsDir));
    }

    [Fact]
    public void PngExportSavesTheFrameUnderTheCursorRightWayUp()
    {
        using var host = new HostSession();
        host.Do("move 1 -10 10", "frames 200", "key F10", "frames 2", "frames 10");
        Assert.Contains("Label (224.8, 57.2, 752.4, 34) INSTANT CLIP", host.ScreenText);
        host.Do(host.ClickOn("PNG"), "frames 1");
        Assert.Contains("Saved PNG frame to KillCam_Clips/", host.ScreenText);
        string png = Directory.GetFiles(host.ClipsDir).Single();
        Assert.Matches(@"KillCam_\d{8}_\d{6}_clip\.png$", png);
        ImageResult image = ImageResult.FromMemory(File.ReadAllBytes(png), ColorComponents.RedGreenBlueAlpha);
        Assert.Equal((768, 432), (image.Width, image.Height));
        Assert.True(Near(image.Data, 768, 276, 108, Orange));
        // Row 324 is about row 108 mirrored in a 432-row picture, so orange there would mean the
        // PNG was written upside down.
        Assert.False(Near(image.Data, 768, 276, 324, Orange));
    }

    [Fact]
    public void InstantClipsOpenInPipDuringAFightAndWaitForAnExport()
    {
        using var host = new HostSession();
        host.Do("frames 30", "battle", "frames 120", "key F10", "frames 2");
        Assert.Contains("Captured instant highlight clip!", host.ScreenText);
        Assert.Matches(@"Label \(898, 17, 262, 26\) INSTANT CLIP  // \d\d:\d\d:\d\d", host.ScreenText);
        // F8 starts a GIF export of the clip; the F10 pressed while it runs is refused with a wait
        // message.
        host.Do("key F8", "frames 1", "key F10", "frames 1");
        Assert.Contains("Wait for current GIF export to finish.", host.ScreenText);
        Assert.True(host.WaitFor("— ready to share!"));
        Assert.Matches(@"KillCam_\d{8}_\d{6}_clip\.gif$", Directory.GetFiles(host.ClipsDir).Single());
    }

    [Fact]
    public void EncoderOutputDecodesBackToItsFrames()
    {
        const int w = 160, h = 120;
        byte[][] palette = { new byte[] { 0, 0, 0 }, new byte[] { 255, 0, 0 }, new byte[] { 0, 255, 0 }, new byte[] { 0, 0, 255 }, new byte[] { 255, 255, 255 }, new byte[] { 255, 255, 0 } };
        // A fixed seed gives the same random frames on every run.
        var random = new Random(7);
        byte[][] frames = Enumerable.Range(0, 3).Select(_ =>
        {
            var rgba = new byte[w * h * 4];
            for (int p = 0; p < w * h; p++)
            {
                palette[random.Next(palette.Length)].CopyTo(rgba, p * 4);
                rgba[p * 4 + 3] = 255;
            }
            return rgba;
        }).ToArray();

        byte[] gif = GifExporter.EncodeGif89a(frames, w, h, new[] { 5, 10, 20 });

        var decoded = Decode(gif);
        // Delays are given in hundredths of a second, GIF's unit, so 5, 10 and 20 decode as 50,
        // 100 and 200 ms.
        Assert.Equal(new[] { 50, 100, 200 }, decoded.Select(f => f.DelayInMs));
        for (int i = 0; i < 3; i++)
        {
            // With h = 120, decoded row 0 is compared with source row 119, and row 119 with row 0.
            for (int y = 0; y < h; y++)
            {
                // The encoder takes rows bottom-up and writes them top-down.
                Assert.Equal(frames[i].AsSpan((h - 1 - y) * w * 4, w * 4).ToArray(), decoded[i].Data.AsSpan(y * w * 4, w * 4).ToArray());
            }
        }
    }
}
