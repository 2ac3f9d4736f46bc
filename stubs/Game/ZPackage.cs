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
    public void Write(long data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { int n = m_reader.ReadInt32(); return m_reader.ReadBytes(n); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public ZDOID ReadZDOID() { long user = m_reader.ReadInt64(); uint id = m_reader.ReadUInt32(); return new ZDOID(user, id); }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Vector3(x, y, z); }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }

    // Writes one RPC argument by its runtime type.
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case null: Write(""); break;
            case ZPackage p: Write(p); break;
            case ZDOID z: Write(z); break;
            case Vector3 v: Write(v); break;
            // In this stub, Quaternion and byte[] arguments throw here, although the game's RPCs
            // can carry them.
            default: throw new ArgumentException("ZPackage cannot write a " + o.GetType().Name);
        }
    }

    // Reads one RPC argument of the handler's declared type.
    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(Vector3)) return ReadVector3();
        throw new ArgumentException("ZPackage cannot read a " + t.Name);
    }
}
