/*
 * Parses and rebuilds a Unity serialized file of format 17 whose metadata is little-endian and has
 * no type trees. The constructor reads the big-endian header and then, through ByteReader, the
 * type table, object table, script types, externals and user info, copying each body out of the
 * data section when asked. Head and ReadBody let callers read only the metadata from a stream and
 * then load single bodies as needed. Build writes everything back from the current lists and
 * recomputes each object's offset and size from its Body, so bodies may change length but every
 * Body must be loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Read, edit and rewrite a Unity serialized file (format 17).
internal class SFile
{
    public string Unity;
    public int Platform;
    /// <summary>
    /// Only 0 is accepted; the constructor throws for files that have type trees.
    /// </summary>
    public byte Typetree;
    /// <summary>
    /// Header byte 16; only 0 is accepted, and Build writes it back unchanged.
    /// </summary>
    public byte Big;

    // type table: classId, isStripped, scriptTypeIndex, scriptHash (16 bytes,
    // class 114 only), typeHash; index == the object's Type field
    public List<Tuple<int, byte, short, byte[], byte[]>> Types = new List<Tuple<int, byte, short, byte[], byte[]>>();
    public List<Obj> Objects = new List<Obj>();
    public List<Tuple<int, long>> ScriptTypes = new List<Tuple<int, long>>(); // FileID, PathID
    public List<Ext> Externals = new List<Ext>();
    public string UserInfo;
    /// <summary>
    /// Header field at byte 12; each object's Start is relative to this offset.
    /// </summary>
    public int DataOffset;

    /// <summary>
    /// Start and Size locate the body in the data section as read, Type indexes Types, and Body is
    /// null when the file was read with bodies false.
    /// </summary>
    public class Obj
    {
        public long Pid;
        public int Type;
        public int Start;
        public int Size;
        public byte[] Body;
    }

    public class Ext
    {
        public string Tmp, Path;
        public byte[] Guid;
        public int Type;
    }

    /// <summary>
    /// The 20-byte header is big-endian: bytes 00 00 00 11 give 17.
    /// </summary>
    public static uint BE(byte[] b, int o) { return (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]); }

    /// <summary>
    /// d must cover at least the metadata, and the whole file when bodies is true. The header holds
    /// the format at byte 8, the data offset at byte 12 and the endianness at byte 16, and the
    /// metadata starts at byte 20.
    /// </summary>
    public SFile(byte[] d, bool bodies = true)
    {
        if (BE(d, 8) != 17) throw new Exception("only format 17 (Unity 2017)");
        DataOffset = (int)BE(d, 12);
        Big = d[16];
        if (Big != 0) throw new Exception("big-endian metadata not handled");
        var r = new ByteReader(d, 20);
        Unity = r.CStr();
        Platform = r.ReadInt32();
        Typetree = r.ReadByte();
        if (Typetree != 0) throw new Exception("typetree files not handled");
        for (int i = 0, n = r.ReadInt32(); i < n; i++)
        {
            int cid = r.ReadInt32();
            byte stripped = r.ReadByte();
            short idx = r.ReadInt16();
            // Only class 114 entries carry these extra 16 bytes before the 16-byte type hash, so
            // each entry has to be read in turn.
            byte[] script = cid == 114 ? r.Raw(16) : new byte[0];
            Types.Add(Tuple.Create(cid, stripped, idx, script, r.Raw(16)));
        }
        for (int i = 0, n = r.ReadInt32(); i < n; i++)
        {
            r.Align(4);
            long pid = r.ReadInt64();
            int start = r.ReadInt32(), size = r.ReadInt32(), type = r.ReadInt32();
            byte[] body = null;
            if (bodies)
            {
                body = new byte[size];
                Buffer.BlockCopy(d, DataOffset + start, body, 0, size);
            }
            Objects.Add(new Obj { Pid = pid, Type = type, Start = start, Size = size, Body = body });
        }
        for (int i = 0, n = r.ReadInt32(); i < n; i++)
        {
            int fid = r.ReadInt32();
            // The path ID that follows the file index is 4-byte aligned.
            r.Align(4);
            ScriptTypes.Add(Tuple.Create(fid, r.ReadInt64()));
        }
        for (int i = 0, n = r.ReadInt32(); i < n; i++)
            Externals.Add(new Ext { Tmp = r.CStr(), Guid = r.Raw(16), Type = r.ReadInt32(), Path = r.CStr() });
        UserInfo = r.CStr();
    }

    public int ClassId(Obj o) { return Types[o.Type].Item1; }

    // header and metadata only (no bodies), or null if the file isn't format 17
    public static SFile Head(FileStream fs)
    {
        byte[] hdr = new byte[20];
        fs.Position = 0;
        if (fs.Read(hdr, 0, 20) != 20 || BE(hdr, 8) != 17) return null;
        byte[] d = new byte[BE(hdr, 12)];
        fs.Position = 0;
        fs.Read(d, 0, d.Length);
        return new SFile(d, false);
    }

    /// <summary>
    /// The stream must be the one the metadata came from; the body sits at DataOffset + Start.
    /// </summary>
    public byte[] ReadBody(FileStream fs, Obj o)
    {
        byte[] b = new byte[o.Size];
        fs.Position = DataOffset + o.Start;
        fs.Read(b, 0, b.Length);
        return b;
    }

    // metadata + data section; bodies are laid out 8-byte aligned in the
    // order of their original offsets
    public void Build(Stream outs)
    {
        var meta = new MemoryStream();
        Action<byte[]> w = b => meta.Write(b, 0, b.Length);
        // Pads relative to the start of the file, past the 20-byte header: with meta.Length 30, 50
        // % 4 is 2, so two zero bytes are written.
        Action<int> align = n => { while ((20 + meta.Length) % n != 0) meta.WriteByte(0); };

        w(System.Text.Encoding.UTF8.GetBytes(Unity)); meta.WriteByte(0);
        w(BitConverter.GetBytes(Platform));
        meta.WriteByte(Typetree);
        w(BitConverter.GetBytes(Types.Count));
        foreach (var t in Types)
        {
            w(BitConverter.GetBytes(t.Item1));
            meta.WriteByte(t.Item2);
            w(BitConverter.GetBytes(t.Item3));
            w(t.Item4);
            w(t.Item5);
        }
        w(BitConverter.GetBytes(Objects.Count));
        // bodies keep the order of their original offsets
        int[] order = Enumerable.Range(0, Objects.Count).OrderBy(i => Objects[i].Start).ToArray();
        var off = new int[Objects.Count];
        long cursor = 0;
        foreach (var i in order)
        {
            // Bodies of 10 and then 5 bytes get offsets 0 and 16, which leaves cursor at 21.
            cursor = (cursor + 7) / 8 * 8; // 8-byte alignment
            off[i] = (int)cursor;
            cursor += Objects[i].Body.Length;
        }
        for (int k = 0; k < Objects.Count; k++)
        {
            align(4);
            w(BitConverter.GetBytes(Objects[k].Pid));
            // The new offset and the Body length replace the Start and Size that were read.
            w(BitConverter.GetBytes(off[k]));
            w(BitConverter.GetBytes(Objects[k].Body.Length));
            w(BitConverter.GetBytes(Objects[k].Type));
        }
        w(BitConverter.GetBytes(ScriptTypes.Count));
        foreach (var s in ScriptTypes)
        {
            w(BitConverter.GetBytes(s.Item1));
            align(4);
            w(BitConverter.GetBytes(s.Item2));
        }
        w(BitConverter.GetBytes(Externals.Count));
        foreach (var e in Externals)
        {
            w(System.Text.Encoding.UTF8.GetBytes(e.Tmp)); meta.WriteByte(0);
            w(e.Guid);
            w(BitConverter.GetBytes(e.Type));
            w(System.Text.Encoding.UTF8.GetBytes(e.Path)); meta.WriteByte(0);
        }
        w(System.Text.Encoding.UTF8.GetBytes(UserInfo)); meta.WriteByte(0);

        int metaSize = (int)meta.Length;
        int total = 20 + metaSize;
        // For example, 100 bytes of metadata gives 120, which is rounded up to 128.
        total = (total + 15) / 16 * 16; // data section 16-byte aligned
        // keep the data section at 4 KB or more where the original had it there
        if (DataOffset >= 4096) total = Math.Max(total, 4096);
        var buf = new byte[total];
        // Header fields are big-endian, while the BitConverter values in the metadata follow the
        // host's byte order.
        Action<int, uint> s32 = (o, v) => { buf[o] = (byte)(v >> 24); buf[o + 1] = (byte)(v >> 16); buf[o + 2] = (byte)(v >> 8); buf[o + 3] = (byte)v; };
        s32(0, (uint)metaSize);
        // Total file length: the data offset plus the end of the last body.
        s32(4, (uint)(total + cursor));
        s32(8, 17);
        s32(12, (uint)total);
        buf[16] = Big;
        Buffer.BlockCopy(meta.ToArray(), 0, buf, 20, metaSize);
        // buf is zero-filled past the metadata, which pads up to the data section.
        outs.Write(buf, 0, total);

        long written = 0;
        var pad = new byte[8];
        foreach (var i in order)
        {
            // Uses the same 8-byte rounding as the offset loop, so each table entry points at the
            // body written here.
            int p = (int)((written + 7) / 8 * 8 - written);
            outs.Write(pad, 0, p); written += p;
            outs.Write(Objects[i].Body, 0, Objects[i].Body.Length); written += Objects[i].Body.Length;
        }
    }

    // the fields a MonoBehaviour body starts with: m_GameObject, m_Enabled,
    // m_Script (returned as fid/pid), m_Name. Returns the offset after them.
    public static int MonoPrefix(byte[] b, out int fid, out long pid)
    {
        var r = new ByteReader(b, 0);
        // m_GameObject is an int32 file ID plus an int64 path ID, and m_Enabled is one byte
        // followed by alignment to 4. The returned position is where the script's own fields
        // start.
        r.ReadInt32(); r.ReadInt64(); r.ReadByte(); // m_GameObject, m_Enabled
        r.Align(4);
        fid = r.ReadInt32(); pid = r.ReadInt64();
        r.Str();
        return r.Position;
    }

    // MonoScript body: name, execution order, 16-byte hash, class name,
    // namespace, assembly. Returns namespace, class, assembly.
    public static string[] MonoScript(byte[] b)
    {
        var r = new ByteReader(b, 0);
        r.Str(); r.ReadInt32(); r.Raw(16);
        string cls = r.Str(), ns = r.Str(), asm = r.Str();
        return new[] { ns, cls, asm };
    }
}
