using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using WelbeNix;

// ---------------------------------------------------------------------------
// Vehicle-aware compass icon positioning
//
// This Prefix replaces the vanilla updateNavObjects and places icons on the
// horizontal compass strip relative to the yaw of the visible vehicle camera
// (or the player's camera when on foot).
// ---------------------------------------------------------------------------
[HarmonyPatch(typeof(XUiC_CompassWindow), "updateNavObjects")]
public class Patch_XUiC_CompassWindow_updateNavObjects
{
    /// <summary>
    /// Runs before any other prefix on updateNavObjects; returning false here skips the vanilla
    /// method and any prefix that would run after it.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static bool Prefix(
        EntityPlayerLocal localPlayer,
        ref int waypointSpriteIndex,
        XUiC_CompassWindow __instance)
    {
        // Every early exit returns false, so on missing data the original never runs and no
        // compass icons are placed that frame.
        if (localPlayer == null || __instance == null || __instance.waypointSpriteList == null)
            return false;

        NavObjectManager nom = NavObjectManager.Instance;
        if (nom == null || nom.NavObjectList == null)
            return false;

        // compassHalf is the strip centre in local units; an icon straight ahead lands at x =
        // compassHalf.
        float compassHalf  = __instance.ViewComponent.Size.x * 0.5f;
        // Widening by 15% lets icons at the band edge reach past the visible strip edge, e.g.
        // width 400 gives half 200 and clamp 230.
        float compassClamp = compassHalf * 1.15f;

        // ── Horizontal-only aim direction ────────────────────────────────────
        // In a vehicle, use the computed rotation of the current camera mode,
        // which is what the player sees.
        Vector3 camForward, camRight;
        VehicleCameraCycle vcc = VehicleCameraCycle.Instance;

        // Check if player is in a vehicle
        bool isVehicle = localPlayer.AttachedToEntity is EntityVehicle;

        // All four checks are needed before indexing cameraModes; otherwise it falls back to the
        // player camera.
        if (isVehicle 
            && vcc != null 
            && vcc.cameraModes != null 
            && vcc.currentModeIndex >= 0 
            && vcc.currentModeIndex < vcc.cameraModes.Count)
        {
            // Use the live camera rotation directly (smoothly updated every frame)
            Quaternion liveRotation = vcc.cameraModes[vcc.currentModeIndex].computedRotation;
            // Flattening onto the ground plane drops camera pitch, so looking up or down does not
            // shift icons sideways.
            camForward = Vector3.ProjectOnPlane(liveRotation * Vector3.forward, Vector3.up).normalized;
            camRight   = Vector3.ProjectOnPlane(liveRotation * Vector3.right,   Vector3.up).normalized;
        }
        else
        {
            // On-foot or no valid camera mode: use player eyes
            Transform ct = localPlayer.cameraTransform;
            if (ct == null) return false;
            camForward = Vector3.ProjectOnPlane(ct.forward, Vector3.up).normalized;
            camRight   = Vector3.ProjectOnPlane(ct.right,   Vector3.up).normalized;
        }

        // ── Reference position (vehicle or player — XZ only) ─────────────────
        Entity posEnt = localPlayer.AttachedToEntity != null
            ? localPlayer.AttachedToEntity : (Entity)localPlayer;
        // Distances are measured from the vehicle when mounted, so they match the vehicle and not
        // the seat offset.
        Vector3 posRaw = posEnt.GetPosition();
        Vector2 refXZ      = new Vector2(posRaw.x, posRaw.z);

        // Unit vectors used by the compass portion of the loop
        Vector2 compFwd   = new Vector2(camForward.x, camForward.z); compFwd.Normalize();
        // Normalizing again keeps the dot products below true cosines once the Y part is dropped.
        Vector2 compRight = new Vector2(camRight.x,   camRight.z);   compRight.Normalize();
        // ── Main loop ────────────────────────────────────────────────────────
        List<NavObject> navList = nom.NavObjectList;
        for (int wi = 0; wi < navList.Count; wi++)
        {
            NavObject navObj = navList[wi];
            if (navObj.hiddenOnCompass || !navObj.IsValid()) continue;
            // Each placed icon uses one sprite slot; once the pool is full, the remaining nav
            // objects are dropped for this frame.
            if (waypointSpriteIndex >= __instance.waypointSpriteList.Count) break;

            NavObjectCompassSettings settings = navObj.CurrentCompassSettings;
            if (settings == null) continue;

            // World-space position (XZ)
            Vector3 navPosV3 = navObj.GetPosition();
            // Adding Origin.position moves the nav position into the same space as GetPosition on
            // the entity, so refXZ and navXZ can be subtracted.
            Vector2 navXZ    = new Vector2(
                navPosV3.x + Origin.position.x,
                navPosV3.z + Origin.position.z);

            Vector2 toNavXZ   = navXZ - refXZ;
            float   navDist   = toNavXZ.magnitude;

            if (navDist < settings.MinDistance) continue;

            float maxDist = navObj.GetMaxDistance(settings, localPlayer);
            // A max distance of -1 means no upper limit.
            if (maxDist != -1.0 && navDist > maxDist) continue;

            // Cleared when the hot-zone overlay takes this slot, which then skips normal compass
            // placement below.
            bool usePlaceBlock = true;
            string spriteName  = navObj.GetSpriteName(settings);

            __instance.waypointSpriteList[waypointSpriteIndex].depth =
                12 + settings.DepthOffset;

            // Hot-zone overlay
            if (settings.HotZone != null)
            {
                float hotRange = 1f;
                if (settings.HotZone.HotZoneType == NavObjectCompassSettings.HotZoneSettings.HotZoneTypes.Treasure)
                {
                    float baseRange = navObj.ExtraData;
                    // The treasure radius comes from passive effects, clamped between 0 and the
                    // radius stored in ExtraData.
                    hotRange = Utils.FastClamp(
                        EffectManager.GetValue(PassiveEffects.TreasureRadius, null, baseRange, localPlayer),
                        0f, baseRange);
                }
                else if (settings.HotZone.HotZoneType == NavObjectCompassSettings.HotZoneSettings.HotZoneTypes.Custom)
                {
                    hotRange = settings.HotZone.CustomDistance;
                }

                if (navDist < hotRange)
                {
                    // hotPulse cycles over 0 to 0.25, so the scale runs 1.25 to 1.5 and the 25px
                    // sprite grows to 31 to 37 px.
                    float hotPulse = Mathf.PingPong(Time.time, 0.25f);
                    float hotScale = 1.25f + hotPulse;
                    __instance.waypointSpriteList[waypointSpriteIndex].atlas =
                        (INGUIAtlas)__instance.xui.GetAtlasByName("UIAtlas", settings.HotZone.SpriteName);
                    __instance.waypointSpriteList[waypointSpriteIndex].spriteName  = settings.HotZone.SpriteName;
                    __instance.waypointSpriteList[waypointSpriteIndex].SetDimensions(
                        (int)(25.0 * hotScale),
                        (int)(25.0 * hotScale));
                    // Hot-zone icons always sit at the strip centre, below the normal icon row at
                    // -16.
                    __instance.waypointSpriteList[waypointSpriteIndex].transform.localPosition =
                        new Vector3(compassHalf, -24f);
                    // hotPulse * 4 spans 0 to 1, so the colour goes fully from the hot-zone colour
                    // to red and back.
                    __instance.waypointSpriteList[waypointSpriteIndex].color =
                        Color.Lerp(settings.HotZone.Color, Color.red, hotPulse * 4f);
                    // Moves to the next slot because this one is now the overlay; the
                    // vertical-icon block below writes to that next slot when the pool has one.
                    waypointSpriteIndex++;
                    usePlaceBlock = false;
                }
            }

            if (settings.ShowVerticalCompassIcons && waypointSpriteIndex < __instance.waypointSpriteList.Count)
            {
                __instance.waypointSpriteList[waypointSpriteIndex].flip = UIBasicSprite.Flip.Nothing;
                float eyeY = localPlayer.GetPosition().y - Origin.position.y;
                // Up and down sprites are picked against the player's height, not the vehicle's,
                // with the configured offsets.
                if (navPosV3.y < (double)eyeY + settings.ShowDownOffset)
                    spriteName = settings.DownSpriteName;
                else if (navPosV3.y > (double)eyeY + settings.ShowUpOffset)
                    spriteName = settings.UpSpriteName;

                __instance.waypointSpriteList[waypointSpriteIndex].depth = 100;
                __instance.waypointSpriteList[waypointSpriteIndex].atlas =
                    (INGUIAtlas)__instance.xui.GetAtlasByName("UIAtlas", spriteName);
                __instance.waypointSpriteList[waypointSpriteIndex].spriteName = spriteName;
            }

            if (!usePlaceBlock) continue;

            // ── Compass icon positioning ────────────────────────────────────
            Vector2 dirXZ = toNavXZ.normalized;

            // Hide unclamped icons that are outside the forward band
            // of the camera's aim direction.
            if (!settings.IconClamped &&
                Vector2.Dot(dirXZ, compFwd) < 0.75f)
            {
                // The slot is made transparent but not consumed, so the next nav object reuses it.
                __instance.waypointSpriteList[waypointSpriteIndex].color = Color.clear;
                continue;
            }

            float iconScale = navObj.GetCompassIconScale(navDist);

            __instance.waypointSpriteList[waypointSpriteIndex].color =
                navObj.UseOverrideColor ? navObj.OverrideColor : settings.Color;

            // The pulse only applies within 6 units, measured in 3D from the reference entity in
            // the same space as navXZ.
            if (settings.HasPulse && (navPosV3 + Origin.position - posEnt.GetPosition()).magnitude <= 6.0)
            {
                Color pulseFrom = navObj.UseOverrideColor ? navObj.OverrideColor : settings.Color;
                float pulsePhase = Mathf.PingPong(Time.time, 0.5f);
                __instance.waypointSpriteList[waypointSpriteIndex].color =
                    Color.Lerp(Color.grey, pulseFrom, pulsePhase * 4f);
                // pulsePhase runs 0 to 0.5, so the scale grows by up to 0.25 in the second half of
                // the cycle.
                if (pulsePhase > 0.25f) iconScale += pulsePhase - 0.25f;
            }

            __instance.waypointSpriteList[waypointSpriteIndex].atlas =
                (INGUIAtlas)__instance.xui.GetAtlasByName("UIAtlas", spriteName);
            __instance.waypointSpriteList[waypointSpriteIndex].spriteName = spriteName;

            __instance.waypointSpriteList[waypointSpriteIndex]
                .SetDimensions(
                    (int)(25.0 * iconScale),
                    (int)(25.0 * iconScale));

            if (Vector2.Dot(dirXZ, compFwd) >= 0.75f)
            {
                // Dead-ahead band: linear interpolation across compass width
                float xPos = compassHalf + Vector2.Dot(dirXZ, compRight) * compassClamp;
                __instance.waypointSpriteList[waypointSpriteIndex]
                    .transform.localPosition = new Vector3(xPos, -16f);
            }
            else
            {
                // Outside band: place icon at a fixed offset on the nearer side
                float cornerX = compassHalf
                    + (Vector2.Dot(dirXZ, compRight) < 0.0 ? -0.675f : 0.675f) * compassClamp;
                __instance.waypointSpriteList[waypointSpriteIndex]
                    .transform.localPosition = new Vector3(cornerX, -16f);
            }

            if (!navObj.IsActive)
            {
                Color baseColor = navObj.UseOverrideColor ? navObj.OverrideColor : settings.Color;
                // A MinFadePercent of -1 turns fading off, so inactive icons keep their full
                // colour.
                if (settings.MinFadePercent != -1.0)
                {
                    if (settings.MinFadePercent > iconScale)
                        iconScale = settings.MinFadePercent;
                    // The colour is multiplied by the scale, so alpha also fades; the icon size
                    // was already set above.
                    __instance.waypointSpriteList[waypointSpriteIndex].color = baseColor * iconScale;
                }
                else
                    __instance.waypointSpriteList[waypointSpriteIndex].color = baseColor;
            }

            waypointSpriteIndex++;
        }

        return false; // skip original updateNavObjects
    }
}
