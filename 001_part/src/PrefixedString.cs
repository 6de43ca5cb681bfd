using System;
using System.Text;

internal static class PrefixedString
{
    // Unity string: int32 byte length then the bytes padded to 4
    public static byte[] Str(string s)
    {
        byte[] b = Encoding.UTF8.GetBytes(s);
        // "abc" takes 4 length bytes plus 3 padded to 4: 8 bytes, padding zeros.
        var r = new byte[4 + (b.Length + 3) / 4 * 4];
        Buffer.BlockCopy(BitConverter.GetBytes(b.Length), 0, r, 0, 4);
        Buffer.BlockCopy(b, 0, r, 4, b.Length);
        return r;
    }
}
