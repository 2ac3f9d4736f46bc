// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public static class Utils
{
    // "Boar(Clone)" and "Boar (1)" are both the prefab "Boar".
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return cut >= 0 ? name.Substring(0, cut).TrimEnd() : name;
    }

    public static Camera GetMainCamera() { return Camera.main; }
}
