/*
 * Writes an ICO file in which each image is stored as PNG data. The output goes in three passes:
 * the 6-byte header, then a 16-byte directory entry per image holding its size and data offset,
 * then the PNG blobs in the same order. Offsets depend on the encoded lengths, so every image is
 * encoded before any entry is written.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace SELVILOR.App.UI;

/// <summary>Multi-image ICO with PNG-compressed entries.</summary>
internal static class IcoEncoder
{
    public static void Write(string path, IEnumerable<Bitmap> images)
    {
        // Creates the target folder first; GetFullPath makes a bare file name resolve against the
        // current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
        using var fs = File.Create(path);
        Write(fs, images);
    }

    public static void Write(Stream stream, IEnumerable<Bitmap> images)
    {
        var list = images.ToList();
        if (list.Count == 0)
        {
            throw new ArgumentException("At least one bitmap required.", nameof(images));
        }

        // leaveOpen keeps the caller's stream open after the writer is disposed.
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        // The header holds reserved 0, type 1, and the image count.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)list.Count);

        var pngBlobs = new List<byte[]>(list.Count);
        foreach (var bitmap in list)
        {
            using var ms = new MemoryStream();
            bitmap.Save(ms, ImageFormat.Png);
            pngBlobs.Add(ms.ToArray());
        }

        // Data starts after the header and directory. With 2 images, the first offset is 6 + 16*2
        // = 38, and the second is 38 plus the first blob's length.
        var offset = 6 + 16 * list.Count;
        for (var i = 0; i < list.Count; i++)
        {
            var bitmap = list[i];
            WriteEntry(writer, bitmap.Width, bitmap.Height, pngBlobs[i].Length, offset);
            offset += pngBlobs[i].Length;
        }

        foreach (var blob in pngBlobs)
        {
            writer.Write(blob);
        }
    }

    private static void WriteEntry(BinaryWriter writer, int width, int height, int dataSize, int offset)
    {
        // A width or height of 256 or more is written as 0, which in ICO means 256.
        writer.Write((byte)(width >= 256 ? 0 : width));
        writer.Write((byte)(height >= 256 ? 0 : height));
        writer.Write((byte)0);
        writer.Write((byte)0);
        // One colour plane and 32 bits per pixel, followed by the data size and offset as 32-bit
        // integers.
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        writer.Write(dataSize);
        writer.Write(offset);
    }
}
