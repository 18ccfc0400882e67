using System.Text;
using SkiaSharp;

namespace PelveNor.Core.Services;

/// <summary>
/// OpenEXR images. Magick.NET reads EXR (half and float channels, every compression), so the
/// pixels come through ThumbnailService's Magick path; the values are taken as ImageMagick gives
/// them, with no tone mapping. The size is read from the header alone, so that a thumbnail cache
/// hit does not decode the whole image.
/// </summary>
internal static class ExrDecoder
{
    // Bytes 76 2F 31 01 read as a little-endian int; every EXR integer is little-endian, which
    // BinaryReader matches.
    private const int Magic = 20000630;

    internal static SKBitmap? Decode(string filePath) => ThumbnailService.MagickFallbackDecode(filePath);

    /// <summary>
    /// (0, 0) when the file is not EXR or its header has no dataWindow.
    /// </summary>
    internal static (int w, int h) ReadDimensions(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            using var reader = new BinaryReader(stream);
            if (reader.ReadInt32() != Magic) return (0, 0);
            reader.ReadInt32(); // version and flags

            // The header is a list of attributes (name, type, byte size, value) ended by an empty
            // name. dataWindow holds the inclusive pixel bounds xMin, yMin, xMax, yMax.
            while (true)
            {
                var name = ReadName(reader);
                if (name.Length == 0) return (0, 0);
                var type = ReadName(reader);
                var size = reader.ReadInt32();
                if (name == "dataWindow" && type == "box2i" && size == 16)
                {
                    var xMin = reader.ReadInt32();
                    var yMin = reader.ReadInt32();
                    var xMax = reader.ReadInt32();
                    var yMax = reader.ReadInt32();
                    return (xMax - xMin + 1, yMax - yMin + 1);
                }
                stream.Seek(size, SeekOrigin.Current);
            }
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// A zero-terminated name; EXR caps names at 255 bytes, so a longer run means a corrupt
    /// header and ends the read.
    /// </summary>
    private static string ReadName(BinaryReader reader)
    {
        var bytes = new List<byte>();
        for (var b = reader.ReadByte(); b != 0; b = reader.ReadByte())
        {
            if (bytes.Count == 255) throw new InvalidDataException("EXR attribute name too long");
            bytes.Add(b);
        }
        return Encoding.ASCII.GetString(bytes.ToArray());
    }
}
