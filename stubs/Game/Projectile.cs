// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

// A shot arrow or bolt: nothing here launches one; the plug-in hooks its hit and reads what shot it.
public class Projectile : MonoBehaviour
{
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(GameObject hitObject, Vector3 hitPoint) { }
}
