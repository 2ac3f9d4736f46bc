// Stand-in for the game's own assembly: see README.md.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Bed : MonoBehaviour, Interactable
{
    public float m_enemyRange = 20f;

    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        Player player = human as Player;
        // This stub adds the rested effect straight away. The game's bed instead handles
        // ownership, the spawn point and sleeping.
        if (repeat || player == null || !CheckEnemies(player)) return false;
        player.GetSEMan().AddStatusEffect("Rested".GetStableHashCode(), true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckEnemies(Player human)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == human || c.IsDead() || !BaseAI.IsEnemy(c, human)) continue;
            BaseAI ai = c.GetBaseAI();
            if (ai == null || !ai.IsAlerted()) continue;
            if (Vector3.Distance(c.transform.position, transform.position) > m_enemyRange) continue;
            human.Message(MessageHud.MessageType.Center, "$msg_bedenemiesnearby");
            return false;
        }
        return true;
    }
}
