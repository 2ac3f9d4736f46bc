// Stand-in for the game's own assembly: see README.md.
using System;
using System.Collections.Generic;
using System.Reflection;

// One end of a connection: calls made here are packed and run by the handlers registered on the
// linked end (two ends are linked in-process by Link).
public class ZRpc
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private ZRpc m_remote;

    public static void Link(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    public void Unlink()
    {
        if (m_remote != null && m_remote.m_remote == this) m_remote.m_remote = null;
        m_remote = null;
    }

    public void Register(string name, Action<ZRpc> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name.GetStableHashCode()] = f; }

    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote == null) return;
        var pkg = new ZPackage();
        if (parameters != null) foreach (object p in parameters) pkg.WriteObject(p);
        m_remote.Receive(method.GetStableHashCode(), new ZPackage(pkg.GetArray()));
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
