/*
 * Runs after the game's world save-and-cleanup to reset mod state held in statics or scene
 * objects. It calls ClearAll on a StaticCacheRegistry type found by name, destroys the
 * VehicleCameraCycle object and clears its Instance, resets two of its static flags, removes
 * CinematicFilterEffect components, and empties three static collections reached by reflection.
 * Each step has its own try/catch, so one failure is logged and the later steps still run.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;


namespace WelbeNix
{
    [HarmonyPatch(typeof(GameManager), "SaveAndCleanupWorld")]
    public static class Patch_SaveAndCleanupWorld
    {
        static void Postfix()
        {
            try
            {
                // Clear static registry caches if available
                try
                {
                    // The type is looked up by name, so if no such type is loaded this step does
                    // nothing; the second form names the Assembly-CSharp assembly explicitly.
                    var scrType = Type.GetType("StaticCacheRegistry") ?? Type.GetType("StaticCacheRegistry, Assembly-CSharp");
                    if (scrType != null)
                    {
                        var clearAll = scrType.GetMethod("ClearAll", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        clearAll?.Invoke(null, null);
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[WelbeNix] StaticCacheRegistry.ClearAll failed: " + ex); }

                // Destroy VehicleCameraCycle singleton if present and clear its static fields
                try
                {
                    var vcType = typeof(VehicleCameraCycle);
                    var instProp = vcType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                    // A missing Instance property or a null value skips the destroy and reset, but
                    // the static flags below are still reset.
                    var instVal = instProp?.GetValue(null) as VehicleCameraCycle;
                    if (instVal != null)
                    {
                        try { UnityEngine.Object.Destroy(instVal.gameObject); } catch (Exception) { }
                        // GetSetMethod(true) also returns a non-public setter, so Instance can be
                        // nulled even when its setter is private; Destroy only takes effect at the
                        // end of the frame, so clearing the reference keeps later code from
                        // reaching the object before it is gone.
                        var setInst = instProp.GetSetMethod(true);
                        if (setInst != null) setInst.Invoke(null, new object[] { null });
                    }
                    // reset a few statics
                    VehicleCameraCycle.InputLocked = false;
                    VehicleCameraCycle.isFreeLook = false;
                }
                catch (Exception ex) { Debug.LogWarning("[WelbeNix] Error while destroying VehicleCameraCycle instance: " + ex); }

                // Remove any leftover filter components from cameras
                try
                {
                    // FindObjectsOfType without arguments returns components on active objects
                    // only, so filters on inactive cameras are left in place.
                    var filters = UnityEngine.Object.FindObjectsOfType<CinematicFilterEffect>();
                    foreach (var filter in filters)
                    {
                        try { UnityEngine.Object.Destroy(filter); } catch { }
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[WelbeNix] Error removing CinematicFilterEffect components: " + ex); }

                // Clear internal static collections of VehicleCameraCycle
                try
                {
                    var vcType = typeof(VehicleCameraCycle);
                    // Fields are fetched by name as non-public statics; a missing field gives null
                    // and the null-conditional calls skip it, as do values that are not an IList
                    // or IDictionary.
                    var lampTransformsField = vcType.GetField("lampTransforms", BindingFlags.NonPublic | BindingFlags.Static);
                    var lampRenderersField = vcType.GetField("lampMeshRenderers", BindingFlags.NonPublic | BindingFlags.Static);
                    var lastModesField = vcType.GetField("lastCameraModeIndices", BindingFlags.NonPublic | BindingFlags.Static);
                    var lampTransforms = lampTransformsField?.GetValue(null) as IList;
                    var lampRenderers = lampRenderersField?.GetValue(null) as IList;
                    var lastModes = lastModesField?.GetValue(null) as IDictionary;
                    try { lampTransforms?.Clear(); } catch { }
                    try { lampRenderers?.Clear(); } catch { }
                    try { lastModes?.Clear(); } catch { }
                }
                catch (Exception ex) { Debug.LogWarning("[WelbeNix] Error clearing internal static collections: " + ex); }
            }
            catch (Exception ex)
            {
                Debug.LogError("[WelbeNix] Cleanup patch failed: " + ex);
            }
        }
    }
}
