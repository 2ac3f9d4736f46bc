// Stand-in for the game's own assembly: see README.md.
using System;
using System.Net;
using System.Net.Sockets;

// A TCP connection between two games on this machine. Each ZPackage goes as its length and its
// bytes; what has arrived is read each frame, never waited for.
public class ZSocket
{
    private Socket m_socket;
    private byte[] m_buffer = new byte[4096];
    private int m_count;

    public ZSocket(Socket socket)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
    }

    // Connects to a listening game; throws when nobody answers within a few seconds.
    public static ZSocket Connect(string host, int port)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            if (!client.ConnectAsync(host, port).Wait(5000)) throw new TimeoutException("no answer from " + host + ":" + port);
        }
        catch (AggregateException e) { client.Dispose(); throw e.InnerException ?? e; }
        catch { client.Dispose(); throw; }
        return new ZSocket(client.Client);
    }

    // A server's open end on the loopback address (port 0: any free port).
    public static TcpListener Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return listener;
    }

    public bool IsConnected() { return m_socket != null; }

    public void Send(ZPackage pkg)
    {
        if (m_socket == null) return;
        byte[] data = pkg.GetArray();
        byte[] frame = new byte[4 + data.Length];
        BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
        data.CopyTo(frame, 4);
        try { m_socket.Send(frame); }
        catch (Exception) { Close(); }
    }

    // The next whole package that has arrived, or null. A closed connection still hands out what it
    // delivered before it closed.
    public ZPackage Recv()
    {
        if (m_socket != null)
        {
            try
            {
                if (m_socket.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0) Close();
                while (m_socket != null && m_socket.Available > 0)
                {
                    if (m_count == m_buffer.Length) Array.Resize(ref m_buffer, m_buffer.Length * 2);
                    int n = m_socket.Receive(m_buffer, m_count, m_buffer.Length - m_count, SocketFlags.None);
                    if (n <= 0) { Close(); break; }
                    m_count += n;
                }
            }
            catch (Exception) { Close(); }
        }
        if (m_count < 4) return null;
        int size = BitConverter.ToInt32(m_buffer, 0);
        if (m_count < 4 + size) return null;
        byte[] data = new byte[size];
        Array.Copy(m_buffer, 4, data, 0, size);
        Array.Copy(m_buffer, 4 + size, m_buffer, 0, m_count - 4 - size);
        m_count -= 4 + size;
        return new ZPackage(data);
    }

    public void Close()
    {
        if (m_socket == null) return;
        // Unread input would turn the close into a reset that can overtake the last package sent.
        try { m_socket.Shutdown(SocketShutdown.Send); while (m_socket.Available > 0) m_socket.Receive(new byte[m_socket.Available]); }
        catch (Exception) { }
        m_socket.Close();
        m_socket = null;
    }
}
