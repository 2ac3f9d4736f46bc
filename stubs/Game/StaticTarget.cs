// Stand-in for the game's own assembly: see README.md.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}
