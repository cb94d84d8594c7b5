/*
 * Stand-in for the world-map renderer members in RimWorld.Planet that the mod reads or patches:
 * the current render mode (Planet while the world is shown) and the world-camera check that the
 * game runs each frame.
 */
using System.Runtime.CompilerServices;

namespace RimWorld.Planet
{
    public enum WorldRenderMode
    {
        None,
        Planet,
    }

    public static class WorldRendererUtility
    {
        public static WorldRenderMode CurrentWorldRenderMode { get; set; }
    }

    public class WorldRenderer
    {
        public bool worldCameraActive;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckActivateWorldCamera() => worldCameraActive = WorldRendererUtility.CurrentWorldRenderMode != WorldRenderMode.None;
    }
}
