/*
 * While the local player sits in a vehicle, recomputes where each on-screen nav icon goes after
 * the game's own update has placed it. It takes the icon's world position plus screen offset and,
 * for tracked entities, head height, projects it through the vehicle camera temporarily set to
 * VehicleCameraCycle's computed pose, then pins it to the screen edge or hides it when it is
 * behind the camera. It also removes other entries in the owner's icon list that point at the same
 * NavObject, and finally writes the position in XUi space. Every member of the nested icon type is
 * reached by reflection using field names.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;


namespace WelbeNix
{
    // ---------------------------------------------------------------
    // Patch the nested OnScreenIcon.Update so we can intercept
    // screen-space icon placement without touching the parent
    // XUiC_OnScreenIcons.
    // Targets OnScreenIcon.Update
    // (Vector3 offset, Vector3 playerPosition, Vector3 cameraForward, XUi xui, ref int depth)
    // ---------------------------------------------------------------
    [HarmonyPatch]
    public static class Patch_XUiC_OnScreenIcons_Update
    {
        // dynamically locate the nested child type
        static MethodBase TargetMethod()
        {
            // The nested type is found by its "+"-joined name; when it is absent, null is returned
            // instead of a method.
            var childType = AccessTools.TypeByName("XUiC_OnScreenIcons+OnScreenIcon");
            if (childType == null)
                return null;
            return AccessTools.Method(
                childType,
                "Update",
                new Type[] { typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(XUi), typeof(int).MakeByRefType() });
        }

        // patch points at nested instance — __instance is the OnScreenIcon instance
        public static void Postfix(
            object __instance,
            Vector3 offset,
            Vector3 playerPosition,
            Vector3 cameraForward,
            XUi xui,
            ref int depth)
        {
            try
            {
                var vcc = VehicleCameraCycle.Instance;
                // On foot, or with no camera-cycle instance, the placement made by the game's
                // update is left as it is.
                if (vcc == null || vcc.player == null || !(vcc.player.AttachedToEntity is EntityVehicle))
                    return; // only patch for vehicles where camera state matters.

                // reuse nested type & fields
                Type childType = __instance.GetType();
                // Fields are looked up on every call; if one is missing, GetValue on the null
                // result throws and the outer catch logs it.
                var transformField = AccessTools.Field(childType, "Transform");
                var screenSettingsField = AccessTools.Field(childType, "ScreenSettings");
                var navObjectField = AccessTools.Field(childType, "NavObject");

                Transform tr = transformField.GetValue(__instance) as Transform;
                if (tr == null) return;
                NavObject navObj = navObjectField.GetValue(__instance) as NavObject;
                NavObjectScreenSettings screenSettings = screenSettingsField.GetValue(__instance) as NavObjectScreenSettings;
                if (navObj == null || screenSettings == null) return;

                // nav-object base world position + ScreenSettings.Offset
                Vector3 iconPosition = navObj.GetPosition() + screenSettings.Offset;
                // Head offset applies only to icons tracking an entity: the entity's eye height
                // plus its class's head offset.
                if (screenSettings.UseHeadOffset && navObj.TrackType == NavObject.TrackTypes.Entity && navObj.TrackedEntity != null)
                {
                    iconPosition.y += navObj.TrackedEntity.GetEyeHeight();
                    iconPosition += navObj.TrackedEntity.EntityClass.NavObjectHeadOffset;
                }

                // Use the vehicle camera; fall back to the player's final
                // camera or the main camera.
                // When a vehicle-camera mode is active we temporarily override the
                // camera's world pose with the computed pose (camPos/camRot) so
                // WorldToViewportPoint maps icon positions correctly in yaw/pitch.
                var vehCamComp = vcc.cameraController?.GetComponent<Camera>();
                // Prefers a Camera on the cycle's controller, then the player's final camera, then
                // Camera.main.
                Camera vehicleCam = vehCamComp != null
                    ? vehCamComp
                    : (vcc.player?.finalCamera ?? Camera.main);
                if (vehicleCam == null) return;

                // The default third-person mode projects with the camera's own pose; every other
                // mode uses GetCameraPose, except that a zero position is treated as no pose and
                // the real transform is used instead.
                bool needsPoseOverride = !VehicleCameraCycle.IsCurrentMode(VehicleCameraModeType.DefaultThirdPerson);
                if (needsPoseOverride)
                {
                    Vector3 chkPos; Quaternion chkRot;
                    vcc.GetCameraPose(out chkPos, out chkRot);
                    if (chkPos == Vector3.zero) needsPoseOverride = false;
                }
                Vector3 savedPos = default;
                Quaternion savedRot = default;
                if (needsPoseOverride)
                {
                    // The camera transform is borrowed: its pose is saved, overwritten for one
                    // WorldToViewportPoint call and restored right after, so the camera ends the
                    // call with the pose it started with.
                    savedPos = vehicleCam.transform.position;
                    savedRot = vehicleCam.transform.rotation;
                    Vector3 camPos; Quaternion camRot;
                    vcc.GetCameraPose(out camPos, out camRot);
                    vehicleCam.transform.SetPositionAndRotation(camPos, camRot);
                }
                Vector3 viewportPoint = vehicleCam.WorldToViewportPoint(iconPosition);
                // Viewport z is the distance along the camera's forward axis; zero or less means
                // the point is on or behind the camera plane.
                bool isBehindCamera = viewportPoint.z <= 0f;
                if (needsPoseOverride)
                {
                    vehicleCam.transform.SetPositionAndRotation(savedPos, savedRot);
                }
                if (screenSettings.ShowOffScreen)
                {
                    // Margins are 30 pixels turned into viewport fractions, and a text label adds
                    // another 30 pixels to the label-side margin, which bounds the lower end of y.
                    // On a 1920x1080 screen, iconMargin is about 0.0156 and, with a label,
                    // topMarginV is 60/1080, about 0.056.
                    float iconMargin = 30f / Screen.width;
                    float iconMarginV = 30f / Screen.height;
                    float labelH = screenSettings.ShowTextType != NavObjectScreenSettings.ShowTextTypes.None ? 30f : 0f;
                    float topMarginV = (30f + labelH) / Screen.height;
                    if (isBehindCamera)
                    {
                        // A point behind the camera projects mirrored, so x is flipped and y is
                        // pushed to the nearer edge: y 0.7 becomes 1 - topMarginV, and y 0.3
                        // becomes topMarginV.
                        viewportPoint.x = 1f - viewportPoint.x;
                        viewportPoint.y = viewportPoint.y >= 0.5f ? 1f - topMarginV : topMarginV;
                    }
                    viewportPoint.x = Mathf.Clamp(viewportPoint.x, iconMargin, 1f - iconMargin);
                    viewportPoint.y = Mathf.Clamp(viewportPoint.y, topMarginV, 1f - iconMarginV);
                    iconPosition = new Vector3(viewportPoint.x * Screen.width, viewportPoint.y * Screen.height, 0f);
                }
                else
                {
                    if (isBehindCamera)
                    {
                        // Without off-screen display, an icon behind the camera is parked at
                        // NavObject.InvalidPos and the rest is skipped, including the duplicate
                        // cleanup.
                        tr.localPosition = NavObject.InvalidPos;
                        return;
                    }
                    iconPosition = new Vector3(viewportPoint.x * Screen.width, viewportPoint.y * Screen.height, 0f);
                }

                // use the XUi instance passed to the hook (no need to call XUiC_OnScreenIcons.xui which is an instance property)
                if (xui == null) return;
                // cleanup duplicate child icons for the same NavObject in a single screenIconList
                try
                {
                    var ownerField = AccessTools.Field(__instance.GetType(), "Owner");
                    var ownerObj = ownerField != null ? ownerField.GetValue(__instance) : null;
                    if (ownerObj != null)
                    {
                        var listField = AccessTools.Field(ownerObj.GetType(), "screenIconList");
                        var childListObj = listField != null ? listField.GetValue(ownerObj) as System.Collections.IList : null;
                        if (childListObj != null)
                        {
                            // Walks the owner's screenIconList backwards so RemoveAt does not
                            // shift entries still to be visited; each other entry with the same
                            // NavObject is flagged ReadyForUnload, deactivated and removed,
                            // leaving this instance as the one shown. Any reflection failure ends
                            // the cleanup without a message.
                            for (int i = childListObj.Count - 1; i >= 0; i--)
                            {
                                var child = childListObj[i];
                                if (child == __instance) continue;
                                var childNavObj = AccessTools.Field(child.GetType(), "NavObject").GetValue(child) as NavObject;
                                if (childNavObj == null || childNavObj != navObj) continue;
                                // mark older child for removal to avoid visual dupes
                                AccessTools.Field(child.GetType(), "ReadyForUnload").SetValue(child, true);
                                var childTrans = AccessTools.Field(child.GetType(), "Transform").GetValue(child) as Transform;
                                if (childTrans != null) childTrans.gameObject.SetActive(false);
                                childListObj.RemoveAt(i);
                            }
                        }
                    }
                }
                catch { }

                // Converts the screen-pixel position to XUi coordinates, drops z, and makes the
                // icon active whatever state the game's update left it in.
                Vector3 xuiPosition = xui.TranslateScreenVectorToXuiVector(iconPosition);
                tr.localPosition = new Vector3(xuiPosition.x, xuiPosition.y, 0f);
                tr.gameObject.SetActive(true);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                UnityEngine.Debug.LogError("[WelbeNix] Patch_XUiC_OnScreenIcons_Update.Postfix error: " + ex.Message);
            }
        }
    }
}
