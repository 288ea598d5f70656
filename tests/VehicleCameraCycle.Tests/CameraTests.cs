/*
 * Drives the game's vehicle camera manager, VehicleCameraCycle, through the GameHost harness one
 * frame at a time. A test starts the game and mounts the player in the host vehicle. It then feeds
 * keys, mouse axes or a gamepad through the stubbed input, advances frames, and checks the mode
 * list, the current mode's offsets, and the camera's pose and field of view. CameraTests holds the
 * shared helpers, which CameraRuleTests reaches through using static, and its own tests run
 * against the shipped CameraConfigs.xml. CameraRuleTests swaps in configs built by Xml to check
 * how each section of that file shapes the modes. Tests that change state outside a GameHost, such
 * as the config file, Physics.groundHeight, the game prefs or the active input device, put it back
 * in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using InControl;
using UnityEngine;
using WelbeNix;
using Xunit;
using M = WelbeNix.VehicleCameraModeType;
using static CameraTests;

public class CameraTests
{
    // Shared steps: entering the vehicle, keys, frames and the mode on screen.
    internal static readonly string ConfigDir = Path.Combine(Path.GetDirectoryName(typeof(VehicleCameraCycle).Assembly.Location), "Config");
    internal static readonly string ConfigPath = Path.Combine(ConfigDir, "CameraConfigs.xml");

    internal static VehicleCameraCycle Vcc => VehicleCameraCycle.Instance;
    /// <summary>
    /// Reads the singleton afresh on each use, so after a world cleanup it follows the new manager,
    /// and it throws while Instance is null.
    /// </summary>
    internal static VehicleCameraMode Current => Vcc.cameraModes[Vcc.currentModeIndex];

    /// <summary>Starts the game; the first frame creates the manager, which reads the XML.</summary>
    internal static GameHost Start(Action<GameHost> beforeEnter = null, int seat = 0)
    {
        GameHost host = GameHost.Start();
        // beforeEnter runs before the first frame, so any vehicle property or ground height it
        // changes is already in place when the manager is created and builds its modes.
        beforeEnter?.Invoke(host);
        host.Frames(1);
        host.Vehicle.Mount(host.Player, seat);
        // The second frame lets the mount take effect before the caller reads the modes.
        host.Frames(1);
        return host;
    }

    internal static void Tap(GameHost host, KeyCode key)
    {
        // One frame follows the tap, so the press is handled in exactly that frame.
        Input.TapKey(key);
        host.Frames(1);
    }

    internal static void Look(GameHost host, float x, float y)
    {
        Input.SetAxis("Mouse X", x);
        Input.SetAxis("Mouse Y", y);
        host.Frames(1);
    }

    internal static void CycleTo(GameHost host, M type)
    {
        // Taps K until the wanted mode is current, at most 12 times, which is more than the ten
        // modes of the shipped config. The assert then fails for a mode that the cycle skips or
        // that the list lacks.
        for (int i = 0; i < 12 && Current.modeType != type; i++)
            Tap(host, KeyCode.K);
        Assert.Equal(type, Current.modeType);
    }

    /// <summary>Runs the body with another CameraConfigs.xml (null: none) in place, then puts the shipped one back.</summary>
    internal static void WithConfig(string xml, Action body)
    {
        // Read before the swap so the finally block can restore it. This needs the shipped file to
        // exist, since ReadAllText throws otherwise and the body never runs.
        string original = File.ReadAllText(ConfigPath);
        try
        {
            // null deletes the file, which lets a test check the missing-config path.
            if (xml == null)
                File.Delete(ConfigPath);
            else
                File.WriteAllText(ConfigPath, xml);
            body();
        }
        finally
        {
            // Runs even when the body or an assert throws, so later tests read the shipped file
            // again.
            File.WriteAllText(ConfigPath, original);
        }
    }

    /// <summary>The game's actions; GameHost.Start gives fresh ones, so no press outlives a test.</summary>
    internal static PlayerActionsLocal Actions => Platform.PlatformManager.NativePlatform.Input.PrimaryPlayer;

    internal static string CaptureConsole(Action body)
    {
        // Console output goes into the writer and is restored in finally even if the body throws.
        // Callers search the returned text for EXCEPTION to catch errors that are written to the
        // console rather than thrown.
        TextWriter original = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            body();
        }
        finally
        {
            Console.SetOut(original);
        }
        return writer.ToString();
    }

    /// <summary>
    /// Compares by distance, so the tolerance of 0.01 bounds the whole 3D error, not each axis.
    /// </summary>
    internal static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

    [Fact]
    public void MountingBuildsModesTheKeysCycleThemAndLeavingRestoresTheView()
    {
        GameHost host = Start();
        // In the shipped config, UnityCamera360 appears twice, once per 360 camera node (camera360
        // and camera360seat1, as the CameraOrder test shows). The current mode starts at
        // DefaultThirdPerson, index 1.
        Assert.Equal(new[] { M.Seat, M.DefaultThirdPerson, M.CameraXML_360, M.CameraXML_180, M.UnityCamera180, M.UnityCamera360,
            M.UnityCamera360, M.UnityCamera, M.WeaponScope, M.CinematicCamera }, Vcc.cameraModes.Select(m => m.modeType));
        Assert.Equal(M.DefaultThirdPerson, Current.modeType);

        Tap(host, KeyCode.K);
        Assert.Equal(M.CameraXML_360, Current.modeType);
        Near(new Vector3(0f, 2.5f, -6f), host.Camera.transform.position);
        // The CameraChange action cycles the same way as the K key, here from CameraXML_360 to
        // CameraXML_180.
        Actions.CameraChange.Press();
        host.Frames(1);
        Assert.Equal(M.CameraXML_180, Current.modeType);
        Near(new Vector3(0f, 1.8f, 1.5f), host.Camera.transform.position);

        // The seat with VW_Seat1 switches to its own camera.
        host.Vehicle.Mount(host.Player, 1);
        host.Frames(1);
        Assert.Equal("camera360seat1", Current.sourceTransform.name);

        // Seat mode hides the head and locks input. Dismounting must undo both, keep the
        // flashlight on, and put the camera back at (0, 1.6, -10) with no rotation.
        CycleTo(host, M.Seat);
        Assert.False(host.Head.enabled);
        Assert.True(VehicleCameraCycle.InputLocked);
        host.Vehicle.Dismount(host.Player);
        host.Frames(1);
        Assert.True(host.Head.enabled);
        Assert.True(host.Flashlight.enabled);
        Assert.False(VehicleCameraCycle.InputLocked);
        Near(new Vector3(0f, 1.6f, -10f), host.Camera.transform.position);
        Assert.True(host.Camera.transform.rotation == Quaternion.identity);

        // The filter of the cinematic view goes as well.
        host.Vehicle.Mount(host.Player, 0);
        host.Frames(1);
        CycleTo(host, M.CinematicCamera);
        // F1 puts the filter on as a component of the camera, so dismounting must remove that
        // component.
        Tap(host, KeyCode.F1);
        Assert.NotNull(host.Camera.GetComponent<CinematicFilterEffect>());
        host.Vehicle.Dismount(host.Player);
        host.Frames(1);
        Assert.Null(host.Camera.GetComponent<CinematicFilterEffect>());
    }

    [Fact]
    public void MouseTurnsThe360ViewWhichRecentresUnlessFreeLookAndMouse1ScopesItAboveTheGround()
    {
        // The finally block resets the ground height to null, so this test's ground does not reach
        // other tests.
        try
        {
            // The chase camera sits below the ground.
            GameHost host = Start(h =>
            {
                h.Vehicle.vehicle.Properties.Classes["CameraChase"].Values["VehicleCameraCustom"] = "0,-4,-6";
                Physics.groundHeight = 0f;
            });
            // The chase offset puts the camera at y -4 with the ground at 0, and the camera must
            // end up at 0.35 instead.
            Tap(host, KeyCode.K);
            Assert.Equal(M.CameraXML_360, Current.modeType);
            Assert.Equal(0.35f, host.Camera.transform.position.y, 3);

            // With sensitivity 1, mouse X 10 turns the yaw by 10 in the frame of the look.
            Look(host, 10f, 0f);
            Assert.Equal(10f, host.Camera.transform.eulerAngles.y, 2);
            // Recentres at seatSmoothing 3 per second.
            host.Frames(1);
            // One 1/60 s frame at rate 3 leaves 10 × (1 − 3/60) = 9.5.
            Assert.Equal(10f * (1f - 3f / 60f), host.Camera.transform.eulerAngles.y, 2);
            // ToggleTurnMode enters free look, so two more frames leave the yaw at 9.5.
            Actions.VehicleActions.ToggleTurnMode.Press();
            host.Frames(2);
            Assert.Equal(10f * (1f - 3f / 60f), host.Camera.transform.eulerAngles.y, 2);

            // Holding Mouse1 narrows the fov to 25 while it is held, and one frame after release
            // it is back to 60.
            Input.HoldKey(KeyCode.Mouse1);
            host.Frames(1);
            Assert.Equal(25f, host.Camera.fieldOfView, 2);
            Input.ReleaseKey(KeyCode.Mouse1);
            host.Frames(1);
            Assert.Equal(60f, host.Camera.fieldOfView, 2);
        }
        finally
        {
            Physics.groundHeight = null;
        }
    }

    [Fact]
    public void SeatViewSitsAtTheHeadAndHidesHeadAndLampOnlyThere()
    {
        GameHost host = Start();
        // Seat view puts the camera at the head renderer and hides both the head and the
        // flashlight.
        CycleTo(host, M.Seat);
        Near(host.Head.transform.position, host.Camera.transform.position);
        Assert.False(host.Head.enabled);
        Assert.False(host.Flashlight.enabled);

        // Seat is index 0 of the shipped list, so one more K reaches DefaultThirdPerson, which
        // must show both again.
        Tap(host, KeyCode.K);
        Assert.Equal(M.DefaultThirdPerson, Current.modeType);
        Assert.True(host.Head.enabled);
        Assert.True(host.Flashlight.enabled);
    }

    [Fact]
    public void SaveAndCleanupWorldRemovesTheManagerAndTheNextWorldGetsANewOne()
    {
        GameHost host = Start();
        CycleTo(host, M.CinematicCamera);
        Tap(host, KeyCode.F1);
        Actions.VehicleActions.ToggleTurnMode.Press();
        host.Frames(1);
        // Sets the static and camera state that cleanup has to clear: free look, input lock and
        // the cinematic filter.
        Assert.True(VehicleCameraCycle.isFreeLook && VehicleCameraCycle.InputLocked);
        Assert.NotNull(host.Camera.GetComponent<CinematicFilterEffect>());
        VehicleCameraCycle old = Vcc;

        // old == null compares through UnityEngine.Object, for which a destroyed object equals
        // null. This checks that the manager was destroyed, not just dropped.
        GameManager.Instance.SaveAndCleanupWorld();
        Assert.True(old == null);
        Assert.Null(VehicleCameraCycle.Instance);
        Assert.False(VehicleCameraCycle.InputLocked);
        Assert.False(VehicleCameraCycle.isFreeLook);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<CinematicFilterEffect>());
        // A frame with no world must not create a manager. Setting the world back does create one,
        // and it must be a new object.
        host.Frames(1);
        Assert.Null(VehicleCameraCycle.Instance);

        GameManager.Instance.World = host.World;
        host.Frames(1);
        Assert.NotNull(VehicleCameraCycle.Instance);
        Assert.NotSame(old, VehicleCameraCycle.Instance);
    }

    [Fact]
    public void CameraAndWeaponScriptsRunOnlyWithAWorldAndAPrimaryPlayer()
    {
        // Starts without mounting. After one frame the player's cameras are cleared, so the test
        // can see whether the scripts fill them in again.
        GameHost host = GameHost.Start();
        vp_FPWeapon weapon = new GameObject("Weapon").AddComponent<vp_FPWeapon>();
        host.Frames(1);
        host.Player.playerCamera = null;
        host.Player.finalCamera = null;

        // Frames with no world and with a fresh World must neither log an exception nor set the
        // cameras.
        string output = CaptureConsole(() =>
        {
            GameManager.Instance.World = null;
            host.Frames(1);
            GameManager.Instance.World = new World();
            host.Frames(1);
        });
        Assert.DoesNotContain("EXCEPTION", output);
        Assert.Null(host.Player.playerCamera);
        Assert.Null(host.Player.finalCamera);

        // With the host's world back and m_vp_FPCamera cleared, one frame must restore all three
        // and place the weapon at the camera.
        GameManager.Instance.World = host.World;
        host.Player.m_vp_FPCamera = null;
        host.Frames(1);
        Assert.Same(host.Camera, host.Player.playerCamera);
        Assert.Same(host.Camera, host.Player.finalCamera);
        Assert.NotNull(host.Player.m_vp_FPCamera);
        Near(host.Camera.transform.position, weapon.transform.position);
    }
}

public class CameraRuleTests
{
    /// <summary>
    /// Every config built here has the cinematic mode and a Sepia shader from sepia.bundle. Without
    /// a CinematicCamera element the mode list has only nine entries, as the MissingConfig test
    /// shows.
    /// </summary>
    private static string Xml(string inner) =>
        "<CameraConfigs><CinematicCamera cinematic=\"true\" filter=\"true\"/>"
        + "<Shader id=\"Sepia\" active=\"true\" BundlePath=\"sepia.bundle\" MaterialName=\"SepiaFilter\"/>" + inner + "</CameraConfigs>";

    [Fact]
    public void InputKeysFromXmlReplaceTheDefaultsAndSkipUnparsableKeys()
    {
        // Nonsense cannot be parsed as a key and is skipped, leaving L and M as the cycle keys. G
        // is the free look key, and F2 and F3 are listed as shader keys.
        WithConfig(Xml("<InputKeys><CameraKey>L, Nonsense, M</CameraKey><ShaderKey>F2, F3</ShaderKey><FreeLookKey>G</FreeLookKey></InputKeys>"), () =>
        {
            GameHost host = Start();
            // M moves one step from the start mode DefaultThirdPerson and L one more, so both
            // listed keys cycle.
            Tap(host, KeyCode.M);
            Assert.Equal(M.CameraXML_360, Current.modeType);
            Tap(host, KeyCode.L);
            Assert.Equal(M.CameraXML_180, Current.modeType);
            Tap(host, KeyCode.G);
            Assert.True(VehicleCameraCycle.isFreeLook);
            Tap(host, KeyCode.G);
            Assert.False(VehicleCameraCycle.isFreeLook);

            CycleTo(host, M.CinematicCamera);
            Tap(host, KeyCode.F1);
            Tap(host, KeyCode.F3);
            Assert.Null(host.Camera.GetComponent<CinematicFilterEffect>());
            Tap(host, KeyCode.F2);
            Assert.NotNull(host.Camera.GetComponent<CinematicFilterEffect>());
        });
    }

    [Fact]
    public void CameraOrderGroupsModesAndIgnoresUnknownAndMiscasedNames()
    {
        // Listed modes move to the front in the given order. Bogus is unknown and weaponScope is
        // miscased, so both are ignored, while the spaces around UnityCamera360 are accepted and
        // both of its entries move. The remaining modes follow in their shipped order, so
        // WeaponScope ends up last.
        WithConfig(Xml("<CameraOrder><Mode>CinematicCamera</Mode><Mode>Bogus</Mode><Mode>weaponScope</Mode><Mode> UnityCamera360 </Mode></CameraOrder>"), () =>
        {
            Start();
            Assert.Equal(new[] { M.CinematicCamera, M.UnityCamera360, M.UnityCamera360, M.Seat, M.DefaultThirdPerson, M.CameraXML_360,
                M.CameraXML_180, M.UnityCamera180, M.UnityCamera, M.WeaponScope }, Vcc.cameraModes.Select(m => m.modeType));
            // The moved pair keeps camera360 ahead of camera360seat1.
            Assert.Equal(new[] { "camera360", "camera360seat1" }, Vcc.cameraModes.Skip(1).Take(2).Select(m => m.sourceTransform.name));
        });
    }

    [Fact]
    public void MouseSensitivityIsPerModeWithTheDefaultForTheRest()
    {
        WithConfig(Xml("<MouseSensitivity><Mode name=\"CameraXML_360\" value=\"2\"/><Default value=\"0.5\"/></MouseSensitivity>"), () =>
        {
            GameHost host = Start();
            // CameraXML_360 has its own value 2, so mouse X 10 gives yaw 20. UnityCamera360 is not
            // listed and takes the Default 0.5, giving 5.
            CycleTo(host, M.CameraXML_360);
            Look(host, 10f, 0f);
            Assert.Equal(20f, Current.offsetYaw, 3);
            CycleTo(host, M.UnityCamera360);
            Look(host, 10f, 0f);
            Assert.Equal(5f, Current.offsetYaw, 3);
        });
    }

    [Fact]
    public void SeatSmoothingIsTheRecentreRatePerMode()
    {
        WithConfig(Xml("<seatSmoothing><CameraMode name=\"UnityCamera360\" seatSmoothing=\"0\"/><CameraMode name=\"Seat\" seatSmoothing=\"6\"/></seatSmoothing>"), () =>
        {
            GameHost host = Start();
            // Rate 0 turns recentring off for UnityCamera360, so the yaw stays 10 after a frame.
            // Seat at rate 6 keeps 10 × (1 − 6/60) = 9.
            CycleTo(host, M.UnityCamera360);
            Look(host, 10f, 0f);
            host.Frames(1);
            Assert.Equal(10f, Current.offsetYaw, 3);
            CycleTo(host, M.Seat);
            Look(host, 10f, 0f);
            host.Frames(1);
            Assert.Equal(10f * (1f - 6f / 60f), Current.offsetYaw, 3);
        });
    }

    [Fact]
    public void MissingConfigStillBuildsTheModesWithDefaults()
    {
        string output = CaptureConsole(() => WithConfig(null, () =>
        {
            // With no file the modes come from defaults: the shipped list minus CinematicCamera,
            // sensitivity 1 (mouse 10 gives yaw 10) and recentre rate 3 (9.5 after a frame).
            GameHost host = Start();
            Assert.Equal(new[] { M.Seat, M.DefaultThirdPerson, M.CameraXML_360, M.CameraXML_180, M.UnityCamera180, M.UnityCamera360,
                M.UnityCamera360, M.UnityCamera, M.WeaponScope }, Vcc.cameraModes.Select(m => m.modeType));
            Tap(host, KeyCode.K);
            Look(host, 10f, 0f);
            Assert.Equal(M.CameraXML_360, Current.modeType);
            Assert.Equal(10f, Current.offsetYaw, 3);
            host.Frames(1);
            Assert.Equal(10f * (1f - 3f / 60f), Current.offsetYaw, 3);
            // Running rcxml through the console while the file is still missing must keep the
            // current mode and log no exception.
            SdtdConsole.Instance.ExecuteSync("rcxml", null);
            host.Frames(1);
            Assert.Equal(M.CameraXML_360, Current.modeType);
        }));
        Assert.DoesNotContain("EXCEPTION", output);
    }

    [Fact]
    public void VwSeatLocksItsCameraByNameIgnoringCaseAndClampsItsLook()
    {
        // The seat's property names CAMERA360 in capitals and still locks to camera360, and the
        // space after the first semicolon does not stop the limits from being read.
        GameHost host = Start(h => h.Vehicle.EntityClass.Properties.Values["VW_Seat0"] = "seatcamera=CAMERA360; YawMin=-20;YawMax=20;PitchMin=-10;PitchMax=5");
        Assert.Equal("camera360", Current.sourceTransform.name);
        // Mouse (50, −50) clamps to the maxima, yaw 20 and pitch 5. Then (−100, 100) clamps to the
        // minima, −20 and −10, since each push passes the whole range.
        Look(host, 50f, -50f);
        Assert.Equal(20f, Current.offsetYaw, 3);
        Assert.Equal(5f, Current.offsetPitch, 3);
        Look(host, -100f, 100f);
        Assert.Equal(-20f, Current.offsetYaw, 3);
        Assert.Equal(-10f, Current.offsetPitch, 3);
        // A locked camera does not recentre.
        host.Frames(1);
        Assert.Equal(-20f, Current.offsetYaw, 3);
    }

    [Theory]
    [InlineData(0, 9, 0)]
    [InlineData(1, 10, 1)]
    public void ALockedSeatCameraIsCycledIntoOnlyFromItsOwnSeat(int seat, int reachable, int lockedVisits)
    {
        // Ten taps over the ten shipped modes reach every index once unless one is skipped. From
        // seat 0 the camera locked to seat 1 is skipped, giving 9 indices and no locked visit.
        // From seat 1 all 10 are reached, with one locked visit.
        GameHost host = Start(seat: seat);
        var visited = new System.Collections.Generic.HashSet<int>();
        int locked = 0;
        for (int i = 0; i < 10; i++)
        {
            Tap(host, KeyCode.K);
            visited.Add(Vcc.currentModeIndex);
            locked += Current.isSeatLocked ? 1 : 0;
        }
        Assert.Equal(reachable, visited.Count);
        Assert.Equal(lockedVisits, locked);
    }

    [Fact]
    public void ASeatWithACameraSwitchesToItAndLeavingItRestoresTheModeBefore()
    {
        // The seat2 class gives the vehicle a third seat, one without a camera of its own.
        GameHost host = Start(h => h.Vehicle.vehicle.Properties.Classes["seat2"] = new DynamicProperties());
        CycleTo(host, M.CameraXML_180);
        host.Vehicle.Mount(host.Player, 1);
        host.Frames(1);
        Assert.Equal("camera360seat1", Current.sourceTransform.name);
        // Going back to seat 0 restores CameraXML_180, the mode that was active before seat 1's
        // camera took over.
        host.Vehicle.Mount(host.Player, 0);
        host.Frames(1);
        Assert.Equal(M.CameraXML_180, Current.modeType);

        // Between seats without a camera the mode and its look carry over.
        CycleTo(host, M.CameraXML_360);
        Look(host, 10f, 0f);
        host.Vehicle.Mount(host.Player, 2);
        host.Frames(1);
        Assert.Equal(M.CameraXML_360, Current.modeType);
        Assert.Equal(10f, Current.offsetYaw, 3);
    }

    // Mouse Y is inverted with the prefs left false, so +100 looks up.
    [Theory]
    [InlineData(M.Seat, 140f, -50f, 140f)]
    [InlineData(M.CameraXML_360, -160f, -60f, 40f)]
    [InlineData(M.UnityCamera360, -160f, -60f, 40f)]
    [InlineData(M.CameraXML_180, 90f, -60f, 90f)]
    [InlineData(M.UnityCamera180, 90f, -60f, 90f)]
    public void LookClampsOrWrapsPerModeAndLocksInputAtTheLimits(M type, float yaw, float pitch, float yawAfterSecondPush)
    {
        // Each push moves the mouse by (200, 100). Seat clamps yaw at 140 and pitch at −50. The
        // 360 modes wrap yaw 200 to −160, and the second push gives −160 + 200 = 40. The 180 modes
        // clamp yaw at 90. Every pitch clamps on the first push and stays there.
        GameHost host = Start();
        CycleTo(host, type);
        Look(host, 200f, 100f);
        Assert.Equal(yaw, Current.offsetYaw, 3);
        Assert.Equal(pitch, Current.offsetPitch, 3);
        Look(host, 200f, 100f);
        Assert.Equal(yawAfterSecondPush, Current.offsetYaw, 3);
        Assert.Equal(pitch, Current.offsetPitch, 3);
        // With the pitch held at its limit after the second push, input must be locked.
        Assert.True(VehicleCameraCycle.InputLocked);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InvertPrefsAreReadNegatedForMouseAndStick(bool stored)
    {
        try
        {
            // Both prefs get the same stored value, and the expected sign is its negation. false
            // gives −1, so mouse Y 10 gives pitch −10, and true gives +10.
            GamePrefs.SetBool(EnumGamePrefs.InvertMouse, stored);
            GamePrefs.SetBool(EnumGamePrefs.InvertControllerVerticalLook, stored);
            float sign = stored ? 1f : -1f;
            GameHost host = Start();
            CycleTo(host, M.CameraXML_360);
            Look(host, 0f, 10f);
            Assert.Equal(10f * sign, Current.offsetPitch, 3);

            // The stick then adds one 1/60 s frame of turning. Full right X gives 220/60 ≈ 3.67 of
            // yaw, and Y 0.5 adds 0.5 × 160/60 ≈ 1.33 of pitch with the same sign.
            var pad = new InputDevice();
            pad.RightStickX.Value = 1f;
            pad.RightStickY.Value = 0.5f;
            InputManager.ActiveDevice = pad;
            host.Frames(1);
            Assert.Equal(220f / 60f, Current.offsetYaw, 3);
            Assert.Equal(10f * sign + 0.5f * 160f / 60f * sign, Current.offsetPitch, 3);
        }
        finally
        {
            // Puts back the null device and sets both prefs to false, which is the state the other
            // tests start from.
            InputManager.ActiveDevice = InputDevice.Null;
            GamePrefs.SetBool(EnumGamePrefs.InvertMouse, false);
            GamePrefs.SetBool(EnumGamePrefs.InvertControllerVerticalLook, false);
        }
    }

    [Fact]
    public void LeftTriggerNarrowsThe360ViewLikeMouse1()
    {
        try
        {
            GameHost host = Start();
            CycleTo(host, M.UnityCamera360);
            var pad = new InputDevice();
            // A fully pulled left trigger narrows the fov to 25 like Mouse1, and releasing it
            // gives 60 one frame later.
            pad.LeftTrigger.Value = 1f;
            InputManager.ActiveDevice = pad;
            host.Frames(1);
            Assert.Equal(25f, host.Camera.fieldOfView, 2);
            pad.LeftTrigger.Value = 0f;
            host.Frames(1);
            Assert.Equal(60f, host.Camera.fieldOfView, 2);
        }
        finally
        {
            InputManager.ActiveDevice = InputDevice.Null;
        }
    }

    // Unity cameras sit 3 units behind their node at first, within 0..6; the scope zooms its fov
    // (15 by default, 10..40) and moves forward.
    [Theory]
    [InlineData(M.UnityCamera180, 1f, 0f, 2f, -5f, 60f)]
    [InlineData(M.UnityCamera360, -1f, 0f, 3f, -10f, 60f)]
    [InlineData(M.UnityCamera, 10f, 0f, 2f, -8f, 60f)]
    [InlineData(M.WeaponScope, 0.1f, 0f, 2.5f, 1.2f, 12f)]
    public void ScrollZoomsTheView(M type, float scroll, float x, float y, float z, float fov)
    {
        // The rows cover both scroll directions. The three Unity cameras keep fov 60 and only
        // move, while the scope's fov goes from 15 to 12 and the camera moves forward to z 1.2.
        GameHost host = Start();
        CycleTo(host, type);
        Input.SetAxis("Mouse ScrollWheel", scroll);
        host.Frames(1);
        Near(new Vector3(x, y, z), host.Camera.transform.position);
        Assert.Equal(fov, host.Camera.fieldOfView, 2);
    }

    [Fact]
    public void CinematicViewOrbitsTheVehicleAndScrollChangesItsRadius()
    {
        GameHost host = Start();
        CycleTo(host, M.CinematicCamera);
        Vector3 before = host.Camera.transform.position;
        // After 30 frames the camera must have moved along its orbit at horizontal radius 5 and
        // height 7 from the world origin. It must face the vehicle to within about 2.6 degrees
        // (dot above 0.999).
        host.Frames(30);
        Transform cam = host.Camera.transform;
        Assert.True((cam.position - before).magnitude > 0.5f);
        Assert.Equal(5f, new Vector2(cam.position.x, cam.position.z).magnitude, 3);
        Assert.Equal(7f, cam.position.y, 3);
        Assert.True(Vector3.Dot(cam.forward, (host.Vehicle.transform.position - cam.position).normalized) > 0.999f);

        // Scroll 1 shrinks the radius from 5 to 3 in one frame.
        Input.SetAxis("Mouse ScrollWheel", 1f);
        host.Frames(1);
        Assert.Equal(3f, new Vector2(cam.position.x, cam.position.z).magnitude, 3);
    }

    [Theory]
    [InlineData("VehicleCameraSeat", M.Seat)]
    [InlineData("VehicleCameraModel", M.DefaultThirdPerson)]
    [InlineData("VehicleCameraScope", M.WeaponScope)]
    public void VehiclePropertySetToFalseDropsItsMode(string property, M dropped)
    {
        // Setting the property to false before the first frame removes just that mode, so 9 of the
        // ten shipped modes remain.
        Start(h => h.Vehicle.vehicle.Properties.Values[property] = "false");
        Assert.DoesNotContain(dropped, Vcc.cameraModes.Select(m => m.modeType));
        Assert.Equal(9, Vcc.cameraModes.Count);
    }

    [Fact]
    public void SeatViewWithoutAHeadBoneUsesTheSeatAndItsSeatPoseCorrection()
    {
        WithConfig(Xml("<SeatPoses><SeatPose id=\"40\" x=\"0\" y=\"0.2\" z=\"0.1\"/></SeatPoses>"), () =>
        {
            // The test takes away the head bone by renaming the head object, and it turns seat0 by
            // 90 degrees about y.
            GameHost host = Start(h =>
            {
                h.Head.gameObject.name = "HeadMesh";
                h.Vehicle.vehicle.Properties.Classes["seat0"].Values["rotation"] = "0,90,0";
            });
            CycleTo(host, M.Seat);
            // Seat (0.4,1,0.2) + 0.5 up + the correction turned by the seat's 90 degrees.
            Near(new Vector3(0.5f, 1.7f, 0.2f), host.Camera.transform.position);
            Assert.Equal(90f, host.Camera.transform.eulerAngles.y, 2);
            // The head renderer is still hidden even though its bone was not found.
            Assert.False(host.Head.enabled);
        });
    }
}
