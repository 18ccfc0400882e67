using SkiaSharp;

namespace PelveNor.Core.Services;

/// <summary>
/// Lightweight pure-C# PSD decoder for RGB/RGBA/Grayscale images (no layers).
/// Returns an SKBitmap containing the flattened composite image.
/// Supports PSD versions 1 (PSD) and 2 (PSB >2GB).
/// Only decodes the first/composite result — layers are not expanded.
/// </summary>
internal static class PsdDecoder
{
    /// <summary>
    /// Returns null on any malformed, truncated or unsupported input instead of throwing; the catch
    /// below turns read errors into null too.
    /// </summary>
    internal static SKBitmap? Decode(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            using var reader = new BinaryReader(stream);

            // 1. File header signature: "8BPS"
            var sig = reader.ReadBytes(4);
            // ReadBytes returns fewer bytes at end of file, so the length check guards the
            // indexing on a short file.
            if (sig.Length < 4 || sig[0] != '8' || sig[1] != 'B' || sig[2] != 'P' || sig[3] != 'S') return null;

            // 2. Version
            var version = ReadUInt16BE(reader);
            if (version != 1 && version != 2) return null;

            // 3. Skip reserved 6 bytes
            reader.ReadBytes(6);

            // 4. Channels
            var channels = (int)ReadUInt16BE(reader);

            // 5. Height
            var height = (int)ReadUInt32BE(reader);

            // 6. Width
            var width = (int)ReadUInt32BE(reader);

            // 7. Depth
            var depth = (int)ReadUInt16BE(reader);

            // 8. Color mode: 3 = RGB, 1 = Grayscale
            var colorMode = (int)ReadUInt16BE(reader);

            // Only 8 bits per channel is handled; 16- and 32-bit files fall back to null rather
            // than being misread.
            if (depth != 8) return null;            // Only 8-bit depth supported
            // Width and height are read as unsigned and cast to int, so a value above int.MaxValue
            // turns negative and is rejected here. The 30000 cap keeps w * h within int range.
            if (height <= 0 || width <= 0 || height > 30000 || width > 30000) return null;

            // 9. Color Mode Data section
            var colorModeDataLen = ReadUInt32BE(reader);
            // Each section is skipped by its own length prefix, so these three skips must stay in
            // file order before the composite data.
            stream.Seek(colorModeDataLen, SeekOrigin.Current);

            // 10. Image Resources section
            var imageResourcesLen = ReadUInt32BE(reader);
            stream.Seek(imageResourcesLen, SeekOrigin.Current);

            // 11. Layer and Mask Information — skip
            if (version == 1)
            {
                var layerMaskInfoLen = ReadUInt32BE(reader);
                stream.Seek(layerMaskInfoLen, SeekOrigin.Current);
            }
            else
            {
                // PSB: layer + mask info is 64-bit
                var layerMaskInfoLen = ReadUInt64BE(reader);
                // PSB stores this section length in 8 bytes rather than 4; reading 4 here would
                // misalign every later read.
                stream.Seek((long)layerMaskInfoLen, SeekOrigin.Current);
            }

            // 12. Composite image data: compression (2 bytes)
            var compression = ReadUInt16BE(reader);

            // Channels beyond those used are left unread; the composite planes follow directly.
            // RLE is the exception: the row-count tables of every stored channel come before any
            // data, so the reader is told the stored channel count as well.
            var isPsb = version == 2;
            if (colorMode == 3 && (channels == 3 || channels == 4))
                return DecodeRgb(reader, width, height, channels, compression, isPsb);
            if (colorMode == 1 && channels >= 1)
                return DecodeGrayscale(reader, width, height, channels, compression, isPsb);

            return null; // Unsupported color mode
        }
        catch
        {
            return null;
        }
    }

    private static SKBitmap? DecodeRgb(BinaryReader reader, int w, int h, int channels, int compression, bool isPsb)
    {
        // For example, 256 x 128 gives 32768 bytes per plane and 131072 bytes in the output
        // bitmap.
        var planeSize = w * h;
        var effectiveChannels = Math.Min(channels, 4);
        byte[][]? planes;

        if (compression == 0)
        {
            planes = ReadRawPlanes(reader, effectiveChannels, planeSize);
        }
        else if (compression == 1)
        {
            planes = ReadRlePlanes(reader, effectiveChannels, channels, planeSize, h, isPsb);
        }
        else
        {
            // Compression values other than 0 and 1 make the decoder return null.
            return null; // ZIP compression not supported
        }

        // A truncated plane makes the read return null, so no partial image is returned.
        if (planes == null) return null;

        var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var ptr = bmp.GetPixels();

        unsafe
        {
            var pixels = (byte*)ptr.ToPointer();
            for (var i = 0; i < planeSize; i++)
            {
                pixels[i * 4 + 0] = planes[0][i]; // R
                pixels[i * 4 + 1] = planes[1][i]; // G
                pixels[i * 4 + 2] = planes[2][i]; // B
                // With three channels, alpha is set fully opaque; with four, the fourth plane is
                // used as straight alpha, matching Unpremul.
                pixels[i * 4 + 3] = effectiveChannels >= 4 ? planes[3][i] : (byte)0xFF; // A
            }
        }
        return bmp;
    }

    private static SKBitmap? DecodeGrayscale(BinaryReader reader, int w, int h, int channels, int compression, bool isPsb)
    {
        var planeSize = w * h;
        byte[][]? planes;

        if (compression == 0)
        {
            planes = ReadRawPlanes(reader, 1, planeSize);
        }
        else if (compression == 1)
        {
            planes = ReadRlePlanes(reader, 1, channels, planeSize, h, isPsb);
        }
        else
        {
            return null;
        }

        if (planes == null) return null;

        var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var ptr = bmp.GetPixels();

        unsafe
        {
            var pixels = (byte*)ptr.ToPointer();
            for (var i = 0; i < planeSize; i++)
            {
                var v = planes[0][i];
                pixels[i * 4 + 0] = v;
                pixels[i * 4 + 1] = v;
                pixels[i * 4 + 2] = v;
                pixels[i * 4 + 3] = 0xFF;
            }
        }
        return bmp;
    }

    private static byte[][]? ReadRawPlanes(BinaryReader reader, int planeCount, int planeSize)
    {
        // Raw: sequential channel planes (compression = 0)
        var result = new byte[planeCount][];
        for (var c = 0; c < planeCount; c++)
        {
            result[c] = reader.ReadBytes(planeSize);
            // A short read means the file ended early, so the whole decode fails.
            if (result[c].Length < planeSize) return null;
        }
        return result;
    }

    private static byte[][]? ReadRlePlanes(BinaryReader reader, int planeCount, int storedChannels, int planeSize, int height, bool isPsb)
    {
        // RLE: byte counts first (2 bytes per scanline per channel), then RLE-encoded data
        // PSB widens each count to 4 bytes.
        var scanlineCounts = new int[storedChannels * height];
        // All counts for every channel come first, ordered by channel and then by row, before any
        // encoded data.
        for (var i = 0; i < scanlineCounts.Length; i++)
            scanlineCounts[i] = isPsb ? (int)ReadUInt32BE(reader) : ReadUInt16BE(reader);

        var result = new byte[planeCount][];

        for (var plane = 0; plane < planeCount; plane++)
        {
            var planeData = new byte[planeSize];
            var dest = 0;

            for (var row = 0; row < height; row++)
            {
                var scanByteCount = scanlineCounts[plane * height + row];
                var encoded = reader.ReadBytes(scanByteCount);
                // A row that ends early makes the whole read return null, but bytes that overrun a
                // row are clipped only at the plane end, not the row end.
                if (encoded.Length < scanByteCount) return null;

                var idx = 0;
                while (idx < encoded.Length && dest < planeSize)
                {
                    var n = (sbyte)encoded[idx++];
                    if (n >= 0)
                    {
                        // Literal: read (n+1) bytes as-is
                        var count = n + 1;
                        for (var j = 0; j < count && idx < encoded.Length && dest < planeSize; j++)
                            planeData[dest++] = encoded[idx++];
                    }
                    else if (n > -128)
                    {
                        // Repeat: repeat next byte (-n+1) times
                        var count = -n + 1;
                        // A repeat header at the end of a row with no value byte writes zeros.
                        var val = idx < encoded.Length ? encoded[idx++] : (byte)0;
                        for (var j = 0; j < count && dest < planeSize; j++)
                            planeData[dest++] = val;
                    }
                    // n == -128 is noop (skip)
                }
            }

            result[plane] = planeData;
        }

        return result;
    }

    /// <summary>
    /// The format stores integers big-endian, so BinaryReader's little-endian reads cannot be used.
    /// Past the end of file the short array throws, which Decode catches.
    /// </summary>
    private static ushort ReadUInt16BE(BinaryReader r)
    {
        var b = r.ReadBytes(2);
        return (ushort)((b[0] << 8) | b[1]);
    }

    private static uint ReadUInt32BE(BinaryReader r)
    {
        var b = r.ReadBytes(4);
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private static ulong ReadUInt64BE(BinaryReader r)
    {
        var b = r.ReadBytes(8);
        return ((ulong)b[0] << 56) | ((ulong)b[1] << 48) | ((ulong)b[2] << 40) | ((ulong)b[3] << 32)
             | ((ulong)b[4] << 24) | ((ulong)b[5] << 16) | ((ulong)b[6] << 8) | b[7];
    }
}
