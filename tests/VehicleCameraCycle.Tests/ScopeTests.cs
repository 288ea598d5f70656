/*
 * Tests the scope features of the camera mod from start to finish. Each test writes or patches the
 * camera XML or the vehicle's ScopeMonitor classes, starts the game host, mounts a seat and steps
 * frames. It then checks the live cameras, materials and outgoing network packages. Helpers find
 * the monitor camera and the crosshair by object name, build sync bytes by sending a package and
 * taking it back off the outbox, and rewrite the vehicle's monitor profiles. The network tests
 * switch the shared ConnectionManager between server and client roles and restore the server role
 * in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WelbeNix;
using Xunit;
using static CameraTests;

public class ScopeTests
{
    // Writes a CameraConfigs.xml with the given elements, starts the game on it and puts the
    // shipped file back afterwards.
    private static void WithConfig(string elements, Action<GameHost> body) =>
        CameraTests.WithConfig("<CameraConfigs>" + elements + "</CameraConfigs>", () => body(GameHost.Start()));

    /// <summary>
    /// Searches all cameras by name, so this returns null until the mod has created the monitor;
    /// the profile theory counts that null as size 0.
    /// </summary>
    private static Camera MonitorCamera() =>
        UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == "ZenvovanScopeMonitorCamera");

    /// <summary>
    /// Returns the crosshair root so tests can read its V and H bars; the null-conditional makes
    /// this null when no crosshair exists.
    /// </summary>
    private static GameObject Crosshair() =>
        UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "ZenvovanScopeCrosshair")?.gameObject;

    // Degrees between the camera's view and straight ahead along the vehicle.
    private static float TurnedBy(Camera camera) =>
        (float)(Math.Acos(Math.Min(1f, Vector3.Dot(camera.transform.forward, Vector3.forward))) * 180.0 / Math.PI);

    /// <summary>
    /// A pure turn about Y, used as an expected forward vector; for example, 9 degrees gives about
    /// (0.156, 0, 0.988).
    /// </summary>
    private static Vector3 YawForward(float yaw) => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

    // The bytes a client writes for a sync package.
    private static byte[] SyncBytes(float yaw, int vehicleId = 100, int seat = 1)
    {
        // Goes through the real send path so the bytes match what a client puts on the wire; pitch
        // 0, fov 20 and zoom distance 0.3 are fixed here.
        var cm = ConnectionManager.Instance;
        cm.SendPackage(new NetPackageScopeMonitorSync().Setup(vehicleId, seat, yaw, 0f, 20f, 0.3f));
        // Takes the last outbox entry and removes it, so the outbox is as before and later checks
        // such as Assert.Empty only see what the code under test sent.
        byte[] data = cm.Outbox.Last().Data;
        cm.Outbox.RemoveAt(cm.Outbox.Count - 1);
        return data;
    }

    // Replaces the vehicle's ScopeMonitor* classes with "seat:textureSize[:enabled]" entries.
    private static void SetVehicleMonitors(GameHost host, string spec)
    {
        // This is the vehicle's live class table, so edits here change what the mod reads when it
        // picks a monitor profile.
        var classes = host.Vehicle.vehicle.Properties.Classes.Dict;
        // ToList copies the matching keys first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (string key in classes.Keys.Where(k => k.StartsWith("ScopeMonitor")).ToList())
            classes.Remove(key);
        // A running index keeps each new key unique; for example, "-1:1024 0:512" becomes
        // ScopeMonitor0 and ScopeMonitor1.
        int n = 0;
        foreach (string entry in spec.Split(' '))
        {
            // p[0] is the seat, p[1] the texture size and the optional p[2] the enabled flag; an
            // entry without a colon would throw on p[1].
            string[] p = entry.Split(':');
            var props = new DynamicProperties();
            props.Values["seatIndex"] = p[0];
            props.Values["textureSize"] = p[1];
            // With no third part the enabled value stays unset, and the profile theory shows that
            // such an entry counts as enabled.
            if (p.Length > 2) props.Values["enabled"] = p[2];
            classes["ScopeMonitor" + n++] = props;
        }
    }

    [Fact]
    public void ShaderKeyCyclesActiveShadersInCinematicModeAndOtherModesRemoveTheFilter()
    {
        WithConfig("<CinematicCamera cinematic=\"true\" filter=\"true\"/>"
            + "<Shader id=\"A\" active=\"true\" BundlePath=\"sepia.bundle\" MaterialName=\"MatA\"/>"
            + "<Shader id=\"B\" active=\"true\" BundlePath=\"missing.bundle\" MaterialName=\"MatB\"/>", host =>
        {
            host.Vehicle.Mount(host.Player, 0);
            host.Frames(2);
            CycleTo(host, VehicleCameraModeType.CinematicCamera);
            // Entering cinematic mode adds no filter by itself; the first F1 press selects the
            // first active shader.
            Assert.Null(host.Camera.GetComponent<CinematicFilterEffect>());

            // F1 steps through the list: none, A, B, none, then A again, as the checks below
            // follow.
            Input.TapKey(KeyCode.F1);
            host.Frames(1);
            Assert.Equal("MatA", host.Camera.GetComponent<CinematicFilterEffect>().filterMaterial.name);

            // B's bundle is not in Resources/, so the effect draws without a material.
            Input.TapKey(KeyCode.F1);
            host.Frames(1);
            Assert.Null(host.Camera.GetComponent<CinematicFilterEffect>().filterMaterial);

            Input.TapKey(KeyCode.F1);
            host.Frames(1);
            // After the last shader the cycle wraps to no filter, and the component is removed
            // rather than left with a null material.
            Assert.Null(host.Camera.GetComponent<CinematicFilterEffect>());

            Input.TapKey(KeyCode.F1);
            host.Frames(1);
            Assert.NotNull(host.Camera.GetComponent<CinematicFilterEffect>());
            // Leaving cinematic mode removes the filter even though a shader was selected.
            CycleTo(host, VehicleCameraModeType.Seat);
            Assert.Null(host.Camera.GetComponent<CinematicFilterEffect>());
        });
    }

    [Fact]
    public void CrosshairShowsInWeaponScopeHeld360ScopeAndMonitorSeatViewWithConfiguredLook()
    {
        // Worked values: size 8 and thickness 1 each scale by 0.0009, giving 0.0072 long and
        // 0.0009 thick. Colour #00FF0080 times intensity 3 gives green 3, and alpha stays 0x80 =
        // 128/255 without the multiplier.
        WithConfig("<ScopeCrosshair size=\"8\" thickness=\"1\" color=\"#00FF0080\" intensity=\"3\"/>", host =>
        {
            host.Vehicle.Mount(host.Player, 0);
            host.Frames(2);
            CycleTo(host, VehicleCameraModeType.WeaponScope);
            GameObject crosshair = Crosshair();
            Assert.True(crosshair.activeSelf);
            // In the weapon scope the crosshair hangs under the main camera.
            Assert.Same(host.Camera.transform, crosshair.transform.parent);
            Near(new Vector3(0.0009f, 0.0072f, 1f), crosshair.transform.Find("V").localScale, 1e-5f);
            Near(new Vector3(0.0072f, 0.0009f, 1f), crosshair.transform.Find("H").localScale, 1e-5f);
            Color c = crosshair.transform.Find("V").GetComponent<Renderer>().sharedMaterial.color;
            Assert.Equal((0f, 3f, 0f, 128 / 255f), (c.r, c.g, c.b, c.a));

            // In the 360 mode the crosshair shows only after Mouse1 has been held for a frame.
            CycleTo(host, VehicleCameraModeType.CameraXML_360);
            Assert.False(crosshair.activeSelf);
            Input.HoldKey(KeyCode.Mouse1);
            host.Frames(1);
            Input.ReleaseKey(KeyCode.Mouse1);
            Assert.True(crosshair.activeSelf);

            // Seat 1 has a scope monitor; in its third-person view the crosshair moves onto the
            // screen mesh.
            host.Vehicle.Mount(host.Player, 1);
            host.Frames(1);
            CycleTo(host, VehicleCameraModeType.DefaultThirdPerson);
            host.Frames(1);
            Assert.True(crosshair.activeSelf);
            Assert.Same(host.Screen.transform, crosshair.transform.parent);
            // On the 1x1 screen: half length 0.3 * 8/14, half thickness 0.3 * that * 1/2.
            float half = 0.3f * 8f / 14f;
            // That is about 0.1714 long and 0.0257 wide for thickness 1.
            Near(new Vector3(half * 0.15f, half, 1f), crosshair.transform.Find("V").localScale, 1e-4f);
        });
    }

    [Fact]
    public void MonitorFeedsScreenAndWhileInControlTurnsZoomsAndCarriesTheAimUntilReleased()
    {
        WithConfig("<ScopeMonitor brightness=\"3\" mouseSensitivityMultiplier=\"3\"/>", host =>
        {
            // Emission is cleared first, so a red value of 3 read back can only come from the
            // brightness setting.
            host.Screen.sharedMaterial.SetColor("_EmissionColor", Color.clear);
            host.Vehicle.Mount(host.Player, 1);
            host.Frames(2);
            CycleTo(host, VehicleCameraModeType.DefaultThirdPerson);
            host.Frames(1);

            Camera monitor = MonitorCamera();
            Assert.True(monitor.enabled);
            Material screen = host.Screen.sharedMaterial;
            // The monitor's render texture becomes the screen's main texture, mirrored on both
            // axes. Scale -1 with offset 1 maps each coordinate u to 1 - u, so the picture still
            // spans 0 to 1.
            Assert.Same(monitor.targetTexture, screen.GetTexture("_MainTex"));
            Assert.Equal((-1f, -1f), (screen.GetTextureScale("_MainTex").x, screen.GetTextureScale("_MainTex").y));
            Assert.Equal((1f, 1f), (screen.GetTextureOffset("_MainTex").x, screen.GetTextureOffset("_MainTex").y));
            Assert.Equal(3f, screen.GetColor("_EmissionColor").r);
            // On the unturned vehicle the monitor camera starts at (0, 2.5, 1).
            Near(new Vector3(0f, 2.5f, 1f), monitor.transform.position, 1e-3f);

            // Unconfigured sensitivity 0.15 times the multiplier 3: 20 to the right turns the view 9 degrees.
            Input.SetAxis("Mouse X", 20f);
            // One scroll step of 0.1 narrows the field of view to 12 and moves the camera 0.2
            // along its view, as the checks below show.
            Input.SetAxis("Mouse ScrollWheel", 0.1f);
            host.Frames(1);
            Near(YawForward(9f), monitor.transform.forward, 1e-3f);
            Assert.Equal(12f, monitor.fieldOfView, 3);
            Near(new Vector3(0f, 2.5f, 1f) + YawForward(9f) * 0.2f, monitor.transform.position, 1e-3f);
            // While the monitor has control, the player's camera transform and the weapon aim are
            // the monitor camera, so aim follows its view.
            Transform aim = VehicleCameraCycle.GetWeaponAimTransform(host.Player);
            Assert.Same(aim, host.Player.cameraTransform);
            Near(monitor.transform.forward, aim.forward, 1e-3f);

            // Holding LeftControl hands control back: the camera transform and the aim return to
            // the game camera while the vehicle is turned to 30.
            Input.HoldKey(KeyCode.LeftControl);
            // The try/finally releases the key even if a check fails, because Input is static and
            // would otherwise stay held in later tests.
            try
            {
                Input.SetAxis("Mouse X", 20f);
                host.Vehicle.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
                host.Frames(1);
                Assert.Same(host.Camera.transform, host.Player.cameraTransform);
                Assert.Same(host.Camera.transform, VehicleCameraCycle.GetWeaponAimTransform(host.Player));
            }
            finally
            {
                Input.ReleaseKey(KeyCode.LeftControl);
            }
            // Control taken again starts from the view shown meanwhile, along the turned vehicle.
            host.Frames(1);
            // The view is at yaw 30, not 39: the earlier 9-degree offset is gone, and the monitor
            // restarts along the turned vehicle.
            Near(YawForward(30f), monitor.transform.forward, 1e-3f);
        });
    }

    [Fact]
    public void ControllerSyncIsRelayedByServerAndMirroredOnRemoteClientUntilStale()
    {
        GameHost host = GameHost.Start();
        var cm = ConnectionManager.Instance;
        try
        {
            host.Vehicle.Mount(host.Player, 1);
            host.Frames(2);
            CycleTo(host, VehicleCameraModeType.DefaultThirdPerson);
            host.Frames(1);
            Input.SetAxis("Mouse X", 20f);
            Input.SetAxis("Mouse ScrollWheel", 0.1f);
            host.Frames(1);
            // Saved so the remote side's mirrored view can be compared with the controller's.
            Quaternion controllerView = MonitorCamera().transform.rotation;

            cm.Outbox.Clear();
            // Sixty frames give 15 to 20 sync packages, roughly one every three or four frames
            // rather than one per frame.
            host.Frames(60);
            Assert.InRange(cm.Outbox.Count, 15, 20);

            // The server relays it to the others near the vehicle.
            ConnectionManager.Receive(cm.Outbox.Last().Data, new ClientInfo { entityId = 1 }, host.World);
            SentPackage relayed = cm.Outbox.Last();
            // The relay goes to everyone except the sender (entity 1), within 120 of entity 100,
            // the vehicle.
            Assert.Equal((1, 100, 120), (relayed.AllButEntityId, relayed.RangeOfEntityId, relayed.Range));

            // This game now plays a remote client that rides in seat 0 and mirrors the gunner.
            host.Vehicle.Mount(host.Player, 0);
            host.Frames(2);
            // A remote world and a non-server manager make Receive apply the state locally instead
            // of relaying it.
            host.World.remote = true;
            cm.IsServer = false;
            ConnectionManager.Receive(relayed.Data, null, host.World);
            host.Frames(1);
            Camera monitor = MonitorCamera();
            Near(controllerView * Vector3.forward, monitor.transform.forward, 1e-3f);
            Assert.Equal(12f, monitor.fieldOfView, 3);

            // Forty frames without fresh packages make the mirrored state stale, and the monitor
            // returns to the vehicle's forward.
            host.Frames(40);
            Near(Vector3.forward, monitor.transform.forward, 1e-3f);
        }
        finally
        {
            // Restores the server role for later tests, which share the ConnectionManager
            // singleton.
            cm.IsServer = true;
        }
    }

    [Fact]
    public void ShaderLoaderKeepsOnlyUsableActiveShadersInFileOrder()
    {
        string path = Path.GetTempFileName();
        // ShaderIdsOrdered is a static list that LoadConfig overwrites, so the shipped order is
        // saved here and put back in finally.
        var shippedOrder = CameraShaderConfigLoader.ShaderIdsOrdered.ToList();
        try
        {
            // Off is inactive, Bad's active value "yes" is not accepted, NoBundle and NoMaterial
            // each lack a field, and the second Z repeats an id; only Z and A should survive, in
            // file order.
            File.WriteAllText(path, "<CameraConfigs>"
                + "<Shader id=\"Z\" active=\"true\" BundlePath=\"z.bundle\" MaterialName=\"Z1\"/>"
                + "<Shader id=\"Off\" active=\"false\" BundlePath=\"o.bundle\" MaterialName=\"O\"/>"
                + "<Shader id=\"Bad\" active=\"yes\" BundlePath=\"b.bundle\" MaterialName=\"B\"/>"
                + "<Shader id=\"NoBundle\" active=\"true\" MaterialName=\"N\"/>"
                + "<Shader id=\"NoMaterial\" active=\"true\" BundlePath=\"n.bundle\"/>"
                + "<Shader id=\"A\" active=\"true\" BundlePath=\"a.bundle\" MaterialName=\"A1\"/>"
                + "<Shader id=\"Z\" active=\"true\" BundlePath=\"z2.bundle\" MaterialName=\"Z2\"/>"
                + "</CameraConfigs>");
            var shaders = CameraShaderConfigLoader.LoadConfig(path);
            Assert.Equal(new[] { "Z", "A" }, CameraShaderConfigLoader.ShaderIdsOrdered);
            Assert.Equal(new[] { "A", "Z" }, shaders.Keys.OrderBy(k => k));
            // For the repeated id the first entry wins: z.bundle and Z1, not z2.
            Assert.Equal(("z.bundle", "Z1"), (shaders["Z"].BundlePath, shaders["Z"].MaterialName));

            // A missing file gives an empty dictionary and also empties the ordered list, instead
            // of keeping the earlier ids.
            Assert.Empty(CameraShaderConfigLoader.LoadConfig(path + ".missing"));
            Assert.Empty(CameraShaderConfigLoader.ShaderIdsOrdered);
        }
        finally
        {
            File.Delete(path);
            CameraShaderConfigLoader.ShaderIdsOrdered.Clear();
            CameraShaderConfigLoader.ShaderIdsOrdered.AddRange(shippedOrder);
        }
    }

    /// <summary>
    /// Without enabled="true" the node is ignored and the held fov keeps its default of 60; enabled
    /// values are clamped, 200 down to 90 and 1 up to 5.
    /// </summary>
    [Theory]
    [InlineData("<Scope360 fov=\"30\"/>", 60f)]
    [InlineData("<Scope360 enabled=\"true\" fov=\"200\"/>", 90f)]
    [InlineData("<Scope360 enabled=\"true\" fov=\"1\"/>", 5f)]
    public void Scope360NodeNeedsEnabledAndClampsFov(string element, float heldFov)
    {
        WithConfig(element, host =>
        {
            host.Vehicle.Mount(host.Player, 0);
            host.Frames(2);
            CycleTo(host, VehicleCameraModeType.CameraXML_360);
            Input.HoldKey(KeyCode.Mouse1);
            host.Frames(1);
            Input.ReleaseKey(KeyCode.Mouse1);
            // This is the fov from the frame in which Mouse1 was held.
            Assert.Equal(heldFov, host.Camera.fieldOfView, 3);
        });
    }

    [Fact]
    public void CrosshairClampsSizeThicknessAndIntensity()
    {
        // Clamped maxima: size 100 becomes 60 and thickness 100 becomes 8, so V is 8 × 0.0009 wide
        // and 60 × 0.0009 tall. Intensity 50 becomes 8 on the default white, with alpha 1.
        WithConfig("<ScopeCrosshair size=\"100\" thickness=\"100\" intensity=\"50\"/>", host =>
        {
            host.Vehicle.Mount(host.Player, 0);
            host.Frames(2);
            CycleTo(host, VehicleCameraModeType.WeaponScope);
            Transform v = Crosshair().transform.Find("V");
            Near(new Vector3(8f * 0.0009f, 60f * 0.0009f, 1f), v.localScale, 1e-6f);
            Color c = v.GetComponent<Renderer>().sharedMaterial.color;
            Assert.Equal((8f, 8f, 8f, 1f), (c.r, c.g, c.b, c.a));
        });
    }

    /// <summary>
    /// Each value is clamped: texture size into 128 to 2048, brightness into 0.25 to 8, fov into 10
    /// to 40.
    /// </summary>
    [Theory]
    [InlineData("textureSize=\"50\" brightness=\"100\" fov=\"100\"", 128, 8f, 40f)]
    [InlineData("textureSize=\"5000\" brightness=\"0.01\" fov=\"1\"", 2048, 0.25f, 10f)]
    public void MonitorClampsTextureSizeBrightnessAndFov(string attributes, int size, float brightness, float fov)
    {
        WithConfig("<ScopeMonitor sourceName=\"gunsight\" " + attributes + "/>", host =>
        {
            // Without a camerascope node the monitor renders from its source node at its own fov.
            host.Vehicle.GetComponentsInChildren<Transform>(true).First(t => t.name == "camerascope").name = "gunsight";
            host.Screen.sharedMaterial.SetColor("_EmissionColor", Color.clear);
            host.Vehicle.Mount(host.Player, 1);
            // Three frames give the monitor time to exist; the manager appears in the first frame
            // and finds the player in the second.
            host.Frames(3);
            Camera monitor = MonitorCamera();
            Assert.True(monitor.enabled);
            Assert.Equal(size, monitor.targetTexture.width);
            Assert.Equal(brightness, host.Screen.sharedMaterial.GetColor("_EmissionColor").r, 3);
            Assert.Equal(fov, monitor.fieldOfView, 3);
        });
    }

    [Fact]
    public void MonitorInputFlipsFollowTheScreenFlipsUnlessSet()
    {
        // By default the screen is flipped on both axes; flipVertical="false" leaves only the
        // horizontal flip, giving scale (-1, 1).
        WithConfig("<ScopeMonitor flipVertical=\"false\" inputFlipHorizontal=\"false\"/>", host =>
        {
            // Without ScopeMonitor classes on the vehicle the XML monitor is used as it is.
            host.Vehicle.vehicle.Properties.Classes.Dict.Remove("ScopeMonitorGunner");
            host.Vehicle.Mount(host.Player, 1);
            host.Frames(2);
            CycleTo(host, VehicleCameraModeType.DefaultThirdPerson);
            host.Frames(1);
            Vector2 scale = host.Screen.sharedMaterial.GetTextureScale("_MainTex");
            Assert.Equal((-1f, 1f), (scale.x, scale.y));

            // Mouse Y is inverted by the prefs; the unflipped vertical input inverts it again.
            Input.SetAxis("Mouse X", 20f);
            Input.SetAxis("Mouse Y", 20f);
            host.Frames(1);
            // With the default multiplier of 1, 0.15 × 20 = 3 degrees on each axis.
            Near(Quaternion.Euler(3f, -3f, 0f) * Vector3.forward, MonitorCamera().transform.forward, 1e-3f);
        });
    }

    /// <summary>
    /// Seat 0 is mounted. An exact seat-0 profile wins over -1, then a -1 profile wins, then the
    /// first enabled profile for another seat; a lone disabled profile leaves no active monitor,
    /// read as 0.
    /// </summary>
    [Theory]
    [InlineData("-1:1024 0:512", 512)]
    [InlineData("1:256 -1:1024", 1024)]
    [InlineData("1:256:false 1:512", 512)]
    [InlineData("0:256:false", 0)]
    public void MonitorProfileForSeatPrefersExactThenAllSeatsThenFirstEnabled(string monitors, int textureSize)
    {
        GameHost host = GameHost.Start();
        SetVehicleMonitors(host, monitors);
        host.Vehicle.Mount(host.Player, 0);
        host.Frames(3);
        Camera monitor = MonitorCamera();
        // A missing or disabled monitor camera counts as texture size 0.
        Assert.Equal(textureSize, monitor != null && monitor.enabled ? monitor.targetTexture.width : 0);
    }

    [Fact]
    public void RemoteStatesAreKeptPerVehicleAndSeatAndExpireAfterSixTenthsOfASecond()
    {
        GameHost host = GameHost.Start();
        var cm = ConnectionManager.Instance;
        try
        {
            // A second vehicle with id 101 lets a package for another vehicle resolve, and its
            // state must not reach vehicle 100's monitor.
            host.World.Entities.Add(new GameObject("otherVehicle").AddComponent<EntityVehicle>());
            host.World.Entities.Last().entityId = 101;
            // One monitor for every seat, so seat 0 shows states sent from seats 1 and 2.
            SetVehicleMonitors(host, "-1:1024");
            host.Vehicle.Mount(host.Player, 0);
            host.Frames(2);
            Camera monitor = MonitorCamera();

            // A world that is neither remote nor the server ignores the package.
            cm.IsServer = false;
            ConnectionManager.Receive(SyncBytes(10f), null, host.World);
            host.Frames(1);
            // The view stays straight ahead and nothing is relayed.
            Near(Vector3.forward, monitor.transform.forward, 1e-3f);
            Assert.Empty(cm.Outbox);

            // Once the world is remote, packages are applied: seat 1 at yaw 10, seat 2 at yaw 20,
            // and vehicle 101 at yaw 30. The newest state for vehicle 100 is 20.
            host.World.remote = true;
            ConnectionManager.Receive(SyncBytes(10f, seat: 1), null, host.World);
            host.Frames(1);
            ConnectionManager.Receive(SyncBytes(20f, seat: 2), null, host.World);
            host.Frames(1);
            ConnectionManager.Receive(SyncBytes(30f, vehicleId: 101), null, host.World);
            host.Frames(1);
            // A monitor for any seat shows the newest state of its own vehicle.
            Assert.Equal(20f, TurnedBy(monitor), 2);

            // 29 frames after the last package the state still holds, and 12 frames later it has
            // expired; the 0.6-second limit in the test name lies between these.
            host.Frames(28);
            Assert.Equal(20f, TurnedBy(monitor), 2);
            host.Frames(12);
            Assert.Equal(0f, TurnedBy(monitor), 2);
        }
        finally
        {
            cm.IsServer = true;
        }
    }

    [Fact]
    public void ServerRelaysOnlyMountedSendersWithTheirRealSeat()
    {
        GameHost host = GameHost.Start();
        var cm = ConnectionManager.Instance;
        host.Vehicle.Mount(host.Player, 1);
        host.Frames(2);
        cm.Outbox.Clear();
        // A sender claiming seat 7 with yaw 12.5, pitch -3, fov 20 and zoom 0.3.
        cm.SendPackage(new NetPackageScopeMonitorSync().Setup(100, 7, 12.5f, -3f, 20f, 0.3f));
        byte[] sent = cm.Outbox[0].Data;
        cm.Outbox.Clear();

        // Entity 1 is the player mounted in seat 1, and exactly one package is relayed.
        ConnectionManager.Receive(sent, new ClientInfo { entityId = 1 }, host.World);
        SentPackage relayed = Assert.Single(cm.Outbox);
        // Decoding the relay on a remote world and reading its private fields through Harmony's
        // Traverse shows the seat rewritten from 7 to the sender's real seat 1, with the other
        // values unchanged.
        var back = Traverse.Create(ConnectionManager.Receive(relayed.Data, null, new World { remote = true }));
        Assert.Equal((100, 1), (back.Field<int>("vehicleId").Value, back.Field<int>("seat").Value));
        Assert.Equal((12.5f, -3f, 20f, 0.3f), (back.Field<float>("yaw").Value, back.Field<float>("pitch").Value,
            back.Field<float>("fov").Value, back.Field<float>("zoomDistance").Value));

        // Once the sender has dismounted, the same bytes are dropped without a relay.
        host.Vehicle.Dismount(host.Player);
        cm.Outbox.Clear();
        ConnectionManager.Receive(sent, new ClientInfo { entityId = 1 }, host.World);
        Assert.Empty(cm.Outbox);
    }
}
