using UnityEngine;

namespace PirateShopAccess;

/// <summary>A MonoBehaviour that drives Plunder.Tick each frame.</summary>
internal class Runner : MonoBehaviour
{
    /// <summary>
    /// Runs every frame; Tick returns at once while the view is closed.
    /// </summary>
    private void Update() => Plunder.Tick();
}
