using System.Buffers.Binary;
using ImageMagick;
using PelveNor.Core.Services;
using SkiaSharp;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>
/// One thumbnail per decoder path (Skia, PsdDecoder, ExrDecoder, Magick fallback), each on an
/// image the test draws or writes byte by byte, checked by a known pixel and the reported size.
/// </summary>
public sealed class ThumbnailTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelvenor-thumbs-").FullName;
    private readonly ThumbnailService _service;

    public ThumbnailTests() => _service = new ThumbnailService(Path.Combine(_dir, "cache"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Png_IsFittedInto256_AndReportsOriginalSize()
    {
        var path = Path.Combine(_dir, "leak.png");
        WritePng(path, 600, 300, SKColors.Red, SKColors.Blue);

        var thumb = await AssertThumbnailAsync(path, 600, 300);

        // Fitting keeps the aspect ratio: 600×300 scaled to 256 wide gives 300 × 256 / 600 = 128
        // high.
        Assert.Equal((256, 128), (thumb.Width, thumb.Height));
        // Sampled well away from the seam at x = 128, where resampling blends red into blue.
        AssertColor(new SKColor(255, 0, 0), thumb.GetPixel(20, 64));
        AssertColor(new SKColor(0, 0, 255), thumb.GetPixel(236, 64));
    }

    [Fact]
    public async Task Regenerate_RebuildsTheCachedFile()
    {
        var path = Path.Combine(_dir, "dust.png");
        WritePng(path, 40, 40, SKColors.Red, SKColors.Red);
        await _service.GenerateThumbnailAsync(path);
        // The lime image is written after the first thumbnail, so green at (5, 5) can only come
        // from a rebuild and not from the cached red file.
        WritePng(path, 40, 40, SKColors.Lime, SKColors.Lime);

        var cached = await _service.GenerateThumbnailAsync(path);
        var rebuilt = await _service.RegenerateThumbnailAsync(path);

        Assert.True(rebuilt.IsSuccess, rebuilt.Error);
        // A rebuild overwrites the same cache path instead of adding a new file.
        Assert.Equal(cached.Value!.ThumbnailPath, rebuilt.Value!.ThumbnailPath);
        using var bmp = SKBitmap.Decode(rebuilt.Value.ThumbnailPath);
        AssertColor(new SKColor(0, 255, 0), bmp.GetPixel(5, 5));
    }

    [Fact]
    public void GetThumbnailPath_IsNullForUnreadable()
    {
        var broken = Path.Combine(_dir, "broken.png");
        File.WriteAllText(broken, "not an image");

        Assert.Null(_service.GetThumbnailPath(broken));
    }

    // Left half colour A, right half colour B, column 0 colour C, so the RLE rows hold a literal
    // packet and two repeat packets.
    public static TheoryData<string, bool, int, bool> PsdCases => new()
    {
        { "rgb-raw.psd", false, 3, false },
        { "rgba-rle.psd", false, 4, true },
        { "gray-alpha-rle.psd", false, 2, true },
        { "rgb-rle.psb", true, 3, true },
    };

    [Theory]
    [MemberData(nameof(PsdCases))]
    public async Task Psd_DecodesComposite(string name, bool psb, int channels, bool rle)
    {
        var gray = channels == 2;
        // The last byte is alpha. With three channels it is never written, so the thumbnail should
        // come out opaque.
        byte[] a = gray ? [77, 255] : [200, 100, 50, 255];
        byte[] b = gray ? [180, 255] : [10, 220, 90, 128];
        byte[] c = gray ? [0, 255] : [0, 0, 0, 255];
        const int w = 10, h = 4;
        var planes = new byte[channels][];
        for (var ch = 0; ch < channels; ch++)
        {
            planes[ch] = new byte[w * h];
            for (var i = 0; i < w * h; i++)
            {
                var x = i % w;
                // Column 0 takes c, columns 1–4 take a and columns 5–9 take b, so (2, 1) samples a
                // and (7, 2) samples b.
                planes[ch][i] = (x == 0 ? c : x < w / 2 ? a : b)[ch];
            }
        }
        var path = Path.Combine(_dir, name);
        // Colour mode 1 is grayscale and 3 is RGB in the PSD header.
        File.WriteAllBytes(path, PsdWriter.Write(w, h, gray ? 1 : 3, planes, rle, psb));

        using var thumb = await AssertThumbnailAsync(path, w, h);

        var left = thumb.GetPixel(2, 1);
        var right = thumb.GetPixel(7, 2);
        if (gray)
        {
            AssertColor(new SKColor(77, 77, 77), left);
            AssertColor(new SKColor(180, 180, 180), right);
        }
        else
        {
            AssertColor(new SKColor(200, 100, 50), left);
            AssertColor(new SKColor(10, 220, 90), right);
            // b's alpha of 128 must survive with four channels. With three channels the composite
            // is opaque.
            Assert.InRange(right.Alpha, channels == 4 ? 126 : 255, channels == 4 ? 130 : 255);
        }
    }

    [Fact]
    public async Task Exr_GoesThroughExrDecoder_AndSizeComesFromHeader()
    {
        var path = Path.Combine(_dir, "glow.exr");
        using (var image = new MagickImage(new MagickColor(200, 100, 50), 40, 20))
        {
            image.Format = MagickFormat.Exr;
            image.Write(path);
        }

        using var thumb = await AssertThumbnailAsync(path, 40, 20);

        AssertColor(new SKColor(200, 100, 50), thumb.GetPixel(10, 10));
    }

    [Fact]
    public async Task Tga_FallsBackToMagick()
    {
        // Uncompressed true-colour TGA, 32 bits, top-left origin, pixels stored BGRA.
        const int w = 12, h = 6;
        var bytes = new byte[18 + w * h * 4];
        // TGA image type 2 is uncompressed true-colour.
        bytes[2] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(12), w);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(14), h);
        bytes[16] = 32;
        // 0x28 sets the top-left origin bit (0x20) plus 8 alpha bits (0x08).
        bytes[17] = 0x28;
        for (var i = 0; i < w * h; i++)
            new byte[] { 50, 100, 200, 255 }.CopyTo(bytes, 18 + i * 4);
        var path = Path.Combine(_dir, "paper.tga");
        File.WriteAllBytes(path, bytes);

        // SKCodec cannot read a TGA header; a cache hit gets the size from ImageMagick's ping.
        using var thumb = await AssertThumbnailAsync(path, w, h);

        AssertColor(new SKColor(200, 100, 50), thumb.GetPixel(3, 3));
    }

    /// <summary>
    /// Generates twice (miss, then cache hit), checks the reported original size and returns the
    /// decoded thumbnail.
    /// </summary>
    private async Task<SKBitmap> AssertThumbnailAsync(string path, int width, int height)
    {
        var first = await _service.GenerateThumbnailAsync(path);
        Assert.True(first.IsSuccess, first.Error);
        Assert.Equal((width, height), (first.Value!.Width, first.Value.Height));

        var hit = await _service.GenerateThumbnailAsync(path);
        Assert.Equal(first.Value.ThumbnailPath, hit.Value!.ThumbnailPath);
        Assert.Equal((width, height), (hit.Value.Width, hit.Value.Height));

        // The caller owns the bitmap and disposes it.
        return SKBitmap.Decode(first.Value.ThumbnailPath);
    }

    private static void AssertColor(SKColor expected, SKColor actual)
    {
        // The ±2 allowance absorbs rounding from scaling and from the float EXR round trip.
        Assert.InRange(actual.Red, expected.Red - 2, expected.Red + 2);
        Assert.InRange(actual.Green, expected.Green - 2, expected.Green + 2);
        Assert.InRange(actual.Blue, expected.Blue - 2, expected.Blue + 2);
    }

    private static void WritePng(string path, int width, int height, SKColor left, SKColor right)
    {
        using var bmp = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bmp))
        {
            canvas.Clear(left);
            using var paint = new SKPaint { Color = right };
            // Giving width - width / 2 as the width reaches the right edge even when the width is
            // odd.
            canvas.DrawRect(width / 2, 0, width - width / 2, height, paint);
        }
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }
}

/// <summary>
/// Minimal flattened PSD/PSB: header, empty colour-mode, resource and layer sections, then the
/// composite planes raw or PackBits RLE (every channel's row-count table first, counts 2 bytes in
/// PSD and 4 in PSB).
/// </summary>
internal static class PsdWriter
{
    public static byte[] Write(int width, int height, int colorMode, byte[][] planes, bool rle, bool psb)
    {
        var ms = new MemoryStream();
        void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
        // Big-endian, high 16 bits first, as the PSD format requires.
        void U32(long v) { U16((int)(v >> 16) & 0xFFFF); U16((int)v & 0xFFFF); }

        ms.Write("8BPS"u8);
        // Version 1 marks PSD and 2 marks PSB.
        U16(psb ? 2 : 1);
        // Six reserved bytes, which must be zero.
        ms.Write(new byte[6]);
        U16(planes.Length);
        U32(height);
        U32(width);
        U16(8);
        U16(colorMode);
        U32(0); // colour mode data
        U32(0); // image resources
        // In PSB the layer-and-mask length is 8 bytes, so its zero high half goes first.
        if (psb) U32(0);
        U32(0); // layer and mask info: 8 bytes in PSB
        // Compression 0 is raw and 1 is PackBits RLE.
        U16(rle ? 1 : 0);

        if (!rle)
        {
            foreach (var plane in planes) ms.Write(plane);
            return ms.ToArray();
        }

        // Rows are ordered channel by channel. The whole count table must come before any row
        // data.
        var rows = planes
            .SelectMany(p => Enumerable.Range(0, height).Select(y => PackBits(p.AsSpan(y * width, width))))
            .ToList();
        foreach (var row in rows)
            if (psb) U32(row.Length); else U16(row.Length);
        foreach (var row in rows) ms.Write(row);
        return ms.ToArray();
    }

    private static byte[] PackBits(ReadOnlySpan<byte> row)
    {
        var output = new List<byte>();
        var i = 0;
        while (i < row.Length)
        {
            var run = 1;
            while (i + run < row.Length && run < 128 && row[i + run] == row[i]) run++;
            if (run > 1)
            {
                // A header of -1 to -127 repeats the next byte 2 to 128 times.
                output.Add((byte)(sbyte)(1 - run));
                output.Add(row[i]);
                i += run;
                continue;
            }
            var start = i;
            while (i < row.Length && i - start < 128 && (i + 1 >= row.Length || row[i + 1] != row[i])) i++;
            output.Add((byte)(i - start - 1));
            for (var j = start; j < i; j++) output.Add(row[j]);
        }
        return output.ToArray();
    }
}
