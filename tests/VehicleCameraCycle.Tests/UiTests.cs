/*
 * Tests the UI-facing parts of the camera mod: the reload console command, the compass strip and
 * the on-screen icons. These must follow the vehicle camera mode's pose, not the game camera. It
 * also tests the keybind lookup chain and the static queries other code calls. Tests often reset
 * the game camera to the player's view before asking the UI, so only the mod's stored pose can
 * explain the result. Shared files, PlayerPrefs, culture, singletons and the static Answer hook
 * are restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using WelbeNix;
using Xunit;
using static CameraTests;
using HotZoneTypes = NavObjectCompassSettings.HotZoneSettings.HotZoneTypes;
using OnScreenIcon = XUiC_OnScreenIcons.OnScreenIcon;

namespace ZenvovanRoot
{
    // The keybind mod's entry point, as SafeBinds looks it up. It answers null ("no answer")
    // unless a test sets Answer.
    public static class VehicleKeybinds
    {
        /// <summary>
        /// Static, so a test can install a reply and later tests see none once it is set back to
        /// null; its arguments are vehicle type, player id, action id and fallback.
        /// </summary>
        public static Func<string, int, string, KeyCode, object> Answer;

        /// <summary>
        /// Any object may come back; the tests return a KeyCode, a string or null to cover each way
        /// SafeBinds reads the answer.
        /// </summary>
        public static object GetKey(string vehType, int playerId, string actionId, KeyCode fallback) =>
            Answer?.Invoke(vehType, playerId, actionId, fallback);
    }
}

public class UiTests
{
    [Fact]
    public void ConsoleReloadRereadsTheXmlAndRebuildsTheModes()
    {
        // The shipped XML is read before the change, written back in finally and reloaded through
        // the short name rcxml, so later tests see the shipped modes again.
        string original = File.ReadAllText(ConfigPath);
        GameHost host = Start(seat: 0);
        Assert.Contains(VehicleCameraCycle.Instance.cameraModes, m => m.modeType == VehicleCameraModeType.CinematicCamera);
        try
        {
            // cinematic="false" drops the cinematic mode from the rebuilt list.
            File.WriteAllText(ConfigPath, "<CameraConfigs><CinematicCamera cinematic=\"false\" filter=\"true\"/></CameraConfigs>");
            // ExecuteSync returns the command's output lines, which the checks read directly.
            List<string> lines = SdtdConsole.Instance.ExecuteSync("reloadcameraxml", null);

            Assert.Contains("[CameraXML] Camera XML reloaded successfully.", lines);
            Assert.DoesNotContain(VehicleCameraCycle.Instance.cameraModes, m => m.modeType == VehicleCameraModeType.CinematicCamera);
        }
        finally
        {
            File.WriteAllText(ConfigPath, original);
            SdtdConsole.Instance.ExecuteSync("rcxml", null);
        }
    }

    [Fact]
    public void ConsoleReloadRefusesWithoutManagerAndOnADedicatedServer()
    {
        GameHost host = GameHost.Start();
        // The manager is created in the first frame, so there is none yet.
        Assert.Equal(new[] { "[CameraXML] VehicleCameraCycle instance not found." }, SdtdConsole.Instance.ExecuteSync("rcxml", null));

        host.Frames(1);
        Assert.NotNull(VehicleCameraCycle.Instance);
        try
        {
            // IsDedicatedServer is static and reset in finally; while it is set the command
            // refuses even though a manager exists.
            GameManager.IsDedicatedServer = true;
            Assert.Equal(new[] { "[CameraXML] Command not available on dedicated servers." }, SdtdConsole.Instance.ExecuteSync("rcxml", null));
        }
        finally
        {
            GameManager.IsDedicatedServer = false;
        }
    }

    [Fact]
    public void CompassPlacesIconsFromTheVehicleCameraYawAndFromThePlayerCameraOnFoot()
    {
        GameHost host = Start(seat: 0);
        CycleTo(host, VehicleCameraModeType.CameraXML_360);
        // Mouse X -60 turns the 360 view 60 degrees to the left of the vehicle.
        Input.SetAxis("Mouse X", -60f);
        host.Frames(1);
        // The game's own camera script has turned its camera back before the UI updates.
        host.Camera.transform.rotation = Quaternion.identity;

        // The returned sprites are those given a slot this frame, in slot order.
        List<UISprite> sprites = host.UpdateCompass().sprites;

        // Camera yaw -60: waypoint 0 (ahead right) leaves the band and, unclamped, is hidden and
        // its slot reused; waypoint 1 (left) comes into the band; waypoint 2 (behind) sits in the
        // left corner.
        Assert.Equal(2, sprites.Count);
        Near(new Vector3(153.89f, -16f, 0f), sprites[0].transform.localPosition, 0.05f);
        Assert.Equal(Color.white, sprites[0].color);
        Near(new Vector3(44.75f, -16f, 0f), sprites[1].transform.localPosition, 0.05f);

        host.Vehicle.Dismount(host.Player);
        host.Frames(2);
        // On foot at (-2,0,0), looking straight at waypoint 0.
        host.Camera.transform.rotation = Quaternion.LookRotation(new Vector3(22f, 0f, 50f));
        // Waypoint 0 lands at the strip centre x 200, and all three waypoints get a slot.
        sprites = host.UpdateCompass().sprites;
        Assert.Equal(3, sprites.Count);
        Near(new Vector3(200f, -16f, 0f), sprites[0].transform.localPosition, 0.05f);
    }

    /// <summary>
    /// dx and dz are the sine and cosine of the bearing. Inside the band the expected x fits 200 +
    /// 230 × sine; for example, 40 degrees gives 200 + 230 × 0.6428 ≈ 347.84. Outside the band,
    /// clamped icons pin to a corner at 200 ± 155.25, on the right for positive bearings and for
    /// straight behind.
    /// </summary>
    [Theory]
    [InlineData(0.6428f, 0.7660f, true, 347.84f)]  // 40 degrees: inside the band
    [InlineData(0.6691f, 0.7431f, true, 355.25f)]  // 42 degrees: right corner
    [InlineData(-0.6691f, 0.7431f, true, 44.75f)]  // -42 degrees: left corner
    [InlineData(0f, -1f, true, 355.25f)]           // straight behind: right corner
    [InlineData(0.6428f, 0.7660f, false, 347.84f)]
    [InlineData(0.6691f, 0.7431f, false, float.NaN)] // unclamped outside the band: hidden
    public void CompassForwardBandAndCornerPlacement(float dx, float dz, bool clamped, float expectedX)
    {
        GameHost host = GameHost.Start();
        NavObjectManager.Instance.NavObjectList.Clear();
        // The player stands at (0,0,-10) looking along +Z.
        AddNav(new Vector3(20f * dx, 0f, -10f + 20f * dz), new NavObjectCompassSettings { SpriteName = "waypoint", IconClamped = clamped });

        int used = 0;
        // updateNavObjects counts placed icons in used; a hidden icon leaves it at 0 and its
        // sprite cleared.
        host.Compass.updateNavObjects(host.Player, ref used);

        if (float.IsNaN(expectedX))
        {
            Assert.Equal(0, used);
            Assert.Equal(Color.clear, host.Compass.waypointSpriteList[0].color);
            return;
        }
        Assert.Equal(1, used);
        Near(new Vector3(expectedX, -16f, 0f), host.Compass.waypointSpriteList[0].transform.localPosition, 0.05f);
    }

    /// <summary>
    /// From player to icon is (3, 0, 4), which is 5 units. Treasure zones use ExtraData as the
    /// radius and Custom zones use CustomDistance, each ignoring the other: a radius of 10 is hot
    /// and 4 is not.
    /// </summary>
    [Theory]
    [InlineData(HotZoneTypes.Treasure, 10f, 0f, true)]
    [InlineData(HotZoneTypes.Treasure, 4f, 10f, false)]
    [InlineData(HotZoneTypes.Custom, 10f, 4f, false)]
    [InlineData(HotZoneTypes.Custom, 0f, 10f, true)]
    public void CompassHotZoneTakesItsSlotAtTheStripCentre(HotZoneTypes type, float extraData, float customDistance, bool hot)
    {
        GameHost host = GameHost.Start();
        NavObjectManager.Instance.NavObjectList.Clear();
        var hotZone = new NavObjectCompassSettings.HotZoneSettings { HotZoneType = type, CustomDistance = customDistance, SpriteName = "hotzone" };
        // 5 units from the player, ahead right.
        NavObject nav = AddNav(new Vector3(3f, 0f, -6f), new NavObjectCompassSettings { SpriteName = "waypoint", IconClamped = true, HotZone = hotZone });
        nav.ExtraData = extraData;
        AddNav(new Vector3(0f, 0f, 20f), new NavObjectCompassSettings { SpriteName = "next", IconClamped = true });

        List<UISprite> sprites = host.UpdateCompass().sprites;

        Assert.Equal(2, sprites.Count);
        Assert.Equal(hot ? "hotzone" : "waypoint", sprites[0].spriteName);
        // Hot: the hot-zone sprite sits at the centre, 8 lower at y -24. Not hot: the waypoint
        // sits at its bearing, 200 + 230 × sin 36.87° = 338.
        Near(hot ? new Vector3(200f, -24f, 0f) : new Vector3(338f, -16f, 0f), sprites[0].transform.localPosition, 0.05f);
        // The next icon takes the following slot either way.
        Assert.Equal("next", sprites[1].spriteName);
    }

    /// <summary>
    /// Against the offsets +2 and -2: height 10 shows the up sprite, -5 the down sprite, and 1 the
    /// plain waypoint.
    /// </summary>
    [Theory]
    [InlineData(10f, "up")]
    [InlineData(-5f, "down")]
    [InlineData(1f, "waypoint")]
    public void CompassVerticalIconsFollowTheHeightOffsets(float y, string sprite)
    {
        GameHost host = GameHost.Start();
        NavObjectManager.Instance.NavObjectList.Clear();
        AddNav(new Vector3(0f, y, 20f), new NavObjectCompassSettings
        {
            SpriteName = "waypoint", ShowVerticalCompassIcons = true, UpSpriteName = "up", DownSpriteName = "down",
            ShowUpOffset = 2f, ShowDownOffset = -2f
        });

        List<UISprite> sprites = host.UpdateCompass().sprites;

        Assert.Equal(sprite, Assert.Single(sprites).spriteName);
        // The single icon's depth is 100 in each case.
        Assert.Equal(100, sprites[0].depth);
    }

    /// <summary>
    /// Active icons stay at 1. An inactive icon fades to its distance scale of 0.75 unless
    /// MinFadePercent is higher (0.9), and a negative minimum leaves it at 1.
    /// </summary>
    [Theory]
    [InlineData(true, 0.5f, 1f)]
    [InlineData(false, -1f, 1f)]
    [InlineData(false, 0.5f, 0.75f)]
    [InlineData(false, 0.9f, 0.9f)]
    public void CompassFadesInactiveIconsDownToMinFadePercent(bool active, float minFade, float factor)
    {
        GameHost host = GameHost.Start();
        NavObjectManager.Instance.NavObjectList.Clear();
        // Half the max distance away: icon scale 0.75.
        NavObject nav = AddNav(new Vector3(0f, 0f, 40f), new NavObjectCompassSettings { SpriteName = "waypoint", MaxDistance = 100f, MinFadePercent = minFade });
        nav.IsActive = active;

        UISprite sprite = Assert.Single(host.UpdateCompass().sprites);

        // Red and alpha both carry the fade factor.
        Assert.Equal(factor, sprite.color.r, 3);
        Assert.Equal(factor, sprite.color.a, 3);
    }

    [Fact]
    public void CompassStopsAtTheSpritePoolAndSkipsMissingData()
    {
        GameHost host = GameHost.Start();
        XUiC_CompassWindow compass = host.Compass;
        int used = 0;
        // Missing data: nothing placed and nothing thrown, with the three waypoints in the list.
        compass.updateNavObjects(null, ref used);
        Transform cameraTransform = host.Player.cameraTransform;
        host.Player.cameraTransform = null;
        compass.updateNavObjects(host.Player, ref used);
        host.Player.cameraTransform = cameraTransform;
        List<UISprite> pool = compass.waypointSpriteList;
        compass.waypointSpriteList = null;
        compass.updateNavObjects(host.Player, ref used);
        compass.waypointSpriteList = pool;
        NavObjectManager manager = NavObjectManager.Instance;
        // Instance is static, so finally restores it even if the call throws.
        try
        {
            NavObjectManager.Instance = null;
            compass.updateNavObjects(host.Player, ref used);
        }
        finally
        {
            NavObjectManager.Instance = manager;
        }
        Assert.Equal(0, used);

        // Nav objects that cannot or may not be shown take no slot.
        AddNav(new Vector3(0f, 0f, 20f), null);
        AddNav(new Vector3(0f, 0f, 20f), new NavObjectCompassSettings { IconClamped = true }).hiddenOnCompass = true;
        manager.NavObjectList.Add(new NavObject { TrackType = NavObject.TrackTypes.Entity, CurrentCompassSettings = new NavObjectCompassSettings { IconClamped = true } });
        AddNav(new Vector3(0f, 0f, 20f), new NavObjectCompassSettings { IconClamped = true, MinDistance = 50f });
        AddNav(new Vector3(0f, 0f, 20f), new NavObjectCompassSettings { IconClamped = true, MaxDistance = 10f });
        Assert.Equal(3, host.UpdateCompass().sprites.Count);

        // Ten more than the six sprites: the pool limit ends the frame.
        for (int i = 0; i < 10; i++)
            AddNav(new Vector3(i, 0f, 20f), new NavObjectCompassSettings { IconClamped = true });
        // That makes 3 + 10 = 13 candidates, capped at the 6 pooled sprites.
        Assert.Equal(6, host.UpdateCompass().sprites.Count);

        // A hot zone with vertical icons in the last slot: its overlay fills the pool and the
        // vertical icon has no slot left.
        var hotZone = new NavObjectCompassSettings.HotZoneSettings { HotZoneType = HotZoneTypes.Custom, CustomDistance = 1000f, SpriteName = "hotzone" };
        // Index 10 comes after the three waypoints, the five skipped entries and two of the ten,
        // so slots 0 to 4 are taken and this object gets slot 5. CustomDistance 1000 makes it hot.
        manager.NavObjectList.Insert(10, new NavObject { TrackedPosition = new Vector3(0f, 0f, 20f), CurrentCompassSettings = new NavObjectCompassSettings { HotZone = hotZone, ShowVerticalCompassIcons = true } });
        Assert.Equal("hotzone", host.UpdateCompass().sprites[5].spriteName);
    }

    [Fact]
    public void CompassRotationIsTheVisibleCameraYaw()
    {
        // The culture is saved and restored in finally so later tests parse numbers as before.
        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            // A comma culture: the binding must still use a period.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            GameHost host = GameHost.Start();
            // Vehicle yaw 350 tests the wrap: 350 + 30.5 = 380.5, reported as 20.5.
            host.Vehicle.transform.rotation = Quaternion.Euler(0f, 350f, 0f);
            host.Frames(1);
            host.Vehicle.Mount(host.Player, 0);
            host.Frames(1);
            CycleTo(host, VehicleCameraModeType.UnityCamera180);
            Input.SetAxis("Mouse X", 30.5f);
            host.Frames(1);
            // Between the mod's LateUpdate and the UI the game's camera may point elsewhere.
            host.Camera.transform.rotation = Quaternion.Euler(0f, 123f, 0f);
            string rotation = host.UpdateCompass().rotation;
            Assert.DoesNotContain(",", rotation);
            Assert.Equal(20.5f, float.Parse(rotation, CultureInfo.InvariantCulture), 2);

            // In the 360 mode, Mouse X 40 gives 350 + 40 = 390, reported as 30, so the 180 mode's
            // 30.5 does not carry over.
            CycleTo(host, VehicleCameraModeType.UnityCamera360);
            Input.SetAxis("Mouse X", 40f);
            host.Frames(1);
            host.Camera.transform.rotation = Quaternion.Euler(0f, 123f, 0f);
            Assert.Equal(30f, float.Parse(host.UpdateCompass().rotation, CultureInfo.InvariantCulture), 2);

            host.Vehicle.Dismount(host.Player);
            host.Frames(2);
            host.Camera.transform.rotation = Quaternion.Euler(0f, -20f, 0f);
            // On foot the game camera's own yaw is used, and -20 becomes 340.
            Assert.Equal(340f, float.Parse(host.UpdateCompass().rotation, CultureInfo.InvariantCulture), 2);

            string value = "keep";
            // compass_visible gets no answer here: the method returns false and the value is
            // unchanged.
            Assert.False(host.Compass.GetBindingValue(ref value, "compass_visible"));
            Assert.Equal("keep", value);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void OnScreenIconsInAVehicleProjectThroughTheCameraModePose()
    {
        GameHost host = Start(seat: 0);
        CycleTo(host, VehicleCameraModeType.CameraXML_360);
        Input.SetAxis("Mouse X", -20f);
        host.Frames(1);
        // The mode's pose is read first, as the reference for the expected projection.
        VehicleCameraCycle.Instance.GetCameraPose(out Vector3 pos, out Quaternion rot);
        // The game's camera is back at the player's view when the icons update.
        Transform camT = host.Camera.transform;
        camT.SetPositionAndRotation(new Vector3(0f, 1.6f, -10f), Quaternion.identity);
        List<OnScreenIcon> icons = host.Icons.screenIconList;
        // The icon behind gets ShowOffScreen turned off, and a second icon for the same nav object
        // is appended.
        OnScreenIcon[] originals = icons.ToArray();
        originals[2].ScreenSettings.ShowOffScreen = false;
        var duplicate = new OnScreenIcon { Transform = new GameObject("dup").transform, NavObject = originals[0].NavObject, Owner = host.Icons, ScreenSettings = originals[0].ScreenSettings };
        icons.Add(duplicate);

        Vector3? first = host.UpdateIcon(originals[0]);
        Vector3? behind = host.UpdateIcon(originals[2]);

        // Icons sit 1 above the nav object's position, projected through the mode's pose.
        Vector3 vp = Viewport(host.Camera, pos, rot, originals[0].NavObject.GetPosition() + new Vector3(0f, 1f, 0f));
        Near(ToXui(host, vp), first.Value, 0.05f);
        Assert.Null(behind);
        // The update leaves the game camera's pose as it was set.
        Near(new Vector3(0f, 1.6f, -10f), camT.position, 0.05f);
        Assert.Equal(Quaternion.identity, camT.rotation);
        // The duplicate is flagged for unload, deactivated and removed, so the list equals the
        // originals again.
        Assert.True(duplicate.ReadyForUnload);
        Assert.False(duplicate.Transform.gameObject.activeSelf);
        Assert.Equal(originals, icons);
    }

    [Fact]
    public void OnScreenIconsOffScreenClampToTheEdges()
    {
        GameHost host = Start(seat: 0);
        // Default third person: the live camera at (0,1.6,-10) looking along +Z is the view.
        Camera cam = host.Camera;

        // Builds a fresh icon at a point with ShowOffScreen on, with or without a distance label.
        OnScreenIcon Icon(Vector3 at, NavObjectScreenSettings.ShowTextTypes text) => new OnScreenIcon
        {
            Transform = new GameObject("icon").transform,
            NavObject = new NavObject { TrackedPosition = at },
            Owner = host.Icons,
            ScreenSettings = new NavObjectScreenSettings { ShowOffScreen = true, ShowTextType = text }
        };

        // Ahead, far to the left: x clamped 30 px inside the edge.
        Vector3 left = new Vector3(-30f, 1f, 10f);
        // The expected x of -930 is 30 inside the left edge at -960, and y keeps its projected
        // value.
        Near(new Vector3(-930f, ToXui(host, cam.WorldToViewportPoint(left)).y, 0f), host.UpdateIcon(Icon(left, NavObjectScreenSettings.ShowTextTypes.None)).Value, 0.05f);

        // Behind, to the right and below the eye: x mirrored, y pinned to the top.
        Vector3 behind = new Vector3(10f, 1f, -40f);
        // The raw projection of this point behind lands far to the left, and the clamp mirrors it
        // to the right.
        float x = ToXui(host, cam.WorldToViewportPoint(behind)).x;
        Assert.True(x < -100f);
        // A pinned y of 510 is 30 below the top edge at 540; a label makes it 60 below, giving
        // 480.
        Near(new Vector3(-x, 510f, 0f), host.UpdateIcon(Icon(behind, NavObjectScreenSettings.ShowTextTypes.None)).Value, 0.05f);
        // With a label the top margin doubles.
        Near(new Vector3(-x, 480f, 0f), host.UpdateIcon(Icon(behind, NavObjectScreenSettings.ShowTextTypes.Distance)).Value, 0.05f);

        // Behind and above the eye: pinned to the bottom.
        Assert.Equal(-510f, host.UpdateIcon(Icon(new Vector3(0f, 20f, -40f), NavObjectScreenSettings.ShowTextTypes.None)).Value.y, 2);
    }

    [Fact]
    public void OnScreenIconsOnFootKeepTheGamesPlacement()
    {
        GameHost host = GameHost.Start();
        // The manager is created in the first frame and finds the player in the second.
        host.Frames(2);
        List<OnScreenIcon> icons = host.Icons.screenIconList;
        // A duplicate for icon 0's nav object, to show that on foot it is kept.
        icons.Add(new OnScreenIcon { Transform = new GameObject("dup").transform, NavObject = icons[0].NavObject, Owner = host.Icons, ScreenSettings = icons[0].ScreenSettings });

        List<Vector3?> positions = host.UpdateIcons();

        // Unclamped off the left edge, and the one behind hidden, as the game itself does.
        Vector3 vp = host.Camera.WorldToViewportPoint(icons[1].NavObject.GetPosition() + new Vector3(0f, 1f, 0f));
        Near(ToXui(host, vp), positions[1].Value, 0.05f);
        Assert.True(positions[1].Value.x < -1000f);
        Assert.Null(positions[2]);
        // Three icons plus the duplicate: on foot nothing is removed.
        Assert.Equal(4, icons.Count);
    }

    [Fact]
    public void KeybindFromPlayerPrefsCyclesTheCamera()
    {
        try
        {
            // The key is ZenvovanKB_, the vehicle type and the action. With "KeyCode.J" set,
            // tapping K changes nothing while J cycles from default third person to the 360 mode.
            PlayerPrefs.SetString("ZenvovanKB_vehicleTruck_CameraToggle", "KeyCode.J");
            GameHost host = Start(seat: 0);
            Assert.True(VehicleCameraCycle.IsCurrentMode(VehicleCameraModeType.DefaultThirdPerson));

            Input.TapKey(KeyCode.K);
            host.Frames(1);
            Assert.True(VehicleCameraCycle.IsCurrentMode(VehicleCameraModeType.DefaultThirdPerson));

            Input.TapKey(KeyCode.J);
            host.Frames(1);
            Assert.True(VehicleCameraCycle.IsCurrentMode(VehicleCameraModeType.CameraXML_360));
        }
        finally
        {
            // PlayerPrefs outlive the test, so every key is deleted.
            PlayerPrefs.DeleteAll();
        }
    }

    [Fact]
    public void SafeBindsAsksTheKeybindModThenPlayerPrefsThenTheFallback()
    {
        var asked = new List<string>();
        try
        {
            // The values are a lower-case "keycode." prefix, a bare letter and an unknown name,
            // plus an entry under the type veh, which SafeBinds uses when the type is empty or
            // null.
            PlayerPrefs.SetString("ZenvovanKB_vehicleTruck_CameraToggle", "keycode.j");
            PlayerPrefs.SetString("ZenvovanKB_vehicleTruck_FreeLook", "h");
            PlayerPrefs.SetString("ZenvovanKB_vehicleTruck_Shader", "NotAKey");
            PlayerPrefs.SetString("ZenvovanKB_veh_CameraToggle", "L");
            Assert.Equal(KeyCode.J, SafeBinds.GetKey("vehicleTruck", "CameraToggle", KeyCode.K));
            Assert.Equal(KeyCode.H, SafeBinds.GetKey("vehicleTruck", "FreeLook", KeyCode.K));
            // An unparsable value and a missing value both fall back.
            Assert.Equal(KeyCode.K, SafeBinds.GetKey("vehicleTruck", "Shader", KeyCode.K));
            Assert.Equal(KeyCode.K, SafeBinds.GetKey("vehicleTruck", "Unbound", KeyCode.K));
            Assert.Equal(KeyCode.L, SafeBinds.GetKey("", "CameraToggle", KeyCode.K));
            Assert.Equal(KeyCode.L, SafeBinds.GetKey(null, "CameraToggle", KeyCode.K));

            // When the mod answers, a KeyCode or a KeyCode name string is used; a null answer
            // falls through to PlayerPrefs and then the fallback.
            ZenvovanRoot.VehicleKeybinds.Answer = (veh, id, action, fallback) =>
            {
                asked.Add(veh + "/" + id + "/" + action + "/" + fallback);
                return action == "CameraToggle" ? (object)KeyCode.M : action == "FreeLook" ? (object)"KeyCode.N" : null;
            };
            Assert.Equal(KeyCode.M, SafeBinds.GetKey("vehicleTruck", "CameraToggle", KeyCode.K));
            Assert.Equal(KeyCode.N, SafeBinds.GetKey("vehicleTruck", "FreeLook", KeyCode.K));
            // No answer: PlayerPrefs, then the fallback.
            Assert.Equal(KeyCode.K, SafeBinds.GetKey("vehicleTruck", "Shader", KeyCode.K));
            // An empty type reaches the mod as veh with player id -1, as the last recorded call
            // shows.
            Assert.Equal(KeyCode.M, SafeBinds.GetKey("", "CameraToggle", KeyCode.K));
            Assert.Equal("veh/-1/CameraToggle/K", asked.Last());
        }
        finally
        {
            // Answer is static, so it is cleared for later tests.
            ZenvovanRoot.VehicleKeybinds.Answer = null;
            PlayerPrefs.DeleteAll();
        }
    }

    [Fact]
    public void UiCallsFollowTheActiveModeInAVehicleAndThePlayerCameraOnFoot()
    {
        GameHost host = Start(seat: 0);
        CycleTo(host, VehicleCameraModeType.CameraXML_360);
        // Mouse X 40 turns the 360 view 40 degrees to the right of the vehicle.
        Input.SetAxis("Mouse X", 40f);
        host.Frames(1);
        // The game's camera is back at the player's view when other code asks.
        host.Camera.transform.SetPositionAndRotation(new Vector3(0f, 1.6f, -10f), Quaternion.identity);
        // The mode's camera is at (0, 2.5, -6) with yaw 40, and each UI query below must report
        // that pose rather than the game camera's.
        Vector3 chase = new Vector3(0f, 2.5f, -6f);
        Quaternion turned = Quaternion.Euler(0f, 40f, 0f);

        Assert.True(VehicleCameraCycle.IsCurrentMode(VehicleCameraModeType.CameraXML_360));
        Assert.Equal(40f, VehicleCameraCycle.GetCurrentOffsetYaw(), 3);
        VehicleCameraCycle.Instance.GetCameraPose(out Vector3 pos, out Quaternion rot);
        Near(chase, pos, 0.05f);
        Assert.Equal(turned, rot);
        Near(chase, VehicleCameraCycle.GetCameraPositionForUI(host.Player), 0.05f);
        VehicleCameraCycle.GetCameraDirectionForUI(host.Player, out Vector3 forward, out Vector3 right);
        Near(turned * Vector3.forward, forward, 0.05f);
        Near(turned * Vector3.right, right, 0.05f);
        // In this mode the weapon aim stays on the game camera.
        Assert.Same(host.Camera.transform, VehicleCameraCycle.GetWeaponAimTransform(host.Player));

        // The gunner seat's third-person view hands the look to the scope monitor, so aim
        // follows its scope.
        host.Vehicle.Mount(host.Player, 1);
        host.Frames(1);
        CycleTo(host, VehicleCameraModeType.DefaultThirdPerson);
        host.Frames(1);
        // Even once the game points the player's aim at its camera again.
        host.Player.cameraTransform = host.Camera.transform;
        // The monitor aim is found through the mod rather than through cameraTransform, and it
        // sits at the monitor position (0, 2.5, 1).
        Assert.True(VehicleCameraCycle.TryGetScopeMonitorAimTransform(host.Player, out Transform aim));
        Near(new Vector3(0f, 2.5f, 1f), aim.position, 0.05f);
        Assert.Same(aim, VehicleCameraCycle.GetWeaponAimTransform(host.Player));

        host.Vehicle.Dismount(host.Player);
        host.Frames(2);
        host.Camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        // On foot every query falls back to the game camera: no mode, offset 0 and no monitor aim.
        Assert.False(VehicleCameraCycle.IsCurrentMode(VehicleCameraModeType.DefaultThirdPerson));
        Assert.Equal(0f, VehicleCameraCycle.GetCurrentOffsetYaw());
        Assert.False(VehicleCameraCycle.TryGetScopeMonitorAimTransform(host.Player, out _));
        Assert.Same(host.Camera.transform, VehicleCameraCycle.GetWeaponAimTransform(host.Player));
        Near(host.Camera.transform.position, VehicleCameraCycle.GetCameraPositionForUI(host.Player), 0.05f);
        // At camera yaw 90, forward is +X and right is -Z.
        VehicleCameraCycle.GetCameraDirectionForUI(host.Player, out forward, out right);
        Near(Vector3.right, forward, 0.05f);
        Near(Vector3.back, right, 0.05f);
    }

    /// <summary>
    /// Appends to the manager's live list after whatever it already holds, and returns the object
    /// so tests can change it further.
    /// </summary>
    private static NavObject AddNav(Vector3 position, NavObjectCompassSettings settings)
    {
        var nav = new NavObject { TrackedPosition = position, CurrentCompassSettings = settings };
        NavObjectManager.Instance.NavObjectList.Add(nav);
        return nav;
    }

    // Where a camera at the given pose sees a point.
    private static Vector3 Viewport(Camera cam, Vector3 pos, Quaternion rot, Vector3 point)
    {
        // The camera's pose is saved and put back, so projecting through another pose leaves the
        // camera unchanged.
        Vector3 savedPos = cam.transform.position;
        Quaternion savedRot = cam.transform.rotation;
        cam.transform.SetPositionAndRotation(pos, rot);
        Vector3 vp = cam.WorldToViewportPoint(point);
        cam.transform.SetPositionAndRotation(savedPos, savedRot);
        return vp;
    }

    private static Vector3 ToXui(GameHost host, Vector3 vp)
    {
        // Viewport 0 to 1 times the screen size gives pixels, which XUI converts; z is dropped
        // because only the 2D place is compared.
        Vector3 p = host.Xui.TranslateScreenVectorToXuiVector(new Vector3(vp.x * Screen.width, vp.y * Screen.height, 0f));
        return new Vector3(p.x, p.y, 0f);
    }
}
