// Stand-in for the game's own assembly: see README.md.
using System;
using System.Collections.Generic;
using System.Reflection;

// One end of a connection over a ZSocket: calls made here are packed and sent; the handlers
// registered here run the calls that arrive (when Update reads them).
public class ZRpc
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private ZSocket m_socket;

    public ZRpc() { }
    public ZRpc(ZSocket socket) { m_socket = socket; }

    public void Unlink()
    {
        if (m_socket != null) m_socket.Close();
        m_socket = null;
    }

    public bool IsConnected() { return m_socket != null && m_socket.IsConnected(); }

    // Runs the calls that have arrived over the socket; a failing handler is logged, the rest still run.
    public void Update()
    {
        ZPackage pkg;
        while (m_socket != null && (pkg = m_socket.Recv()) != null)
        {
            try { if (m_functions.TryGetValue(pkg.ReadInt(), out Delegate f)) Call(f, this, pkg); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }
    }

    public void Register(string name, Action<ZRpc> f) { m_functions[name.GetStableHashCode()] = f; }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name.GetStableHashCode()] = f; }

    public void Invoke(string method, params object[] parameters)
    {
        if (m_socket == null) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        if (parameters != null) foreach (object p in parameters) pkg.WriteObject(p);
        m_socket.Send(pkg);
    }

    // Runs a handler with its first argument and the others read from the package, as their types say.
    internal static void Call(Delegate f, object first, ZPackage pkg)
    {
        Type[] ts = f.GetType().GetGenericArguments();
        var args = new object[ts.Length];
        args[0] = first;
        for (int i = 1; i < ts.Length; i++) args[i] = pkg.ReadObject(ts[i]);
        Run(f, args);
    }

    // A handler's own exception comes out as itself, not wrapped by the reflection call.
    internal static void Run(Delegate f, object[] args)
    {
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}
