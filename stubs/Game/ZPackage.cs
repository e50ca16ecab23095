// Stand-in for the game's ZPackage: a binary buffer that values are written to and read back from
// in the same order, used for RPC arguments and saved ZDO data.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(ushort data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(byte data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Vector2s v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Color c) { m_writer.Write(c.r); m_writer.Write(c.g); m_writer.Write(c.b); m_writer.Write(c.a); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public ulong ReadULong() { return m_reader.ReadUInt64(); }
    public ushort ReadUShort() { return m_reader.ReadUInt16(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public string ReadString() { return m_reader.ReadString(); }

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        if (count < 0 || count > m_stream.Length - m_stream.Position) throw new EndOfStreamException();
        return m_reader.ReadBytes(count);
    }

    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public ZDOID ReadZDOID() { long user = m_reader.ReadInt64(); return new ZDOID(user, m_reader.ReadUInt32()); }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(); return new Vector3(x, y, ReadSingle()); }
    public Quaternion ReadQuaternion() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Quaternion(x, y, z, ReadSingle()); }
    public Vector2i ReadVector2i() { int x = ReadInt(); return new Vector2i(x, ReadInt()); }
    public Vector2s ReadVector2s() { int x = ReadInt(); return new Vector2s(x, ReadInt()); }
    public Color ReadColor() { float r = ReadSingle(), g = ReadSingle(), b = ReadSingle(); return new Color(r, g, b, ReadSingle()); }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() { return Convert.ToBase64String(GetArray()); }
    public int GetPos() { return (int)m_stream.Position; }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }

    public void Clear()
    {
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }
}
