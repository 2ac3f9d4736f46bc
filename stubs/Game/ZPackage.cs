// Stand-in for the game's own assembly: see README.md.
using System;
using System.IO;
using UnityEngine;

// A byte buffer that values are written to and read back from in the same order.
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(byte data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public ulong ReadULong() { return m_reader.ReadUInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public ZDOID ReadZDOID() { long user = m_reader.ReadInt64(); uint id = m_reader.ReadUInt32(); return new ZDOID(user, id); }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Vector3(x, y, z); }
    public Quaternion ReadQuaternion() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(), w = ReadSingle(); return new Quaternion(x, y, z, w); }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() { return (int)m_stream.Position; }
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    // Writes one RPC argument by its runtime type.
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case ulong ul: Write(ul); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case byte by: Write(by); break;
            case string s: Write(s); break;
            case null: Write(""); break;
            case byte[] arr: Write(arr); break;
            case ZPackage p: Write(p); break;
            case ZDOID z: Write(z); break;
            case Vector3 v: Write(v); break;
            case Quaternion q: Write(q); break;
            default: throw new ArgumentException("ZPackage cannot write a " + o.GetType().Name);
        }
    }

    // Reads one RPC argument of the handler's declared type.
    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        throw new ArgumentException("ZPackage cannot read a " + t.Name);
    }
}
