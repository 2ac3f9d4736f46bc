using UnityEngine;

namespace MutagenicWilds
{
  // One row of the bestiary's pair explainer.
  public sealed class PairRow
  {
    public string other;
    public string key;
    /// <summary>
    /// Bestiary pair row; valid and isTitle are display flags set by the caller.
    /// </summary>
    public bool valid;
    public string name;
    public bool isTitle;

    public PairRow() { }
  }
}
