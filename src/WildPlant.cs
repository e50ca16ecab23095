using UnityEngine;

namespace CyriBex.Farming
{
    /// <summary>
    /// Marks a wild plant made plantable by WildPlants: added to the cultivator's wild plant
    /// pieces and to planted copies when they load. It holds nothing; callers only test for it.
    /// </summary>
    public class WildPlant : MonoBehaviour
    {
    }
}
