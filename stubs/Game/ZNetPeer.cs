// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

// A connected player (or, on a client, the server), reached through its ZRpc.
public class ZNetPeer
{
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    // Where the peer is (its player, or its camera), as it last reported.
    public Vector3 m_refPos;

    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }

    public bool IsReady() { return m_uid != 0L; }
    public Vector3 GetRefPos() { return m_refPos; }
}
