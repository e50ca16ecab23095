// Stand-in for the game's Container (a chest) and ItemStand (a mount showing one item); src only
// looks them up as components.
using UnityEngine;

public class Container : MonoBehaviour
{
}

public class ItemStand : MonoBehaviour
{
}
