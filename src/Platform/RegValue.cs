/*
 * One registry value as Pulse handles it: its kind and its data as text. A DWORD or QWORD is its
 * decimal number, a string is itself, binary data is hexadecimal, and a multi-string is its
 * entries joined by NUL, the one character none of them can hold.
 */
using System.Globalization;

namespace Pulse.Core.Platform;

/// <summary>A registry value, compared by kind and data.</summary>
public sealed record RegValue(RegKind Kind, string Data)
{
    public static RegValue DWord(uint value) => new(RegKind.DWord, value.ToString(CultureInfo.InvariantCulture));

    public static RegValue Str(string value) => new(RegKind.String, value);

    public static RegValue Binary(byte[] value) => new(RegKind.Binary, Convert.ToHexString(value));

    public uint AsDWord() => uint.Parse(Data, CultureInfo.InvariantCulture);

    public byte[] AsBinary() => Convert.FromHexString(Data);

    public string[] AsMulti() => Data.Length == 0 ? [] : Data.Split('\0');
}
