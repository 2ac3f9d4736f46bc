using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The rows of glyphs under a creature's health bar. Declared here; the rows come with the
    /// glyphs. RowExtent is their width (x) and height (y) below the bar in the bar's own units,
    /// zero while there are none (EnemyHudFadePatch widens the bar's measured rect by it).
    /// </summary>
    public class GlyphBar : MonoBehaviour
    {
        public Vector2 RowExtent { get; internal set; }
    }
}
