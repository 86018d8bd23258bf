/*
 * Builds property bytes in the layout GvasReader.Tag parses: name, type, a four-byte value size, a
 * zero array index, any type header, a zero GUID flag, then the value. Struct closes its nested
 * properties with a None string, so its output can itself be nested inside another Struct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Buffers.Binary;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Builds GVAS property sequences: strings, ints, bools and structs.
/// </summary>
internal static class GvasWriter
{
    public static byte[] FString(string s)
    {
        // The last byte stays zero as the null terminator counted in the length, so "ab" becomes
        // 03 00 00 00 61 62 00.
        var o = new byte[4 + s.Length + 1];
        BinaryPrimitives.WriteInt32LittleEndian(o, s.Length + 1);
        Encoding.ASCII.GetBytes(s, 0, s.Length, o, 4);
        return o;
    }

    private static byte[] Tag(string name, string type, int size, params byte[][] tail)
    {
        var o = new List<byte>();
        o.AddRange(FString(name));
        o.AddRange(FString(type));
        o.AddRange(BitConverter.GetBytes(size));
        // array index: 0
        o.Add(0);
        o.Add(0);
        o.Add(0);
        o.Add(0);
        o.AddRange(tail.SelectMany(t => t));
        return o.ToArray();
    }

    public static byte[] Str(string name, string value)
    {
        var v = FString(value);
        return Tag(name, "StrProperty", v.Length, [[0x00], v]);
    }

    public static byte[] Int(string name, int value) => Tag(name, "IntProperty", 4, [[0x00], BitConverter.GetBytes(value)]);

    /// <summary>
    /// The bool sits in the header before the GUID flag byte, so its value size is 0.
    /// </summary>
    public static byte[] Bool(string name, bool value) => Tag(name, "BoolProperty", 0, [[value ? (byte)1 : (byte)0, 0x00]]);

    public static byte[] Struct(string name, string structName, params byte[][] properties)
    {
        var b = new List<byte>();
        b.AddRange(properties.SelectMany(p => p));
        b.AddRange(FString("None"));
        var body = b.ToArray();

        return Tag(name, "StructProperty", body.Length, [FString(structName), new byte[16], [0x00], body]);
    }
}
