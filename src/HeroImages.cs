using System.Buffers.Binary;
using System.IO.Compression;

namespace SyneVan;

/// <summary>
/// The photos shipped for the hub headers' bands, looked up by view key ("race", "boat",
/// "crew", "settings", "start"). A photo belongs to a key when its base name is the key or
/// starts with the key and a separator ("race.jpg", "race_2.png", "race-dusk.webp"); when a key
/// has several, one is picked at random on each visit.
///
/// The photos sit in the <see cref="Folder"/> folder beside the app. A key with no photo, or no
/// folder at all, gives <c>null</c>, and the header keeps its plain navy band.
/// </summary>
public static class HeroImages
{
    /// <summary>The folder, beside the app, the photos are expected in.</summary>
    public const string Folder = "heroes";

    private static readonly string[] Extensions = { ".png", ".webp", ".jpg", ".jpeg" };
    private static readonly char[] Separators = { '_', '-', '.' };
    private static readonly Random Rng = new();

    // The folder is listed once per process; aspects are read once per file.
    private static readonly object Gate = new();
    private static IReadOnlyList<string>? _all;
    private static readonly Dictionary<string, double> Aspects = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One photo for the view key, as a file name inside <see cref="Folder"/>, or <c>null</c>
    /// when none is shipped for it.
    /// </summary>
    public static string? PickFor(string viewKey)
    {
        if (string.IsNullOrWhiteSpace(viewKey)) return null;
        IReadOnlyList<string> all;
        lock (Gate) all = _all ??= Discover();
        var matches = all.Where(f =>
        {
            string name = Path.GetFileNameWithoutExtension(f);
            return string.Equals(name, viewKey, StringComparison.OrdinalIgnoreCase)
                || (name.Length > viewKey.Length
                    && name.StartsWith(viewKey, StringComparison.OrdinalIgnoreCase)
                    && Separators.Contains(name[viewKey.Length]));
        }).ToList();
        if (matches.Count == 0) return null;
        lock (Gate) return matches[Rng.Next(matches.Count)];
    }

    /// <summary>The photo as an image, or <c>null</c> for no file or a file that is gone.</summary>
    public static ImageSource? Source(string? file)
    {
        string? path = PathOf(file);
        return path == null ? null : ImageSource.FromFile(path);
    }

    /// <summary>
    /// Height over width of a shipped photo, or -1 when it is unknown (no file, or a format whose
    /// size could not be read).
    /// </summary>
    public static double AspectOf(string? file)
    {
        string? path = PathOf(file);
        return path == null ? -1 : AspectOfFile(path);
    }

    /// <summary>Height over width of any image file (a photo from the device), or -1 when unknown.</summary>
    public static double AspectOfFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return -1;
        lock (Gate)
        {
            if (Aspects.TryGetValue(path, out double known)) return known;
        }
        double aspect = -1;
        try
        {
            if (File.Exists(path) && PixelSize(path) is (int w, int h) && w > 0 && h > 0)
                aspect = (double)h / w;
        }
        catch (Exception ex)
        {
            CrashLog.Record("Hero photo size", ex);
        }
        lock (Gate) Aspects[path] = aspect;
        return aspect;
    }

    /// <summary>
    /// The mean brightness, 0 (black) to 1 (white), of a shipped photo between two heights given
    /// as fractions of the photo (0 = top, 1 = bottom). -1 means no reading: no file, or a format
    /// whose pixels are not read here (only PNG is).
    /// </summary>
    public static double Brightness(string? file, double top, double bottom)
    {
        string? path = PathOf(file);
        if (path == null) return -1;
        try
        {
            return PngBrightness(File.ReadAllBytes(path), Math.Clamp(top, 0, 1), Math.Clamp(bottom, 0, 1));
        }
        catch (Exception ex)
        {
            CrashLog.Record("Hero photo brightness", ex);
            return -1;
        }
    }

    private static string? PathOf(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        string path = Path.Combine(AppContext.BaseDirectory, Folder, file);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Every image file directly under the folder beside the app, sorted by name.</summary>
    private static IReadOnlyList<string> Discover()
    {
        var files = new List<string>();
        try
        {
            string local = Path.Combine(AppContext.BaseDirectory, Folder);
            if (Directory.Exists(local))
            {
                foreach (string p in Directory.GetFiles(local))
                {
                    string f = Path.GetFileName(p);
                    if (Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                        files.Add(f);
                }
            }
        }
        catch
        {
            // An unreadable folder counts as no photos.
        }
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    /// <summary>Width and height in pixels from a PNG or JPEG header; null for anything else.</summary>
    private static (int, int)? PixelSize(string path)
    {
        using var s = File.OpenRead(path);
        var head = new byte[24];
        if (s.Read(head, 0, head.Length) < head.Length) return null;

        // PNG: signature, then IHDR with width and height as big-endian ints.
        if (head[0] == 0x89 && head[1] == (byte)'P' && head[2] == (byte)'N' && head[3] == (byte)'G')
            return (BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)));

        // JPEG: walk the segments to the first start-of-frame, which holds height then width.
        if (head[0] == 0xFF && head[1] == 0xD8)
        {
            s.Position = 2;
            var seg = new byte[7];
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                if (b != 0xFF) continue;
                int marker = s.ReadByte();
                while (marker == 0xFF) marker = s.ReadByte();
                if (marker < 0 || marker == 0xD9 || marker == 0xDA) return null;
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) continue;
                if (s.Read(seg, 0, 2) < 2) return null;
                int length = (seg[0] << 8) | seg[1];
                bool frame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (frame)
                {
                    if (s.Read(seg, 0, 5) < 5) return null;
                    return ((seg[3] << 8) | seg[4], (seg[1] << 8) | seg[2]);
                }
                s.Position += length - 2;
            }
        }
        return null;
    }

    /// <summary>
    /// Mean luma of the rows between top and bottom of an 8-bit, non-interlaced PNG; -1 for any
    /// other image.
    /// </summary>
    private static double PngBrightness(byte[] data, double top, double bottom)
    {
        if (data.Length < 33 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G')
            return -1;

        int width = 0, height = 0, bitDepth = 0, colorType = 0, interlace = 0;
        using var idat = new MemoryStream();
        int pos = 8;
        while (pos + 8 <= data.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos));
            string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
            int body = pos + 8;
            if (length < 0 || body + length > data.Length) return -1;
            if (type == "IHDR")
            {
                width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(body));
                height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(body + 4));
                bitDepth = data[body + 8];
                colorType = data[body + 9];
                interlace = data[body + 12];
            }
            else if (type == "IDAT")
                idat.Write(data, body, length);
            else if (type == "IEND")
                break;
            pos = body + length + 4; // skip the CRC
        }

        int channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
        if (width <= 0 || height <= 0 || bitDepth != 8 || channels == 0 || interlace != 0)
            return -1;

        int stride = width * channels;
        int firstRow = (int)Math.Floor(top * (height - 1));
        int lastRow = (int)Math.Ceiling(bottom * (height - 1));
        if (lastRow < firstRow) (firstRow, lastRow) = (lastRow, firstRow);

        idat.Position = 0;
        using var z = new ZLibStream(idat, CompressionMode.Decompress);
        var prev = new byte[stride];
        var row = new byte[stride];
        // About a hundred samples across each row are plenty for an average.
        int step = Math.Max(1, width / 100);
        double sum = 0;
        long count = 0;
        for (int y = 0; y <= lastRow; y++)
        {
            int filter = z.ReadByte();
            if (filter < 0) return -1;
            z.ReadExactly(row);
            Unfilter(filter, row, prev, channels);
            if (y >= firstRow)
            {
                for (int x = 0; x < width; x += step)
                {
                    int i = x * channels;
                    double luma = channels >= 3
                        ? 0.2126 * row[i] + 0.7152 * row[i + 1] + 0.0722 * row[i + 2]
                        : row[i];
                    sum += luma / 255.0;
                    count++;
                }
            }
            (prev, row) = (row, prev);
        }
        return count == 0 ? -1 : sum / count;
    }

    /// <summary>Undoes one PNG row filter in place, against the previous decoded row.</summary>
    private static void Unfilter(int filter, byte[] row, byte[] prev, int bpp)
    {
        for (int i = 0; i < row.Length; i++)
        {
            int left = i >= bpp ? row[i - bpp] : 0;
            int up = prev[i];
            int upLeft = i >= bpp ? prev[i - bpp] : 0;
            int add = filter switch
            {
                1 => left,
                2 => up,
                3 => (left + up) / 2,
                4 => Paeth(left, up, upLeft),
                _ => 0,
            };
            row[i] = (byte)(row[i] + add);
        }
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
