// Stand-in for the LabFusion multiplayer mod's API: packet serialization (INetSerializable,
// INetSerializer with a byte writer and reader). Called members only, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace LabFusion.Network.Serialization;

/// <summary>
/// Packets round-trip through three serializers. NetWriter appends bytes in wire order, one byte
/// for a bool or byte and four little-endian bytes for a float (three floats for a Vector3), along
/// with a text form of each value. NetReader reads the bytes back in the same order and throws past
/// the end. TextValueReader parses string values in wire order and throws FormatException when a
/// value is missing or malformed.
/// </summary>
public interface INetSerializable
{
    int? GetSize();
    void Serialize(INetSerializer serializer);
}

public interface INetSerializer
{
    void SerializeValue(ref bool value);
    void SerializeValue(ref byte value);
    void SerializeValue(ref float value);
    void SerializeValue(ref Vector3 value);
}

// Writes values to bytes (bool 1 byte, floats little-endian, Vector3 as 3 floats) and keeps their text in wire order.
internal sealed class NetWriter : INetSerializer
{
    public readonly List<byte> Bytes = new List<byte>();
    public readonly List<string> Text = new List<string>();

    public static NetWriter Write(INetSerializable data)
    {
        var writer = new NetWriter();
        data.Serialize(writer);
        return writer;
    }

    public void SerializeValue(ref bool value)
    {
        Bytes.Add(value ? (byte)1 : (byte)0);
        Text.Add(value ? "true" : "false");
    }

    public void SerializeValue(ref byte value)
    {
        Bytes.Add(value);
        Text.Add(value.ToString(CultureInfo.InvariantCulture));
    }

    public void SerializeValue(ref float value)
    {
        WriteFloat(value);
        Text.Add(value.ToString("F2", CultureInfo.InvariantCulture));
    }

    public void SerializeValue(ref Vector3 value)
    {
        WriteFloat(value.x);
        WriteFloat(value.y);
        WriteFloat(value.z);
        Text.Add(string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", value.x, value.y, value.z));
    }

    private void WriteFloat(float value)
    {
        var b = BitConverter.GetBytes(BitConverter.SingleToInt32Bits(value));
        if (!BitConverter.IsLittleEndian) Array.Reverse(b);
        Bytes.AddRange(b);
    }
}

// Reads values back from the bytes a NetWriter made.
internal sealed class NetReader : INetSerializer
{
    private readonly byte[] _bytes;
    private int _pos;

    public NetReader(byte[] bytes) => _bytes = bytes;

    public void SerializeValue(ref bool value) => value = Take(1)[0] != 0;

    public void SerializeValue(ref byte value) => value = Take(1)[0];

    public void SerializeValue(ref float value) => value = ReadFloat();

    public void SerializeValue(ref Vector3 value) => value = new Vector3(ReadFloat(), ReadFloat(), ReadFloat());

    private float ReadFloat()
    {
        var b = Take(4);
        if (!BitConverter.IsLittleEndian) Array.Reverse(b);
        return BitConverter.Int32BitsToSingle(BitConverter.ToInt32(b, 0));
    }

    private byte[] Take(int count)
    {
        if (_pos + count > _bytes.Length) throw new InvalidOperationException("read past the end of the packet");
        var b = new byte[count];
        Array.Copy(_bytes, _pos, b, 0, count);
        _pos += count;
        return b;
    }
}

// Fills a data object from textual values in wire order ("true"/"false", numbers, "x,y,z"), each parsed
// as the type the data asks for; used to pack a packet the host delivers.
internal sealed class TextValueReader : INetSerializer
{
    private readonly string[] _values;
    private int _pos;

    public TextValueReader(string[] values) => _values = values;

    public bool AtEnd => _pos == _values.Length;

    public void SerializeValue(ref bool value)
    {
        var s = Next("bool");
        if (!bool.TryParse(s, out value)) throw new FormatException($"'{s}' is not a bool");
    }

    public void SerializeValue(ref byte value)
    {
        var s = Next("byte");
        if (!byte.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            throw new FormatException($"'{s}' is not a byte");
    }

    public void SerializeValue(ref float value) => value = ParseFloat(Next("float"));

    public void SerializeValue(ref Vector3 value)
    {
        var s = Next("Vector3");
        var parts = s.Split(',');
        if (parts.Length != 3) throw new FormatException($"'{s}' is not x,y,z");
        value = new Vector3(ParseFloat(parts[0]), ParseFloat(parts[1]), ParseFloat(parts[2]));
    }

    private static float ParseFloat(string s)
    {
        if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
            throw new FormatException($"'{s}' is not a number");
        return f;
    }

    private string Next(string type)
    {
        if (_pos >= _values.Length) throw new FormatException($"missing value {_pos + 1} ({type})");
        return _values[_pos++];
    }
}
