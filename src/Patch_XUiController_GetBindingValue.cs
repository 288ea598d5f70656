using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WelbeNix;

// ---------------------------------------------------------------------------
// Patch_XUiController_GetBindingValue
//
// Intercepts the compass window's "compass_rotation" binding and returns the
// yaw of the visible vehicle camera, so the compass strip rotates with the
// camera the player is actually looking through.
// ---------------------------------------------------------------------------
[HarmonyPatch]
public class Patch_XUiController_GetBindingValue
{
    static MethodBase TargetMethod()
    {
        // The first parameter is a by-ref string, matching the _value parameter of the prefix.
        return AccessTools.Method(
            typeof(XUiController),
            "GetBindingValue",
            new Type[] { typeof(string).MakeByRefType(), typeof(string) });
    }

    static bool Prefix(ref bool __result, ref string _value, string _bindingName, XUiController __instance)
    {
        // Runs on every binding request of every controller, so any other name returns straight to
        // vanilla.
        if (_bindingName != "compass_rotation")
            return true; // let vanilla handle all other bindings

        XUiC_CompassWindow compassWindow = __instance as XUiC_CompassWindow;
        if (compassWindow == null)
            return true;

        EntityPlayerLocal localPlayer = compassWindow.localPlayer;
        if (localPlayer == null)
            return true;

        // Compute the correct yaw angle for the compass view-arrow strip.
        float angle;

        EntityVehicle veh = localPlayer.AttachedToEntity as EntityVehicle;
        // In yaw modes the compass follows the vehicle heading plus the camera's yaw offset, not
        // the raw camera transform.
        if (veh != null && IsVehicleYawMode())
        {
            // Seat / XML / Unity cameras: vehicle yaw plus the camera's yaw offset
            angle = veh.transform.eulerAngles.y + VehicleCameraCycle.GetCurrentOffsetYaw();
        }
        else if (veh != null && VehicleCameraCycle.IsCurrentMode(VehicleCameraModeType.UnityCamera360))
        {
            // 360° cameras: use live computed rotation
            VehicleCameraCycle vcc = VehicleCameraCycle.Instance;
            // If the 360 mode data is not valid, it falls back to the same heading-plus-offset
            // formula.
            if (vcc != null && vcc.cameraModes != null && vcc.currentModeIndex >= 0 && vcc.currentModeIndex < vcc.cameraModes.Count)
            {
                Quaternion rot = vcc.cameraModes[vcc.currentModeIndex].computedRotation;
                angle = rot.eulerAngles.y;
            }
            else
            {
                angle = veh.transform.eulerAngles.y + VehicleCameraCycle.GetCurrentOffsetYaw();
            }
        }
        else
        {
            // In all other cases: use the player's Unity camera
            Camera cam = localPlayer.playerCamera;
            // With no camera, vanilla computes the value instead.
            if (cam == null)
                return true;
            angle = cam.transform.eulerAngles.y;
        }

        // Wrap to [0, 360) and format as an invariant-culture string (period decimal).
        _value = Mathf.Repeat(angle, 360f).ToString(CultureInfo.InvariantCulture);
        __result = true;
        return false; // skip vanilla — we've provided the correct value
    }

    /// <summary>True when in any mode with horizontal yaw (seat, XML or Unity camera).</summary>
    static bool IsVehicleYawMode()
    {
        for (int i = 0; i < VehicleYawModes.Length; i++)
            if (VehicleCameraCycle.IsCurrentMode(VehicleYawModes[i])) return true;
        return false;
    }

    /// <summary>
    /// UnityCamera360 is left out on purpose because it is handled by its own branch above.
    /// </summary>
    static readonly VehicleCameraModeType[] VehicleYawModes = new[]
    {
        VehicleCameraModeType.Seat,
        VehicleCameraModeType.CameraXML_180,
        VehicleCameraModeType.CameraXML_Fixed,
        VehicleCameraModeType.UnityCamera,
        VehicleCameraModeType.UnityCamera180
    };
}
