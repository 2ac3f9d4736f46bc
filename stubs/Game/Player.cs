// Stand-in for the game's own assembly: see README.md.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public ItemDrop.ItemData m_item;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private readonly List<Food> m_foods = new List<Food>();
    private GameObject m_hovering;
    private Character m_hoveringCreature;

    public static List<Player> GetAllPlayers() { return s_players; }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() { m_localPlayer = this; }

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("playerID", playerID);
        m_nview.GetZDO().Set("playerName", name);
    }

    public long GetPlayerID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L; }

    public string GetPlayerName() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "...") : "..."; }

    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }

    public override bool IsPlayer() { return true; }

    public override bool IsDead()
    {
        return m_dead || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("dead", false));
    }

    /// <summary>
    /// Always false in this stub; in the game it reports the debug ghost mode, in which creatures
    /// ignore the player.
    /// </summary>
    public bool InGhostMode() { return false; }

    /// <summary>
    /// Always false here, while the game returns true during a dodge roll.
    /// </summary>
    public bool InDodge() { return false; }

    public void EatFood(ItemDrop.ItemData item)
    {
        if (item == null) return;
        m_foods.Add(new Food { m_item = item });
    }

    public GameObject GetHoverObject() { return m_hovering; }

    public Character GetHoverCreature() { return m_hoveringCreature; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, false, localize);
    }

    public void OnNearFire(Vector3 point)
    {
        m_seman.AddStatusEffect("CampFire".GetStableHashCode(), true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        base.Update();
        if (this == m_localPlayer) UpdateHover();
    }

    /// <summary>
    /// Picks the nearest living character within 5 units and 30 degrees of the look direction,
    /// ignoring height; the game instead raycasts from the camera.
    /// </summary>
    private void UpdateHover()
    {
        m_hovering = null;
        m_hoveringCreature = null;
        Vector3 eye = GetEyePoint();
        float best = 5f;
        foreach (Character c in GetAllCharacters())
        {
            if (c == this || c == null || c.IsDead()) continue;
            Vector3 to = c.GetCenterPoint() - eye;
            to.y = 0f;
            float dist = to.magnitude;
            if (dist > best || dist < 0.001f || Vector3.Angle(GetLookDir(), to) > 30f) continue;
            best = dist;
            m_hovering = c.gameObject;
            m_hoveringCreature = c;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || InDodge()) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null) interactable.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit)
    {
        if (this == m_localPlayer && Hud.instance != null) Hud.instance.DamageFlash();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        Die(false);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("dead", true);
        m_foods.Clear();
    }
}
