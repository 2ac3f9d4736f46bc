// Stand-in for the game's own assembly: see README.md.
using System;
using System.Collections.Generic;
using System.Reflection;

// One end of a connection: calls made here are packed and run by the handlers registered on the
// other end, in-process (two ends linked by Link) or over a ZSocket (run when Update reads them).
public class ZRpc
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private ZRpc m_remote;
    private ZSocket m_socket;

    public ZRpc() { }
    public ZRpc(ZSocket socket) { m_socket = socket; }

    public static void Link(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    public void Unlink()
    {
        if (m_remote != null && m_remote.m_remote == this) m_remote.m_remote = null;
        m_remote = null;
        if (m_socket != null) m_socket.Close();
        m_socket = null;
    }

    public bool IsConnected() { return m_remote != null || (m_socket != null && m_socket.IsConnected()); }

    // Runs the calls that have arrived over the socket; a failing handler is logged, the rest still run.
    public void Update()
    {
        ZPackage pkg;
        while (m_socket != null && (pkg = m_socket.Recv()) != null)
        {
            try { Receive(pkg.ReadInt(), pkg); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }
    }

    public void Register(string name, Action<ZRpc> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name.GetStableHashCode()] = f; }

    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote == null && m_socket == null) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        if (parameters != null) foreach (object p in parameters) pkg.WriteObject(p);
        if (m_socket != null) { m_socket.Send(pkg); return; }
        var sent = new ZPackage(pkg.GetArray());
        m_remote.Receive(sent.ReadInt(), sent);
    }

    private void Receive(int hash, ZPackage pkg)
    {
        if (!m_functions.TryGetValue(hash, out Delegate f)) return;
        Type[] ts = f.GetType().GetGenericArguments();
        var args = new object[ts.Length];
        args[0] = this;
        for (int i = 1; i < ts.Length; i++) args[i] = pkg.ReadObject(ts[i]);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
