/*
 * Walks a GVAS byte buffer forward with one cursor, Pos. Every read checks the remaining length
 * through Need and then advances, so a short or damaged buffer ends in a FormatException rather
 * than an out-of-range read. Header is called first: it checks the magic, steps over the preamble
 * and returns the string that closes it. Tag is then called repeatedly. Each call reads one
 * property header and leaves Pos at the start of that value, so the caller must consume or Seek
 * past Size bytes before the next Tag. A null return marks the None terminator.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Reads a GVAS save: its header, strings and property tags.
/// </summary>
internal sealed class GvasReader
{
    private readonly byte[] _data;

    public GvasReader(byte[] data) => _data = data;

    public long Pos { get; private set; }

    private void Need(long n)
    {
        // Also rejects a negative count, so Skip or Bytes can never move the cursor backwards.
        if (n < 0 || Pos + n > _data.Length)
            throw new FormatException("truncated save");
    }

    public void Skip(long n)
    {
        Need(n);
        Pos += n;
    }

    public void Seek(long pos)
    {
        // Only forward moves are allowed, so a caller that jumps to value start plus Size can
        // never revisit the same bytes and loop.
        if (pos < Pos || pos > _data.Length)
            throw new FormatException("bad property size");
        Pos = pos;
    }

    public byte[] Bytes(int n)
    {
        Need(n);
        var o = _data.AsSpan((int)Pos, n).ToArray();
        Pos += n;
        return o;
    }

    public byte Byte()
    {
        Need(1);
        return _data[Pos++];
    }

    public int Int32()
    {
        Need(4);
        var v = BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan((int)Pos));
        Pos += 4;
        return v;
    }

    public string FString()
    {
        int n = Int32();
        if (n == 0)
            return "";
        if (n == int.MinValue)
            throw new FormatException("bad string length");

        bool utf16 = n < 0;
        // A negative length means UTF-16 counted in two-byte units, so n = -3 needs 6 bytes.
        long len = utf16 ? -2L * n : n;
        // unreal strings are short; this bounds a damaged length before it sizes an allocation
        if (len > 1 << 20)
            throw new FormatException("string too long");
        Need(len);

        var s = utf16
            ? Encoding.Unicode.GetString(_data, (int)Pos, (int)len)
            : Encoding.Latin1.GetString(_data, (int)Pos, (int)len);
        Pos += len;
        // The stored length counts the terminating null, which is dropped here.
        return s.TrimEnd('\0');
    }

    public string Header()
    {
        var magic = Bytes(4);
        if (magic is null || magic.Length != 4 || magic[0] != 'G' || magic[1] != 'V' || magic[2] != 'A' || magic[3] != 'S')
            throw new FormatException("not a GVAS save");
        Int32();
        Int32();
        Skip(10);
        FString();
        Int32();

        int count = Int32();
        if (count < 0 || count > 10000)
            throw new FormatException("bad custom version count");
        // Each entry is 20 bytes. The long multiply and the 10000 bound keep the skip within
        // range.
        Skip(count * 20L);

        return FString();
    }

    public GvasTag? Tag()
    {
        var name = FString();
        if (name == "None")
            return null;

        var type = FString();
        int size = Int32();
        Int32(); // array index

        // a negative size would send Seek backwards and loop
        if (size < 0)
            throw new FormatException("negative property size");

        string? inner = null;

        switch (type)
        {
            case "StructProperty":
                FString();
                Skip(16);
                break;

            case "BoolProperty":
                Byte();
                break;

            case "ByteProperty":
            case "EnumProperty":
                FString();
                break;

            case "ArrayProperty":
            case "SetProperty":
                // the element type is not repeated in the value header, so it is kept
                inner = FString();
                break;

            case "MapProperty":
                inner = FString();
                FString();
                break;
        }

        if (Byte() != 0)
            Skip(16); // a GUID follows

        // Checks that the value fits, but does not consume it.
        Need(size);
        return new GvasTag(name, type, size, inner);
    }
}
