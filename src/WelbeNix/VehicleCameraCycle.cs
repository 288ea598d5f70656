/*
 * Runs the in-vehicle camera for the local player. It builds a list of camera modes from the
 * vehicle's properties, from named transforms in its model and from an XML file beside the
 * assembly, and lets the player cycle through them. Each LateUpdate it computes the active mode's
 * pose from look input and writes it onto the player's first-person camera. Update tracks
 * entering, leaving and seat changes, picks a starting mode and reads the cycle, free-look and
 * shader keys; LateUpdate then calls UpdateComputedModes, ApplyCurrentCameraMode and
 * UpdateScopeMonitor, in that order. A separate scope monitor renders a model-mounted camera into
 * a render texture shown on a named screen mesh, can take over look input in its configured seat,
 * and exchanges its yaw, pitch, fov and zoom with peers through a throttled net package.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using HarmonyLib;
using UnityEngine;
using InControl;

namespace WelbeNix
{
    /// <summary>
    /// A single component that owns all vehicle camera state. DefaultExecutionOrder(1000) runs its
    /// Update and LateUpdate after scripts with a lower order value, so within each phase the pose
    /// written to the first-person camera comes after theirs.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class VehicleCameraCycle : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. The static helpers read it and return neutral
        /// results, such as zero, false or the player's own camera, when it is null.
        /// </summary>
        public static VehicleCameraCycle Instance { get; private set; }
        /// <summary>
        /// Returns the smoothing value from the XML seatSmoothing section for this mode name, or
        /// the caller's default. The dictionary uses the default string comparer, so names must
        /// match in case: a config entry "unitycamera360" is not found by the lookup
        /// "UnityCamera360".
        /// </summary>
        private float GetSeatSmoothingConfig(string modeName, float defaultValue)
        {
            if (seatSmoothingConfig.TryGetValue(modeName, out var value))
                return value;
            return defaultValue;
        }

        // ---------------------------------------------------------------------
        // Invert preference detection
        // ---------------------------------------------------------------------
        private static EnumGamePrefs? _prefInvertMouse;
        private static EnumGamePrefs? _prefInvertController;
        /// <summary>
        /// Set by the first ResolveInvertPrefs call. After that the two nullable prefs above stay
        /// fixed for the rest of the process, and a pref still null reads as not inverted in
        /// GetInvertMouse and GetInvertController.
        /// </summary>
        private static bool _invertResolved;

        // The stored invert prefs are read negated.
        private const bool INVERT_PREFS_ARE_FLIPPED = true;
        /// <summary>
        /// Shader configs keyed by shader id. LoadShaderConfigs replaces the whole map, and
        /// UpdateCinematicFilter reads it to find the bundle path and material name for
        /// currentShaderId.
        /// </summary>
        private Dictionary<string, CameraShaderConfig> shaderConfigs;
        /// <summary>
        /// Euler rotations keyed by seat pose id, read from every vehicles.xml that
        /// LoadSeatRotationCorrections finds; a later file overwrites an id set by an earlier one.
        /// </summary>
        private Dictionary<int, Vector3> seatRotationCorrections;
        /// <summary>
        /// Position corrections keyed by seat pose id, from the SeatPoses section of the camera
        /// XML. BuildCameraModes rotates the matching entry by the seat rotation and adds it to the
        /// seat camera position. The map is recreated empty on every load, so a failed load leaves
        /// no corrections.
        /// </summary>
        private Dictionary<int, Vector3> seatPoseCorrections;
        /// <summary>
        /// Index into shaderIds. Index 0 is always "None", because BuildShaderIdList inserts it
        /// first and resets this index to 0.
        /// </summary>
        private int shaderIndex = 0;
        /// <summary>
        /// Index into cameraModes. Rebuilding the list can leave it past the end, so readers check
        /// the bounds, ApplyCurrentCameraMode resets an out-of-range value to 0, and
        /// CycleCameraMode scans modulo the count.
        /// </summary>
        public int currentModeIndex = 0;
        /// <summary>
        /// Orbit angle in degrees for the cinematic camera. UpdateCinematicOrbit adds 12 per
        /// second; the value is never wrapped and is only fed to Cos and Sin.
        /// </summary>
        private float cinematicAngle = 0f;
        /// <summary>
        /// Root of the runtime crosshair: two child quads named "V" and "H". Each frame the root is
        /// reparented either to the first-person camera or to the scope monitor screen.
        /// </summary>
        private GameObject scopeCrosshairRoot;
        private Material scopeCrosshairMaterial;
        /// <summary>
        /// Extra camera created by EnsureScopeMonitorResources under this object. It renders into
        /// scopeMonitorTexture and is enabled only while the monitor is live.
        /// </summary>
        private Camera scopeMonitorCamera;
        /// <summary>
        /// Square render texture whose side follows scopeMonitorTextureSize, 128 to 2048. It is
        /// rebuilt when that size changes.
        /// </summary>
        private RenderTexture scopeMonitorTexture;
        /// <summary>
        /// Model transform the monitor camera is placed at. ResolveScopeMonitorReferences finds it
        /// by name, or takes a WeaponScope mode's source when no name matches.
        /// </summary>
        private Transform scopeMonitorSourceTransform;
        /// <summary>
        /// Renderer of the screen mesh that shows the monitor texture. Both it and the source
        /// transform must be found before the monitor can run or take look input.
        /// </summary>
        private Renderer scopeMonitorScreenRenderer;
        /// <summary>
        /// Optional second screen that shows the same texture. It is only searched for when a clone
        /// screen name is configured.
        /// </summary>
        private Renderer scopeMonitorCloneScreenRenderer;
        /// <summary>
        /// Per-renderer material copies obtained through Renderer.material and cached, so texture,
        /// flip and emission settings go to the same instance each frame. Clearing these fields
        /// makes EnsureScopeMonitorResources fetch and configure them again.
        /// </summary>
        private Material scopeMonitorScreenMaterial;
        private Material scopeMonitorCloneScreenMaterial;
        /// <summary>
        /// True once at least one screen material has been given the texture; cleared whenever the
        /// wiring or the texture changes.
        /// </summary>
        private bool scopeMonitorTextureApplied;
        /// <summary>
        /// Monitor look offsets in degrees, applied on top of the capture base rotation.
        /// UpdateComputedModes wraps yaw to -180..180 and clamps pitch to -60..60. Both reset to 0
        /// when capture starts, when the profile switches and when the vehicle changes.
        /// </summary>
        private float scopeMonitorYaw;
        private float scopeMonitorPitch;
        /// <summary>
        /// Time.time before which SendScopeMonitorSyncIfNeeded will not send. Each send attempt
        /// advances it by 0.05 s, which allows at most about 20 packages a second.
        /// </summary>
        private float scopeMonitorNextSyncTime;
        /// <summary>
        /// True while the local player steers the monitor. On the first captured frame
        /// UpdateScopeMonitor stores the rotation the monitor camera currently shows as the base,
        /// so taking control does not make the view jump.
        /// </summary>
        private bool scopeMonitorCaptureActive;
        private bool scopeMonitorCameraLockActive;
        private Quaternion scopeMonitorLockedCameraRotation;
        /// <summary>
        /// Hidden transform placed at the monitor camera's pose and handed out as the weapon aim
        /// transform while the monitor has look capture. It is created lazily and destroyed in
        /// OnDestroy.
        /// </summary>
        private Transform scopeMonitorAimProxyTransform;
        /// <summary>
        /// WeaponScope mode built from a "camerascope" transform when the vehicle does not enable
        /// the scope camera. It feeds the monitor without appearing in the cycle, and is reset to
        /// null on each rebuild and when leaving the vehicle.
        /// </summary>
        private VehicleCameraMode monitorOnlyScopeMode = null;
        /// <summary>
        /// Set by SelectScopeMonitorProfileForSeat when no profile matches the seat or covers all
        /// seats and the first enabled profile was taken anyway; UpdateScopeMonitor then skips its
        /// seat check. Look capture still requires an exact seat match.
        /// </summary>
        private bool scopeMonitorSeatBypass;
        /// <summary>
        /// Cycle list for the shader key: "None" first, then the loader's ordered ids.
        /// </summary>
        private readonly List<string> shaderIds = new List<string>();
        private string currentShaderId = "None";
        /// <summary>
        /// Materials loaded from asset bundles, keyed by shader id, so each bundle is opened at
        /// most once per successful material load. Cleared whenever the shader list is rebuilt.
        /// </summary>
        private readonly Dictionary<string, Material> shaderMaterialCache = new Dictionary<string, Material>();
        /// <summary>
        /// Mode types read from CameraOrder. When the list is non-empty, BuildCameraModes moves
        /// modes of these types to the front in this order.
        /// </summary>
        private readonly List<VehicleCameraModeType> customCameraOrder = new List<VehicleCameraModeType>();
        /// <summary>
        /// First-person camera controller of the local player. Update and BuildCameraModes refresh
        /// it from the player.
        /// </summary>
        public vp_FPCamera cameraController;
        public EntityPlayerLocal player;
        /// <summary>
        /// The vehicle entity the player is attached to and its vehicle data. Both are refreshed
        /// each Update and set to null when the player is not in a vehicle; most methods then do
        /// nothing.
        /// </summary>
        private EntityVehicle entVeh;
        private Vehicle vehConfig;
        /// <summary>
        /// Modes available for the current vehicle and seat. BuildCameraModes rebuilds the list on
        /// entry, on a seat change, on each cycle press and on reload. Each entry carries its own
        /// offsets and computed pose.
        /// </summary>
        public List<VehicleCameraMode> cameraModes = new List<VehicleCameraMode>();
        /// <summary>
        /// Camera pose captured once on entering a vehicle and written back by LateUpdate on exit;
        /// originalStored guards the capture.
        /// </summary>
        private Vector3 originalCamPos;
        private Quaternion originalCamRot;
        private bool originalStored = false;
        /// <summary>
        /// True while the player is in a vehicle and a starting mode has been chosen. Update runs
        /// the entry setup only while this is false.
        /// </summary>
        private bool cycleActive = false;
        /// <summary>
        /// Seat slot seen on the previous Update, -1 outside a vehicle. A different slot triggers
        /// the seat-change handling.
        /// </summary>
        private int lastSeatIndex = -1;
        /// <summary>
        /// Key read by CheckShaderChange. Defaults to F1 and is replaced by the first entry of
        /// InputKeys/ShaderKey.
        /// </summary>
        private KeyCode inputShaderKey = KeyCode.F1;
        /// <summary>
        /// Extra keys from the XML that also cycle the camera or toggle free look, on top of the
        /// bound game actions.
        /// </summary>
        private readonly List<KeyCode> inputCameraKeys = new List<KeyCode>();
        private readonly List<KeyCode> inputFreeLookKeys = new List<KeyCode>();
        private PlayerActionsLocal localInput;
        /// <summary>
        /// Mode type last in use. It is kept across vehicles, so a new vehicle without a seat
        /// camera starts in a mode of the same type when it has one.
        /// </summary>
        private VehicleCameraModeType lastGlobalModeType = VehicleCameraModeType.DefaultThirdPerson;
        /// <summary>
        /// Horizontal orbit radius of the cinematic camera. The scroll wheel changes it by
        /// cinematicZoomSpeed per wheel unit, clamped to 2..20.
        /// </summary>
        private float cinematicDistance = 5.0f;
        private float minCinematicDistance = 2.0f;
        private float maxCinematicDistance = 20.0f;
        private float cinematicZoomSpeed = 2.0f;
        /// <summary>
        /// Zoom range and speed for the model-mounted Unity camera modes. The camera is pulled back
        /// from its source along the view by zoomDistance: 0..6 units, unless a seat sets its own
        /// limits.
        /// </summary>
        private float unityMinZoom = 0f;
        private float unityMaxZoom = 6f;
        private float unityZoomSpeed = 2f;
        /// <summary>
        /// Telescopic zoom for 360 modes. While the scope input is held, the mode's fov becomes
        /// camera360ScopeFov, which loading clamps to 5..90.
        /// </summary>
        private bool camera360ScopeEnabled = true;
        private float camera360ScopeFov = 25f;
        private float camera360ScopeSensitivityMultiplier = 0.35f;
        private bool camera360ScopeShowCrosshair = true;
        private bool weaponScopeShowCrosshair = true;
        /// <summary>
        /// Crosshair look. Size and thickness scale the quads, and the color's RGB is multiplied by
        /// the intensity (at least 0.1), so values above 1 read brighter; alpha is left as is.
        /// </summary>
        private float scopeCrosshairSize = 14f;
        private float scopeCrosshairThickness = 2f;
        private Color scopeCrosshairColor = Color.white;
        private float scopeCrosshairIntensity = 2f;
        /// <summary>
        /// Working monitor settings. ApplyScopeMonitorProfile copies the active profile into these
        /// fields, and the rest of the monitor code reads only these.
        /// </summary>
        private bool scopeMonitorEnabled = true;
        private bool scopeMonitorAllowControlInSeat = true;
        private int scopeMonitorSeatIndex = 1;
        private string scopeMonitorSourceName = "camerascope";
        private string scopeMonitorScreenName = "camerascreen";
        private string scopeMonitorCloneScreenName = string.Empty;
        private int scopeMonitorTextureSize = 1024;
        private bool scopeMonitorShowCrosshair = true;
        private float scopeMonitorBrightness = 2f;
        private float scopeMonitorMouseSensitivityMultiplier = 1f;
        private float scopeMonitorCrosshairSizeScale = 1f;
        private float scopeMonitorCrosshairThicknessScale = 1f;
        /// <summary>
        /// Display flips mirror the texture on the screen; input flips mirror how look input turns
        /// the monitor. An input flip that isn't configured copies the matching display flip.
        /// </summary>
        private bool scopeMonitorFlipHorizontal = true;
        private bool scopeMonitorFlipVertical = true;
        private bool scopeMonitorInputFlipHorizontal = true;
        private bool scopeMonitorInputFlipVertical = true;
        /// <summary>
        /// Holding this key, or a bound free-look key, hands look input back from the monitor to
        /// the normal camera.
        /// </summary>
        private KeyCode scopeMonitorReleaseKey = KeyCode.LeftControl;
        /// <summary>
        /// Monitor fov used when no WeaponScope mode drives it. It is clamped to
        /// weaponScopeMinFov..weaponScopeMaxFov when read.
        /// </summary>
        private float scopeMonitorCurrentFov = 15f;
        /// <summary>
        /// Rotation captured when look capture starts; the monitor's yaw and pitch are applied
        /// relative to it.
        /// </summary>
        private Quaternion scopeMonitorCaptureBaseRotation = Quaternion.identity;
        /// <summary>
        /// Vehicle whose screen and source the monitor is wired to; int.MinValue means none yet. A
        /// different vehicle id clears all wiring in UpdateScopeMonitor, and
        /// ShouldCaptureLookForScopeMonitor refuses capture until the ids match.
        /// </summary>
        private int scopeMonitorVehicleId = int.MinValue;
        /// <summary>
        /// Last monitor view received from a peer for one vehicle and seat. receivedAt is the local
        /// Time.time on arrival; lookups treat entries older than 0.6 s as expired.
        /// </summary>
        private struct ScopeMonitorRemoteState
        {
            public int seat;
            public float yaw;
            public float pitch;
            public float fov;
            public float zoomDistance;
            public float receivedAt;
        }
        /// <summary>
        /// Peer states keyed by GetScopeMonitorRemoteStateKey(vehicleId, seat), so each vehicle and
        /// seat pair keeps only its newest state.
        /// </summary>
        private readonly Dictionary<long, ScopeMonitorRemoteState> scopeMonitorRemoteStates = new Dictionary<long, ScopeMonitorRemoteState>();
        /// <summary>
        /// Reused buffer of keys to delete after enumerating the dictionary, because removing
        /// entries from a Dictionary while enumerating it throws.
        /// </summary>
        private readonly List<long> scopeMonitorStaleKeys = new List<long>();
        /// <summary>
        /// One monitor definition. Its defaults match the single ScopeMonitor node defaults, and
        /// seatIndex -1 means any seat.
        /// </summary>
        private class ScopeMonitorProfile
        {
            public bool enabled = true;
            public bool allowControlInSeat = true;
            public int seatIndex = 1;
            public string sourceName = "camerascope";
            public string screenName = "camerascreen";
            public string cloneScreenName = string.Empty;
            public int textureSize = 1024;
            public bool showCrosshair = true;
            public float brightness = 2f;
            public float mouseSensitivityMultiplier = 1f;
            public float crosshairSizeScale = 1f;
            public float crosshairThicknessScale = 1f;
            public bool flipHorizontal = true;
            public bool flipVertical = true;
            public bool inputFlipHorizontal = true;
            public bool inputFlipVertical = true;
            public KeyCode releaseKey = KeyCode.LeftControl;
            public float fov = 15f;
        }
        /// <summary>
        /// Profiles in effect for the current vehicle: taken from the vehicle's ScopeMonitor
        /// classes, otherwise copies of the XML defaults.
        /// </summary>
        private readonly List<ScopeMonitorProfile> scopeMonitorProfiles = new List<ScopeMonitorProfile>();
        /// <summary>
        /// Snapshot of the XML profiles taken at the end of LoadScopeOptions.
        /// RestoreDefaultScopeMonitorProfiles and vehicle profiles start from copies of it, so
        /// per-vehicle changes never alter it.
        /// </summary>
        private readonly List<ScopeMonitorProfile> defaultScopeMonitorProfiles = new List<ScopeMonitorProfile>();
        /// <summary>
        /// Index of the profile last copied into the working fields. The value -1 makes the next
        /// ApplyScopeMonitorProfile count as a switch.
        /// </summary>
        private int activeScopeMonitorProfileIndex = -1;
        /// <summary>
        /// Weapon scope limits. Each wheel unit narrows fov by weaponScopeZoomSpeed and pushes the
        /// camera forward by weaponScopeForwardSpeed: a scroll of +0.1 from fov 15 and forward 0
        /// gives fov 12 and forward 0.2. Fov stays within 10..40 and forward within 0..0.6.
        /// </summary>
        private float weaponScopeFov = 15f;
        private float weaponScopeMinFov = 10f;
        private float weaponScopeMaxFov = 40f;
        private float weaponScopeZoomSpeed = 30f;
        private float weaponScopeMinForward = 0f;
        private float weaponScopeMaxForward = 0.6f;
        private float weaponScopeForwardSpeed = 2f;
        /// <summary>
        /// An extra rotation of 180 degrees about the local forward axis, applied to scope source
        /// rotations before they drive a camera.
        /// </summary>
        private Vector3 weaponScopeRotationOffsetEuler = new Vector3(0f, 0f, 180f);
        /// <summary>
        /// Global switch for the cinematic filter. LoadCinematicCameraConfig overwrites it with the
        /// XML filter flag on every BuildCameraModes call.
        /// </summary>
        public static class VehicleCameraConfig
        {
            public static bool GlobalApplyCinematicFilter = true;
        }
        /// <summary>
        /// Player camera fov recorded the first time a mode is applied; -1 means not recorded.
        /// Non-scope modes restore it, and leaving the vehicle resets it to -1.
        /// </summary>
        private float originalFov = -1f;
        /// <summary>
        /// Zoom distance per model transform instance id, so a Unity camera keeps its zoom when the
        /// mode list is rebuilt.
        /// </summary>
        private readonly Dictionary<int, float> unityZoomByTransformId = new Dictionary<int, float>();
        /// <summary>
        /// Mouse sensitivity per mode name from the XML. Names that are not listed use
        /// defaultMouseSensitivity.
        /// </summary>
        private float defaultMouseSensitivity = 1f;
        private readonly Dictionary<string, float> mouseSensitivityConfig = new Dictionary<string, float>();
        private readonly Dictionary<string, float> seatSmoothingConfig = new Dictionary<string, float>();
        /// <summary>
        /// Lifts the seat camera half a unit above the seat position before the pose correction is
        /// added.
        /// </summary>
        private readonly Vector3 seatOffset = new Vector3(0f, 0.5f, 0f);
        /// <summary>
        /// Mode type in use before moving into a seat that has a configured seat camera. It is
        /// restored when moving back to a seat without one.
        /// </summary>
        private VehicleCameraModeType cameraBeforeWeaponSeat = VehicleCameraModeType.DefaultThirdPerson;
        private bool hasCameraBeforeWeaponSeat = false;
        /// <summary>
        /// Public static copy of the free-look toggle. While it is true, modes do not ease their
        /// yaw back to zero when there is no look input.
        /// </summary>
        public static bool isFreeLook = false;
        private bool freeLookToggle = false;
        /// <summary>
        /// True while a bound free-look key (keyboard or pad) is held; it releases monitor look
        /// capture.
        /// </summary>
        private bool scopeReleaseHeld = false;
        /// <summary>
        /// Right-stick values at or below 0.12 are ignored. Above that, full deflection turns yaw
        /// by 220 and pitch by 160 degrees per second.
        /// </summary>
        private const float ControllerDeadzone = 0.12f;
        private const float ControllerYawSpeed = 220f;
        private const float ControllerPitchSpeed = 160f;
        private string xmlConfigPath;

        /// <summary>
        /// ApplyCurrentCameraMode sets this true for every mode except DefaultThirdPerson and
        /// WeaponScope, and false during monitor capture. Update180Look sets it while a 180 mode
        /// pushes against its limit. Cycling to a non-180 mode and leaving the vehicle clear it.
        /// </summary>
        public static bool InputLocked { get; set; }

        /// <summary>
        /// Registers the singleton and loads every config section from Config/CameraConfigs.xml
        /// beside the assembly, with shader configs first and BuildShaderIdList after them. Each
        /// section loader reads the file on its own and catches its own errors, so a bad section
        /// does not stop the others.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Debug.Log("[VehicleCameraCycle] Awake: instance created.");
            xmlConfigPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Config", "CameraConfigs.xml");
            LoadShaderConfigs();
            BuildShaderIdList();
            LoadInputKeys(xmlConfigPath);
            LoadCameraOrder(xmlConfigPath);
            LoadSeatPoseCorrections(xmlConfigPath);
            LoadSeatRotationCorrections(xmlConfigPath);
            LoadSeatSmoothing(xmlConfigPath);
            LoadMouseSensitivity(xmlConfigPath);
            LoadScopeOptions(xmlConfigPath);
        }
        /// <summary>
        /// Resets every scope setting to its built-in default, overlays the Scope360, WeaponScope,
        /// ScopeCrosshair and ScopeMonitor nodes, then lets a ScopeMonitors/Monitor list replace
        /// the profile set. Because the defaults are reapplied first, an attribute removed before a
        /// reload returns to its default. Ends by applying the first profile and snapshotting all
        /// profiles as defaults.
        /// </summary>
        private void LoadScopeOptions(string xmlPath)
        {
            scopeMonitorProfiles.Clear();
            activeScopeMonitorProfileIndex = -1;
            camera360ScopeEnabled = true;
            camera360ScopeFov = 25f;
            camera360ScopeSensitivityMultiplier = 0.35f;
            camera360ScopeShowCrosshair = true;
            weaponScopeShowCrosshair = true;
            scopeCrosshairSize = 14f;
            scopeCrosshairThickness = 2f;
            scopeCrosshairColor = Color.white;
            scopeCrosshairIntensity = 2f;
            scopeMonitorEnabled = true;
            scopeMonitorAllowControlInSeat = true;
            scopeMonitorSeatIndex = 1;
            scopeMonitorSourceName = "camerascope";
            scopeMonitorScreenName = "camerascreen";
            scopeMonitorCloneScreenName = string.Empty;
            scopeMonitorTextureSize = 1024;
            scopeMonitorShowCrosshair = true;
            scopeMonitorBrightness = 2f;
            scopeMonitorMouseSensitivityMultiplier = 1f;
            scopeMonitorCrosshairSizeScale = 1f;
            scopeMonitorCrosshairThicknessScale = 1f;
            scopeMonitorFlipHorizontal = true;
            scopeMonitorFlipVertical = true;
            scopeMonitorInputFlipHorizontal = true;
            scopeMonitorInputFlipVertical = true;
            scopeMonitorReleaseKey = KeyCode.LeftControl;
            // Starts from weaponScopeFov (15) rather than a separate default.
            scopeMonitorCurrentFov = weaponScopeFov;

            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                // With no resolver, external entities and DTDs referenced by the file are not
                // fetched.
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(xmlPath);

                XmlNode camera360Node = xmlDocument.SelectSingleNode("/CameraConfigs/Scope360");
                if (camera360Node?.Attributes != null)
                {
                    // This parse has no null check. When the enabled attribute is missing or is
                    // not "true" or "false" (in any case), TryParse writes false, which turns the
                    // 360 scope off.
                    bool.TryParse(camera360Node.Attributes["enabled"]?.Value, out camera360ScopeEnabled);
                    if (float.TryParse(camera360Node.Attributes["fov"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fov))
                        camera360ScopeFov = Mathf.Clamp(fov, 5f, 90f);
                    if (float.TryParse(camera360Node.Attributes["sensitivityMultiplier"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float sensitivityMultiplier))
                        camera360ScopeSensitivityMultiplier = Mathf.Clamp(sensitivityMultiplier, 0f, 1f);
                    // The null check keeps the default when the attribute is absent, but a present
                    // value that fails to parse still writes false.
                    if (camera360Node.Attributes["showCrosshair"] != null)
                        bool.TryParse(camera360Node.Attributes["showCrosshair"].Value, out camera360ScopeShowCrosshair);
                }

                XmlNode weaponScopeNode = xmlDocument.SelectSingleNode("/CameraConfigs/WeaponScope");
                if (weaponScopeNode?.Attributes != null)
                {
                    if (weaponScopeNode.Attributes["showCrosshair"] != null)
                        bool.TryParse(weaponScopeNode.Attributes["showCrosshair"].Value, out weaponScopeShowCrosshair);
                }

                XmlNode scopeCrosshairNode = xmlDocument.SelectSingleNode("/CameraConfigs/ScopeCrosshair");
                if (scopeCrosshairNode?.Attributes != null)
                {
                    // Numbers are parsed with the invariant culture, so "0.5" works under any
                    // system locale. Each value is clamped; for example, size 100 becomes 60.
                    if (float.TryParse(scopeCrosshairNode.Attributes["size"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float size))
                        scopeCrosshairSize = Mathf.Clamp(size, 6f, 60f);
                    if (float.TryParse(scopeCrosshairNode.Attributes["thickness"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float thickness))
                        scopeCrosshairThickness = Mathf.Clamp(thickness, 0.25f, 8f);
                    string colorValue = scopeCrosshairNode.Attributes["color"]?.Value;
                    if (!string.IsNullOrEmpty(colorValue))
                    {
                        // Accepts the HTML color forms Unity parses, such as #RRGGBB. A failure
                        // only adds a warning to the log.
                        if (!ColorUtility.TryParseHtmlString(colorValue, out scopeCrosshairColor))
                            Debug.LogWarning("[VehicleCameraCycle] Invalid ScopeCrosshair color. Use #RRGGBB or #RRGGBBAA.");
                    }
                    if (float.TryParse(scopeCrosshairNode.Attributes["intensity"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float intensity))
                        scopeCrosshairIntensity = Mathf.Clamp(intensity, 0.1f, 8f);
                }

                XmlNode monitorNode = xmlDocument.SelectSingleNode("/CameraConfigs/ScopeMonitor");
                if (monitorNode?.Attributes != null)
                {
                    if (monitorNode.Attributes["enabled"] != null)
                        bool.TryParse(monitorNode.Attributes["enabled"].Value, out scopeMonitorEnabled);
                    if (monitorNode.Attributes["allowControlInSeat"] != null)
                        bool.TryParse(monitorNode.Attributes["allowControlInSeat"].Value, out scopeMonitorAllowControlInSeat);
                    // The single monitor node floors seatIndex at 0, whereas Monitor entries and
                    // vehicle classes allow -1 for any seat.
                    if (int.TryParse(monitorNode.Attributes["seatIndex"]?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seatIndex))
                        scopeMonitorSeatIndex = Mathf.Max(0, seatIndex);
                    string sourceName = monitorNode.Attributes["sourceName"]?.Value;
                    // Names are trimmed here and later matched case-insensitively against model
                    // transform names. An empty attribute keeps the previous value.
                    if (!string.IsNullOrEmpty(sourceName))
                        scopeMonitorSourceName = sourceName.Trim();
                    string screenName = monitorNode.Attributes["screenName"]?.Value;
                    if (!string.IsNullOrEmpty(screenName))
                        scopeMonitorScreenName = screenName.Trim();
                    string cloneScreenName = monitorNode.Attributes["cloneScreenName"]?.Value;
                    if (!string.IsNullOrEmpty(cloneScreenName))
                        scopeMonitorCloneScreenName = cloneScreenName.Trim();
                    // For example, textureSize 4096 becomes 2048 and 64 becomes 128.
                    if (int.TryParse(monitorNode.Attributes["textureSize"]?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int textureSize))
                        scopeMonitorTextureSize = Mathf.Clamp(textureSize, 128, 2048);
                    if (monitorNode.Attributes["showCrosshair"] != null)
                        bool.TryParse(monitorNode.Attributes["showCrosshair"].Value, out scopeMonitorShowCrosshair);
                    if (float.TryParse(monitorNode.Attributes["brightness"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float brightness))
                        scopeMonitorBrightness = Mathf.Clamp(brightness, 0.25f, 8f);
                    if (float.TryParse(monitorNode.Attributes["mouseSensitivityMultiplier"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float mouseSensitivityMultiplier))
                        scopeMonitorMouseSensitivityMultiplier = Mathf.Clamp(mouseSensitivityMultiplier, 0.05f, 5f);
                    if (float.TryParse(monitorNode.Attributes["crosshairSizeScale"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float crosshairSizeScale))
                        scopeMonitorCrosshairSizeScale = Mathf.Clamp(crosshairSizeScale, 0.25f, 5f);
                    if (float.TryParse(monitorNode.Attributes["crosshairThicknessScale"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float crosshairThicknessScale))
                        scopeMonitorCrosshairThicknessScale = Mathf.Clamp(crosshairThicknessScale, 0.25f, 5f);
                    if (monitorNode.Attributes["flipHorizontal"] != null)
                        bool.TryParse(monitorNode.Attributes["flipHorizontal"].Value, out scopeMonitorFlipHorizontal);
                    if (monitorNode.Attributes["flipVertical"] != null)
                        bool.TryParse(monitorNode.Attributes["flipVertical"].Value, out scopeMonitorFlipVertical);
                    // Without its own attribute, each input flip follows the display flip just
                    // read, so a mirrored image and mirrored control stay together by default.
                    if (monitorNode.Attributes["inputFlipHorizontal"] != null)
                        bool.TryParse(monitorNode.Attributes["inputFlipHorizontal"].Value, out scopeMonitorInputFlipHorizontal);
                    else
                        scopeMonitorInputFlipHorizontal = scopeMonitorFlipHorizontal;
                    if (monitorNode.Attributes["inputFlipVertical"] != null)
                        bool.TryParse(monitorNode.Attributes["inputFlipVertical"].Value, out scopeMonitorInputFlipVertical);
                    else
                        scopeMonitorInputFlipVertical = scopeMonitorFlipVertical;
                    string releaseKey = monitorNode.Attributes["releaseKey"]?.Value;
                    if (!string.IsNullOrEmpty(releaseKey))
                    {
                        // Key names parse case-insensitively, so "leftalt" works; an unknown name
                        // keeps LeftControl.
                        if (Enum.TryParse(releaseKey.Trim(), true, out KeyCode key))
                            scopeMonitorReleaseKey = key;
                    }
                    // Clamped to the weapon scope range, so fov 60 becomes 40.
                    if (float.TryParse(monitorNode.Attributes["fov"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float monitorFov))
                        scopeMonitorCurrentFov = Mathf.Clamp(monitorFov, weaponScopeMinFov, weaponScopeMaxFov);
                }

                // Runs last, so each Monitor entry starts from the single-monitor settings just
                // read.
                LoadScopeMonitorProfiles(xmlDocument);
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing or malformed file, leaves whatever was set up
                // to that point. The fallback below still guarantees at least one profile.
                Debug.LogError("[VehicleCameraCycle] Error loading scope options: " + ex.Message);
            }

            // With no Monitor list, the single-node settings become the only profile. Applying it
            // with forceReset clears any monitor wiring left from an earlier load.
            if (scopeMonitorProfiles.Count == 0)
                scopeMonitorProfiles.Add(CreateScopeMonitorProfileFromCurrentSettings());
            if (scopeMonitorProfiles.Count > 0)
                ApplyScopeMonitorProfile(scopeMonitorProfiles[0], 0, true);

            // Deep copies, so later edits to the working profiles, such as a vehicle's own list,
            // never alter the defaults.
            defaultScopeMonitorProfiles.Clear();
            for (int i = 0; i < scopeMonitorProfiles.Count; i++)
                defaultScopeMonitorProfiles.Add(CloneScopeMonitorProfile(scopeMonitorProfiles[i]));
        }

        /// <summary>
        /// Copies each field in turn; the strings are shared, which is harmless because strings are
        /// immutable. Returns null for null.
        /// </summary>
        private ScopeMonitorProfile CloneScopeMonitorProfile(ScopeMonitorProfile source)
        {
            if (source == null)
                return null;
            return new ScopeMonitorProfile
            {
                enabled = source.enabled,
                allowControlInSeat = source.allowControlInSeat,
                seatIndex = source.seatIndex,
                sourceName = source.sourceName,
                screenName = source.screenName,
                cloneScreenName = source.cloneScreenName,
                textureSize = source.textureSize,
                showCrosshair = source.showCrosshair,
                brightness = source.brightness,
                mouseSensitivityMultiplier = source.mouseSensitivityMultiplier,
                crosshairSizeScale = source.crosshairSizeScale,
                crosshairThicknessScale = source.crosshairThicknessScale,
                flipHorizontal = source.flipHorizontal,
                flipVertical = source.flipVertical,
                inputFlipHorizontal = source.inputFlipHorizontal,
                inputFlipVertical = source.inputFlipVertical,
                releaseKey = source.releaseKey,
                fov = source.fov
            };
        }

        /// <summary>
        /// Replaces the working profiles with fresh copies of the defaults, or with one profile
        /// built from the working fields if there are no defaults. It then force-applies the first
        /// profile, which also clears the monitor wiring.
        /// </summary>
        private void RestoreDefaultScopeMonitorProfiles()
        {
            scopeMonitorProfiles.Clear();
            for (int i = 0; i < defaultScopeMonitorProfiles.Count; i++)
                scopeMonitorProfiles.Add(CloneScopeMonitorProfile(defaultScopeMonitorProfiles[i]));
            if (scopeMonitorProfiles.Count == 0)
                scopeMonitorProfiles.Add(CreateScopeMonitorProfileFromCurrentSettings());
            activeScopeMonitorProfileIndex = -1;
            ApplyScopeMonitorProfile(scopeMonitorProfiles[0], 0, true);
        }

        // ---------------------------------------------------------------------
        // Bool-string parser that tolerates surrounding whitespace.
        // ---------------------------------------------------------------------
        private static bool TryParseBoolString(string value, out bool parsed)
        {
            parsed = false;
            if (string.IsNullOrEmpty(value))
                return false;
            // Trims before parsing, so " true " is accepted. Callers parse into a local first, so
            // on failure their profile field keeps its value, unlike the XML loaders that parse
            // straight into the field.
            return bool.TryParse(value.Trim(), out parsed);
        }

        // ---------------------------------------------------------------------
        // Reads the ScopeMonitor* property classes of the current vehicle into
        // monitor profiles (one per class, selected by its seatIndex). Falls
        // back to the CameraConfigs.xml monitors when no such class exists.
        // ---------------------------------------------------------------------
        private void LoadScopeMonitorProfilesFromVehicleConfig()
        {
            // Reads the vehicle's property classes. Every class whose name starts with
            // ScopeMonitor, in any case (for example ScopeMonitor1 and ScopeMonitorRear), yields
            // one profile, in the dictionary's enumeration order.
            var classes = vehConfig?.Properties?.Classes?.Dict;
            if (classes == null)
            {
                RestoreDefaultScopeMonitorProfiles();
                return;
            }

            var parsedProfiles = new List<ScopeMonitorProfile>();
            foreach (var kv in classes)
            {
                if (!kv.Key.StartsWith("ScopeMonitor", StringComparison.OrdinalIgnoreCase))
                    continue;

                var p = kv.Value;
                if (p == null) continue;

                // Each vehicle profile starts as a copy of the first XML default, so any property
                // the vehicle does not set comes from the XML.
                var prof = defaultScopeMonitorProfiles.Count > 0
                    ? CloneScopeMonitorProfile(defaultScopeMonitorProfiles[0])
                    : CreateScopeMonitorProfileFromCurrentSettings();

                string value = p.GetString("enabled");
                if (TryParseBoolString(value, out bool parsed)) prof.enabled = parsed;

                value = p.GetString("allowControlInSeat");
                if (TryParseBoolString(value, out parsed)) prof.allowControlInSeat = parsed;

                // -1 is kept to mean any seat; smaller values are raised to -1.
                if (int.TryParse(p.GetString("seatIndex"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seat))
                    prof.seatIndex = Mathf.Max(-1, seat);

                value = p.GetString("sourceName");
                if (!string.IsNullOrEmpty(value)) prof.sourceName = value.Trim();

                value = p.GetString("screenName");
                if (!string.IsNullOrEmpty(value)) prof.screenName = value.Trim();

                value = p.GetString("cloneScreenName");
                if (!string.IsNullOrEmpty(value)) prof.cloneScreenName = value.Trim();

                if (int.TryParse(p.GetString("textureSize"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int texSize))
                    prof.textureSize = Mathf.Clamp(texSize, 128, 2048);

                value = p.GetString("showCrosshair");
                if (TryParseBoolString(value, out parsed)) prof.showCrosshair = parsed;

                if (float.TryParse(p.GetString("brightness"), NumberStyles.Float, CultureInfo.InvariantCulture, out float brightness))
                    prof.brightness = Mathf.Clamp(brightness, 0.25f, 8f);

                if (float.TryParse(p.GetString("mouseSensitivityMultiplier"), NumberStyles.Float, CultureInfo.InvariantCulture, out float mouseSensMul))
                    prof.mouseSensitivityMultiplier = Mathf.Clamp(mouseSensMul, 0.05f, 5f);

                if (float.TryParse(p.GetString("crosshairSizeScale"), NumberStyles.Float, CultureInfo.InvariantCulture, out float sizeScale))
                    prof.crosshairSizeScale = Mathf.Clamp(sizeScale, 0.25f, 5f);

                if (float.TryParse(p.GetString("crosshairThicknessScale"), NumberStyles.Float, CultureInfo.InvariantCulture, out float thickScale))
                    prof.crosshairThicknessScale = Mathf.Clamp(thickScale, 0.25f, 5f);

                value = p.GetString("flipHorizontal");
                if (TryParseBoolString(value, out parsed)) prof.flipHorizontal = parsed;

                value = p.GetString("flipVertical");
                if (TryParseBoolString(value, out parsed)) prof.flipVertical = parsed;

                value = p.GetString("inputFlipHorizontal");
                if (TryParseBoolString(value, out parsed)) prof.inputFlipHorizontal = parsed;
                else prof.inputFlipHorizontal = prof.flipHorizontal;

                value = p.GetString("inputFlipVertical");
                if (TryParseBoolString(value, out parsed)) prof.inputFlipVertical = parsed;
                else prof.inputFlipVertical = prof.flipVertical;

                value = p.GetString("releaseKey");
                if (!string.IsNullOrEmpty(value) && Enum.TryParse(value.Trim(), true, out KeyCode releaseKey))
                    prof.releaseKey = releaseKey;

                if (float.TryParse(p.GetString("fov"), NumberStyles.Float, CultureInfo.InvariantCulture, out float fov))
                    prof.fov = Mathf.Clamp(fov, weaponScopeMinFov, weaponScopeMaxFov);

                parsedProfiles.Add(prof);
            }

            // No usable class: fall back to the XML defaults.
            if (parsedProfiles.Count == 0)
            {
                RestoreDefaultScopeMonitorProfiles();
                return;
            }

            // Replaces the working set and force-applies the first profile. This resets the
            // monitor wiring, so the names from this vehicle are searched for.
            scopeMonitorProfiles.Clear();
            scopeMonitorProfiles.AddRange(parsedProfiles);
            activeScopeMonitorProfileIndex = -1;
            ApplyScopeMonitorProfile(scopeMonitorProfiles[0], 0, true);
        }

        /// <summary>
        /// Snapshot of the working monitor fields as a profile. It serves as the base for each XML
        /// Monitor entry and as the single fallback profile.
        /// </summary>
        private ScopeMonitorProfile CreateScopeMonitorProfileFromCurrentSettings()
        {
            return new ScopeMonitorProfile
            {
                enabled = scopeMonitorEnabled,
                allowControlInSeat = scopeMonitorAllowControlInSeat,
                seatIndex = scopeMonitorSeatIndex,
                sourceName = scopeMonitorSourceName,
                screenName = scopeMonitorScreenName,
                cloneScreenName = scopeMonitorCloneScreenName,
                textureSize = scopeMonitorTextureSize,
                showCrosshair = scopeMonitorShowCrosshair,
                brightness = scopeMonitorBrightness,
                mouseSensitivityMultiplier = scopeMonitorMouseSensitivityMultiplier,
                crosshairSizeScale = scopeMonitorCrosshairSizeScale,
                crosshairThicknessScale = scopeMonitorCrosshairThicknessScale,
                flipHorizontal = scopeMonitorFlipHorizontal,
                flipVertical = scopeMonitorFlipVertical,
                inputFlipHorizontal = scopeMonitorInputFlipHorizontal,
                inputFlipVertical = scopeMonitorInputFlipVertical,
                releaseKey = scopeMonitorReleaseKey,
                fov = scopeMonitorCurrentFov
            };
        }
        /// <summary>
        /// When at least one Monitor element exists, replaces the profiles with one per element;
        /// otherwise the list is left as is. Each entry starts from the working fields, so
        /// attributes it omits take the ScopeMonitor node's values.
        /// </summary>
        private void LoadScopeMonitorProfiles(XmlDocument xmlDocument)
        {
            XmlNodeList monitorNodes = xmlDocument.SelectNodes("/CameraConfigs/ScopeMonitors/Monitor");
            if (monitorNodes == null || monitorNodes.Count == 0)
                return;

            scopeMonitorProfiles.Clear();
            foreach (XmlNode monitorNode in monitorNodes)
            {
                var profile = CreateScopeMonitorProfileFromCurrentSettings();
                XmlAttributeCollection attrs = monitorNode.Attributes;
                // An element without attributes is skipped and adds no profile.
                if (attrs == null)
                    continue;

                // A bool that is present but does not parse writes false into the profile field.
                if (attrs["enabled"] != null)
                    bool.TryParse(attrs["enabled"].Value, out profile.enabled);
                if (attrs["allowControlInSeat"] != null)
                    bool.TryParse(attrs["allowControlInSeat"].Value, out profile.allowControlInSeat);
                if (int.TryParse(attrs["seatIndex"]?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int seatIndex))
                    profile.seatIndex = Mathf.Max(-1, seatIndex);

                string sourceName = attrs["sourceName"]?.Value;
                if (!string.IsNullOrEmpty(sourceName)) profile.sourceName = sourceName.Trim();

                string screenName = attrs["screenName"]?.Value;
                if (!string.IsNullOrEmpty(screenName)) profile.screenName = screenName.Trim();

                string cloneScreenName = attrs["cloneScreenName"]?.Value;
                if (!string.IsNullOrEmpty(cloneScreenName)) profile.cloneScreenName = cloneScreenName.Trim();

                if (int.TryParse(attrs["textureSize"]?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int textureSize))
                    profile.textureSize = Mathf.Clamp(textureSize, 128, 2048);

                if (attrs["showCrosshair"] != null)
                    bool.TryParse(attrs["showCrosshair"].Value, out profile.showCrosshair);

                if (float.TryParse(attrs["brightness"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float brightness))
                    profile.brightness = Mathf.Clamp(brightness, 0.25f, 8f);
                if (float.TryParse(attrs["mouseSensitivityMultiplier"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float mouseSensitivityMultiplier))
                    profile.mouseSensitivityMultiplier = Mathf.Clamp(mouseSensitivityMultiplier, 0.05f, 5f);
                if (float.TryParse(attrs["crosshairSizeScale"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float crosshairSizeScaleProfile))
                    profile.crosshairSizeScale = Mathf.Clamp(crosshairSizeScaleProfile, 0.25f, 5f);
                if (float.TryParse(attrs["crosshairThicknessScale"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float crosshairThicknessScaleProfile))
                    profile.crosshairThicknessScale = Mathf.Clamp(crosshairThicknessScaleProfile, 0.25f, 5f);

                if (attrs["flipHorizontal"] != null)
                    bool.TryParse(attrs["flipHorizontal"].Value, out profile.flipHorizontal);
                if (attrs["flipVertical"] != null)
                    bool.TryParse(attrs["flipVertical"].Value, out profile.flipVertical);
                if (attrs["inputFlipHorizontal"] != null)
                    bool.TryParse(attrs["inputFlipHorizontal"].Value, out profile.inputFlipHorizontal);
                else
                    profile.inputFlipHorizontal = profile.flipHorizontal;
                if (attrs["inputFlipVertical"] != null)
                    bool.TryParse(attrs["inputFlipVertical"].Value, out profile.inputFlipVertical);
                else
                    profile.inputFlipVertical = profile.flipVertical;

                string releaseKey = attrs["releaseKey"]?.Value;
                if (!string.IsNullOrEmpty(releaseKey) && Enum.TryParse(releaseKey.Trim(), true, out KeyCode releaseKeyValue))
                    profile.releaseKey = releaseKeyValue;

                if (float.TryParse(attrs["fov"]?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fov))
                    profile.fov = Mathf.Clamp(fov, weaponScopeMinFov, weaponScopeMaxFov);

                scopeMonitorProfiles.Add(profile);
            }
        }

        /// <summary>
        /// Copies a profile into the working fields. A switch (forceReset, or a different index)
        /// also drops the resolved source and screens, their cached materials and the look state,
        /// so the next ResolveScopeMonitorReferences searches with the new names and capture starts
        /// fresh. Reapplying the same index each frame only refreshes the values.
        /// </summary>
        private void ApplyScopeMonitorProfile(ScopeMonitorProfile p, int index, bool forceReset)
        {
            if (p == null)
                return;

            // For example, applying profile 1 while index 0 was active gives switching true;
            // applying 1 again the next frame gives false.
            bool switching = forceReset || activeScopeMonitorProfileIndex != index;
            activeScopeMonitorProfileIndex = index;

            scopeMonitorEnabled = p.enabled;
            scopeMonitorAllowControlInSeat = p.allowControlInSeat;
            scopeMonitorSeatIndex = p.seatIndex;
            scopeMonitorSourceName = p.sourceName;
            scopeMonitorScreenName = p.screenName;
            scopeMonitorCloneScreenName = p.cloneScreenName;
            scopeMonitorTextureSize = p.textureSize;
            scopeMonitorShowCrosshair = p.showCrosshair;
            scopeMonitorBrightness = p.brightness;
            scopeMonitorMouseSensitivityMultiplier = p.mouseSensitivityMultiplier;
            scopeMonitorCrosshairSizeScale = p.crosshairSizeScale;
            scopeMonitorCrosshairThicknessScale = p.crosshairThicknessScale;
            scopeMonitorFlipHorizontal = p.flipHorizontal;
            scopeMonitorFlipVertical = p.flipVertical;
            scopeMonitorInputFlipHorizontal = p.inputFlipHorizontal;
            scopeMonitorInputFlipVertical = p.inputFlipVertical;
            scopeMonitorReleaseKey = p.releaseKey;
            scopeMonitorCurrentFov = Mathf.Clamp(p.fov, weaponScopeMinFov, weaponScopeMaxFov);

            if (switching)
            {
                // Force resolver to rebuild wiring so the new profile's
                // screen/source/clone names are honoured.
                scopeMonitorSourceTransform = null;
                scopeMonitorScreenRenderer = null;
                scopeMonitorCloneScreenRenderer = null;
                scopeMonitorScreenMaterial = null;
                scopeMonitorCloneScreenMaterial = null;
                scopeMonitorTextureApplied = false;
                scopeMonitorYaw = 0f;
                scopeMonitorPitch = 0f;
                scopeMonitorCaptureActive = false;
                scopeMonitorCameraLockActive = false;
            }
        }

        // Pick the ScopeMonitor profile for the seat the player currently
        // sits in.
        //
        // Match rule:
        //   1. An enabled profile whose seatIndex equals the player's seat.
        //   2. Otherwise the first enabled profile with seatIndex < 0
        //      ("all seats").
        //   3. Otherwise the first enabled profile, bypassing the seat check.
        //   With no enabled profile at all the monitor is disabled.
        private void SelectScopeMonitorProfileForSeat(int seatIdx)
        {
            // With no profiles there is nothing to choose, and the working fields stay unchanged.
            if (scopeMonitorProfiles == null || scopeMonitorProfiles.Count == 0)
                return;

            int exactIndex = -1;
            int allSeatsIndex = -1;
            int firstEnabledIndex = -1;

            // A single pass: an exact seat match ends the scan at once, while the first all-seats
            // profile and the first enabled profile are only remembered. Example: profiles [seat
            // 2, seat -1, seat 1 disabled] choose index 1 (all seats) for seat 1, and index 0 for
            // seat 2.
            for (int i = 0; i < scopeMonitorProfiles.Count; i++)
            {
                var prof = scopeMonitorProfiles[i];
                if (prof == null || !prof.enabled)
                    continue;

                if (firstEnabledIndex < 0)
                    firstEnabledIndex = i;

                if (prof.seatIndex == seatIdx)
                {
                    exactIndex = i;
                    scopeMonitorSeatBypass = false;
                    break;
                }

                if (allSeatsIndex < 0 && prof.seatIndex < 0)
                {
                    allSeatsIndex = i;
                    scopeMonitorSeatBypass = false;
                }
            }

            int chosen = exactIndex >= 0 ? exactIndex : allSeatsIndex;
            // No exact or all-seats match: take the first enabled profile and mark the seat check
            // as bypassed.
            if (chosen < 0 && firstEnabledIndex >= 0)
            {
                chosen = firstEnabledIndex;
                scopeMonitorSeatBypass = true;
            }

            // Every profile is disabled: the monitor is switched off and the other profile fields
            // stay as they were.
            if (chosen < 0)
            {
                scopeMonitorEnabled = false;
                scopeMonitorSeatBypass = false;
                return;
            }

            // forceReset is false, so the wiring is kept while the same profile stays chosen frame
            // after frame.
            ApplyScopeMonitorProfile(scopeMonitorProfiles[chosen], chosen, false);
        }

        // -----------------------------------------------------------
        private void LoadSeatSmoothing(string xmlPath)
        {
            // Reads the seatSmoothing/CameraMode entries into a name-to-value map. The map is
            // cleared only after the file loads, so a load failure keeps the previous values.
            // Entries with a missing name or an unparseable value are skipped, and a repeated name
            // keeps the last value.
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(xmlPath);

                XmlNode modelCam = xmlDocument.SelectSingleNode("/CameraConfigs/seatSmoothing");
                seatSmoothingConfig.Clear();
                if (modelCam == null) return;

                XmlNodeList modeNodes = modelCam.SelectNodes("CameraMode");
                foreach (XmlNode modeNode in modeNodes)
                {
                    string modeName = modeNode.Attributes?["name"]?.Value;
                    string valueString = modeNode.Attributes?["seatSmoothing"]?.Value;

                    if (!string.IsNullOrEmpty(modeName) && float.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        seatSmoothingConfig[modeName] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[VehicleCameraCycle] Error loading seat smoothing: " + ex.Message);
            }
        }
        // -----------------------------------------------------------
        private void LoadMouseSensitivity(string xmlPath)
        {
            // Reads MouseSensitivity/Mode name and value pairs plus an optional Default. As with
            // seat smoothing, a failed load keeps the old map. defaultMouseSensitivity changes
            // only when a Default value parses, so removing it before a reload keeps the earlier
            // default.
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(xmlPath);

                XmlNode sensitivityNode = xmlDocument.SelectSingleNode("/CameraConfigs/MouseSensitivity");
                mouseSensitivityConfig.Clear();
                if (sensitivityNode == null) return;

                XmlNodeList modeNodes = sensitivityNode.SelectNodes("Mode");
                foreach (XmlNode modeNode in modeNodes)
                {
                    string modeName = modeNode.Attributes?["name"]?.Value;
                    string valueString = modeNode.Attributes?["value"]?.Value;
                    if (!string.IsNullOrEmpty(modeName) && float.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        mouseSensitivityConfig[modeName] = value;
                    }
                }

                XmlNode defaultNode = sensitivityNode.SelectSingleNode("Default");
                if (defaultNode?.Attributes?["value"] != null && float.TryParse(defaultNode.Attributes["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float defaultValue))
                {
                    defaultMouseSensitivity = defaultValue;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[VehicleCameraCycle] Error loading mouse sensitivity: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the configured value for the mode name, else the default. Keys are mode type
        /// names as produced by ToString, plus "ScreenCamera" for the monitor.
        /// </summary>
        private float GetMouseSensitivityForMode(string modeName)
        {
            return mouseSensitivityConfig.TryGetValue(modeName, out float sensitivity) ? sensitivity : defaultMouseSensitivity;
        }

        /// <summary>
        /// Reads CameraOrder/Mode elements into a list of mode types. Names are parsed
        /// case-sensitively, so "weaponscope" is warned about and skipped. Duplicates are kept, but
        /// only the first one affects the reordering in BuildCameraModes.
        /// </summary>
        private void LoadCameraOrder(string xmlPath)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(xmlPath);

                XmlNode cameraOrderNode = xmlDocument.SelectSingleNode("/CameraConfigs/CameraOrder");
                customCameraOrder.Clear();
                if (cameraOrderNode == null) return;

                foreach (XmlNode modeNode in cameraOrderNode.SelectNodes("Mode"))
                {
                    if (string.IsNullOrEmpty(modeNode.InnerText)) continue;

                    if (Enum.TryParse(modeNode.InnerText.Trim(), out VehicleCameraModeType modeType))
                        customCameraOrder.Add(modeType);
                    else
                        Debug.LogWarning("[VehicleCameraCycle] Unknown mode in XML: " + modeNode.InnerText);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[VehicleCameraCycle] Error loading camera order: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the shader, camera-cycle and free-look keys. The camera and free-look lists are
        /// replaced only when their element has text, so an empty or missing element keeps the
        /// previous keys. A missing InputKeys node leaves every key as it was.
        /// </summary>
        private void LoadInputKeys(string xmlPath)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(xmlPath);

                XmlNode inputKeysNode = xmlDocument.SelectSingleNode("/CameraConfigs/InputKeys");
                if (inputKeysNode == null) return;

                XmlNode shaderKeyNode = inputKeysNode.SelectSingleNode("ShaderKey");
                if (shaderKeyNode != null && !string.IsNullOrEmpty(shaderKeyNode.InnerText))
                {
                    // Only the first comma-separated entry is used: "F2, F3" gives F2.
                    string keyStr = shaderKeyNode.InnerText.Split(',')[0].Trim();
                    if (!Enum.TryParse(keyStr, true, out KeyCode parsedShaderKey))
                        Debug.LogWarning("[VehicleCameraCycle] Could not parse shader key: " + keyStr);
                    else
                        inputShaderKey = parsedShaderKey;
                }

                XmlNode cameraKeyNode = inputKeysNode.SelectSingleNode("CameraKey");
                if (cameraKeyNode != null && !string.IsNullOrEmpty(cameraKeyNode.InnerText))
                {
                    inputCameraKeys.Clear();
                    foreach (string s in cameraKeyNode.InnerText.Split(','))
                    {
                        try
                        {
                            if (Enum.TryParse(s.Trim(), true, out KeyCode parsedKey))
                                inputCameraKeys.Add(parsedKey);
                            else
                                Debug.LogWarning("[VehicleCameraCycle] Could not parse camera key: " + s);
                        }
                        catch (Exception parseEx)
                        {
                            Debug.LogWarning("[VehicleCameraCycle] Could not parse camera key: " + s + " (" + parseEx.Message + ")");
                        }
                    }
                }

                XmlNode freeLookKeyNode = inputKeysNode.SelectSingleNode("FreeLookKey");
                if (freeLookKeyNode != null && !string.IsNullOrEmpty(freeLookKeyNode.InnerText))
                {
                    inputFreeLookKeys.Clear();
                    foreach (string s in freeLookKeyNode.InnerText.Split(','))
                    {
                        if (Enum.TryParse(s.Trim(), true, out KeyCode parsedKey))
                            inputFreeLookKeys.Add(parsedKey);
                        else
                            Debug.LogWarning("[VehicleCameraCycle] Could not parse free-look key: " + s);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[VehicleCameraCycle] Error loading input keys: " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads every section in the same order as Awake, except that shader configs come after
        /// the scope options here. Rebuilding the shader list also resets the active shader to
        /// None. When the player is in a vehicle the mode list is rebuilt, so a new camera order
        /// and new profiles take effect at once; currentModeIndex is kept and range-checked on use.
        /// </summary>
        public void ReloadXMLConfig()
        {
            Debug.Log("[VehicleCameraCycle] ReloadXMLConfig from: " + xmlConfigPath);
            LoadInputKeys(xmlConfigPath);
            LoadCameraOrder(xmlConfigPath);
            LoadSeatPoseCorrections(xmlConfigPath);
            LoadSeatRotationCorrections(xmlConfigPath);
            LoadSeatSmoothing(xmlConfigPath);
            LoadMouseSensitivity(xmlConfigPath);
            LoadScopeOptions(xmlConfigPath);

            // Drop the cached monitor materials so changed screen names or
            // texture settings are bound again on the next update.
            scopeMonitorScreenMaterial = null;
            scopeMonitorCloneScreenMaterial = null;
            scopeMonitorTextureApplied = false;

            LoadShaderConfigs();
            BuildShaderIdList();
            if (player != null && player.AttachedToEntity is EntityVehicle)
            {
                entVeh = (EntityVehicle)player.AttachedToEntity;
                vehConfig = entVeh.vehicle;
                if (vehConfig != null)
                    BuildCameraModes(vehConfig.HasVehicleCameraModelEnabled(), vehConfig.HasVehicleCameraSeatEnabled());
            }
            Debug.Log("[VehicleCameraCycle] XML reloaded.");
        }

        /// <summary>
        /// Replaces the config map by loading the camera XML through the shader loader.
        /// </summary>
        private void LoadShaderConfigs()
        {
            shaderConfigs = CameraShaderConfigLoader.LoadConfig(xmlConfigPath);
        }

        /// <summary>
        /// Rebuilds the shader cycle as "None" followed by the loader's ordered ids, and resets the
        /// selection to None. It also empties the material cache, so after a reload materials come
        /// from the bundles again.
        /// </summary>
        private void BuildShaderIdList()
        {
            shaderIds.Clear();
            shaderIds.Add("None");
            shaderMaterialCache.Clear();
            var ordered = CameraShaderConfigLoader.ShaderIdsOrdered;
            if (ordered != null)
            {
                foreach (var id in ordered)
                    shaderIds.Add(id);
            }
            currentShaderId = shaderIds[0];
            shaderIndex = 0;
        }

        /// <summary>
        /// Advances the shader on a press of the shader key and wraps around: with ids [None, A,
        /// B], three presses give A, B, None. Nulling the effect's material makes
        /// UpdateCinematicFilter fetch the new one. Presses are ignored while the global filter
        /// switch is off.
        /// </summary>
        private void CheckShaderChange()
        {
            if (!VehicleCameraConfig.GlobalApplyCinematicFilter) return;

            if (Input.GetKeyDown(inputShaderKey))
            {
                shaderIndex = (shaderIndex + 1) % shaderIds.Count;
                currentShaderId = shaderIds[shaderIndex];
                CinematicFilterEffect effectOnChange = cameraController?.GetComponent<CinematicFilterEffect>();
                if (effectOnChange != null)
                    effectOnChange.filterMaterial = null;
            }
        }

        /// <summary>
        /// Keeps the filter effect on the player camera in line with currentShaderId. For None it
        /// removes the effect; otherwise it adds the component if needed and gives it the shader's
        /// material, from the cache or from its asset bundle. ApplyCurrentCameraMode calls it every
        /// frame while the mode wants a filter, and it returns early once the effect has a
        /// material.
        /// </summary>
        private void UpdateCinematicFilter()
        {
            if (cameraController == null) return;

            // The shader key is read first, so it can move the filter off "None".
            CheckShaderChange();
            if (!VehicleCameraConfig.GlobalApplyCinematicFilter || currentShaderId == "None")
            {
                RemoveCinematicFilter();
                return;
            }

            CinematicFilterEffect filterEffect = cameraController.GetComponent<CinematicFilterEffect>()
                ?? cameraController.gameObject.AddComponent<CinematicFilterEffect>();

            if (currentShaderId == "None") return;

            // A material already set means the current shader is in place; only CheckShaderChange
            // and RemoveCinematicFilter clear it.
            if (filterEffect.filterMaterial != null)
                return;

            if (shaderConfigs == null || !shaderConfigs.TryGetValue(currentShaderId, out var shaderConfig))
            {
                Debug.LogError("[VehicleCameraCycle] No config for shader ID: " + currentShaderId);
                return;
            }

            if (string.IsNullOrEmpty(shaderConfig.BundlePath))
            {
                Debug.LogError("[VehicleCameraCycle] BundlePath is null for shader: " + shaderConfig.id);
                return;
            }

            // Cache hit: reuse the material without touching the bundle.
            if (shaderMaterialCache.TryGetValue(currentShaderId, out Material cached) && cached != null)
            {
                filterEffect.filterMaterial = cached;
                return;
            }

            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string fullPath = Path.Combine(dllDir, "Resources", shaderConfig.BundlePath);
            // Bundles live under a Resources folder beside the assembly, and BundlePath is
            // relative to that folder.
            AssetBundle bundle = AssetBundle.LoadFromFile(fullPath);
            if (bundle == null)
            {
                Debug.LogError("[VehicleCameraCycle] Failed to load asset bundle: " + fullPath);
                return;
            }

            Material mat = bundle.LoadAsset<Material>(shaderConfig.MaterialName);
            if (mat != null)
            {
                shaderMaterialCache[currentShaderId] = mat;
                filterEffect.filterMaterial = mat;
            }
            else
                Debug.LogError("[VehicleCameraCycle] Material '" + shaderConfig.MaterialName + "' not found in bundle.");

            // Unload(false) frees the bundle but keeps assets already loaded from it, so the
            // cached material stays usable and the same file can be loaded again later.
            bundle.Unload(false);
        }

        /// <summary>
        /// Destroys the filter component. The next UpdateCinematicFilter adds a fresh one, and its
        /// material comes from the cache.
        /// </summary>
        private void RemoveCinematicFilter()
        {
            if (cameraController == null) return;
            CinematicFilterEffect filterEffect = cameraController.GetComponent<CinematicFilterEffect>();
            if (filterEffect != null)
                Destroy(filterEffect);
        }

        /// <summary>
        /// Reads the id and the x, y and z attributes of each SeatPoses/SeatPose into a new map. An
        /// entry missing any attribute or holding an unparseable number is skipped, and a repeated
        /// id keeps the last entry.
        /// </summary>
        private void LoadSeatPoseCorrections(string xmlPath)
        {
            seatPoseCorrections = new Dictionary<int, Vector3>();
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(xmlPath);
                XmlNodeList poseNodes = xmlDocument.SelectNodes("/CameraConfigs/SeatPoses/SeatPose");
                if (poseNodes == null) return;

                foreach (XmlNode poseNode in poseNodes)
                {
                    var attrs = poseNode.Attributes;
                    if (attrs?["id"] == null || attrs["x"] == null || attrs["y"] == null || attrs["z"] == null) continue;
                    if (!int.TryParse(attrs["id"].Value, out int id)) continue;
                    if (float.TryParse(attrs["x"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float corrX) &&
                        float.TryParse(attrs["y"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float corrY) &&
                        float.TryParse(attrs["z"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float corrZ))
                    {
                        seatPoseCorrections[id] = new Vector3(corrX, corrY, corrZ);
                    }
                }
            }
            catch (Exception ex) { Debug.LogError("[VehicleCameraCycle] Error loading seat pose corrections: " + ex.Message); }
        }

        /// <summary>
        /// Collects Vehicles/SeatPoses/SeatPose rotations from the game's Data/Config/vehicles.xml,
        /// then from each folder under Mods, then from this assembly's own Config folder. Later
        /// files override earlier ones for the same id, and each file has its own try, so one bad
        /// file only adds to the log.
        /// </summary>
        private void LoadSeatRotationCorrections(string xmlPath)
        {
            seatRotationCorrections = new Dictionary<int, Vector3>();
            var xmlSources = new List<string>();

            // The root comes from GetGameRootPath, two folders above the assembly.
            string gameVehiclesXml = Path.Combine(GetGameRootPath(), "Data", "Config", "vehicles.xml");
            if (File.Exists(gameVehiclesXml)) xmlSources.Add(gameVehiclesXml);

            string modsFolder = Path.Combine(GetGameRootPath(), "Mods");
            if (Directory.Exists(modsFolder))
            {
                foreach (string modExtractPath in Directory.GetDirectories(modsFolder))
                {
                    string modVehiclesXml = Path.Combine(modExtractPath, "Config", "vehicles.xml");
                    if (File.Exists(modVehiclesXml)) xmlSources.Add(modVehiclesXml);
                }
            }

            string modVehiclesXmlLocal = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Config", "vehicles.xml");
            if (File.Exists(modVehiclesXmlLocal)) xmlSources.Add(modVehiclesXmlLocal);

            foreach (var vehiclesXmlPath in xmlSources)
            {
                try
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(vehiclesXmlPath);
                    XmlNodeList poseNodes = xmlDocument.SelectNodes("/Vehicles/SeatPoses/SeatPose");
                    if (poseNodes == null) continue;

                    foreach (XmlNode poseNode in poseNodes)
                    {
                        var attrId = poseNode.Attributes?["id"];
                        var attrRot = poseNode.Attributes?["rotation"];
                        if (attrId == null || attrRot == null) continue;
                        if (!int.TryParse(attrId.Value, out int id)) continue;
                        // The rotation is "x,y,z". Extra parts are ignored, and fewer than three
                        // skip the entry.
                        string[] rotParts = attrRot.Value.Split(',');
                        if (rotParts.Length < 3) continue;

                        if (float.TryParse(rotParts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float rotX) &&
                            float.TryParse(rotParts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float rotY) &&
                            float.TryParse(rotParts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float rotZ))
                        {
                            seatRotationCorrections[id] = new Vector3(rotX, rotY, rotZ);
                        }
                    }
                }
                catch (Exception ex) { Debug.LogError("[VehicleCameraCycle] Error reading " + vehiclesXmlPath + ": " + ex.Message); }
            }
        }

        // Returns the first candidate that names an EnumGamePrefs member
        // exactly (case-insensitive).
        private static bool TryPickExact(string[] candidates, out EnumGamePrefs pref)
        {
            // Names are tried in array order, case-insensitively; the first that names an
            // EnumGamePrefs member wins.
            foreach (string want in candidates)
            {
                if (Enum.TryParse(want, true, out pref))
                    return true;
            }
            pref = default;
            return false;
        }
        /// <summary>
        /// Finds which game preferences hold mouse and controller look inversion, once per process.
        /// Exact names are tried first. Any pref still missing is found by scanning all
        /// EnumGamePrefs names for keyword combinations, taking the first hit in the order GetNames
        /// returns them.
        /// </summary>
        private static void ResolveInvertPrefs()
        {
            if (_invertResolved) return;
            _invertResolved = true;

            // Exact-name hits first.
            if (!_prefInvertMouse.HasValue)
            {
                TryPickExact(new[] {
                    "InvertMouse", "InvertLook", "InvertMouseY",
                    "InvertMouseVertical", "InvertMouseVerticalLook" },
                    out EnumGamePrefs pm);
                // A result equal to the enum's zero value is not stored, so the substring scan
                // below gets a chance at this pref.
                if (pm != 0) _prefInvertMouse = pm;
            }
            if (!_prefInvertController.HasValue)
            {
                TryPickExact(new[] {
                    "InvertVerticalLook", "InvertControllerVerticalLook",
                    "InvertGamepadY", "InvertJoystickY",
                    "InvertControllerY" },
                    out EnumGamePrefs pc);
                if (pc != 0) _prefInvertController = pc;
            }
            if (_prefInvertMouse.HasValue && _prefInvertController.HasValue)
                return;

            // Substring fallback, only used when an exact name is missing.
            string[] all = Enum.GetNames(typeof(EnumGamePrefs));
            foreach (string name in all)
            {
                string n = name.ToLowerInvariant();
                // Mouse: the name contains "invert" and "mouse" and no pad-type word. A name like
                // "InvertMouseY" matches; "InvertMousePad" does not.
                if (!_prefInvertMouse.HasValue && n.Contains("invert") && n.Contains("mouse")
                    && !n.Contains("controller") && !n.Contains("gamepad")
                    && !n.Contains("joystick")  && !n.Contains("pad"))
                {
                    _prefInvertMouse = (EnumGamePrefs)Enum.Parse(typeof(EnumGamePrefs), name);
                }
                // Controller: the name contains "invert", a pad-type word and a direction word, so
                // a name like "InvertGamepadLook" matches.
                if (!_prefInvertController.HasValue && n.Contains("invert")
                    && (n.Contains("controller") || n.Contains("gamepad") || n.Contains("joystick") || n.Contains("pad"))
                    && (n.Contains("vertical") || n.Contains("y") || n.Contains("look") || n.Contains("aim") || n.Contains("camera")))
                {
                    _prefInvertController = (EnumGamePrefs)Enum.Parse(typeof(EnumGamePrefs), name);
                }
                if (_prefInvertMouse.HasValue && _prefInvertController.HasValue) return;
            }
        }

        // Returns the effective invert state of a stored invert pref.
        private static bool ReadInvertPref(EnumGamePrefs pref)
        {
            // The stored bool is negated because INVERT_PREFS_ARE_FLIPPED is true, so a stored
            // false reads as inverted.
            bool raw = GamePrefs.GetBool(pref);
            return INVERT_PREFS_ARE_FLIPPED ? !raw : raw;
        }

        /// <summary>
        /// Both getters resolve the prefs lazily and return false when no matching preference
        /// exists.
        /// </summary>
        private static bool GetInvertMouse()
        {
            ResolveInvertPrefs();
            return _prefInvertMouse.HasValue && ReadInvertPref(_prefInvertMouse.Value);
        }

        private static bool GetInvertController()
        {
            ResolveInvertPrefs();
            return _prefInvertController.HasValue && ReadInvertPref(_prefInvertController.Value);
        }

        // Returns the look delta for this frame: the active controller's right
        // stick when it is deflected, otherwise Mouse X/Y scaled by the
        // per-mode mouse sensitivity. Both paths honour the invert prefs.
        private bool TryGetLookDelta(out float dx, out float dy)
        {
            dx = 0f;
            dy = 0f;

            // -------- Controller path --------
            var device = InputManager.ActiveDevice;
            // The controller takes priority: a stick past the deadzone returns its motion, and
            // mouse movement is ignored this frame. Example: rx 0.5 at 60 fps gives 0.5 × 220 ×
            // 0.0167 ≈ 1.8 degrees of yaw.
            if (device != null && device != InputDevice.Null)
            {
                float rx = device.RightStickX.Value;
                float ry = device.RightStickY.Value;
                if (Mathf.Abs(rx) > ControllerDeadzone || Mathf.Abs(ry) > ControllerDeadzone)
                {
                    dx = rx * ControllerYawSpeed * Time.deltaTime;
                    dy = ry * ControllerPitchSpeed * Time.deltaTime;
                    if (GetInvertController()) dy = -dy;
                    return true;
                }
            }

            // -------- Mouse path --------
            // Deadzone so sub-pixel mouse jitter at rest is ignored.
            float mouseDx = Input.GetAxisRaw("Mouse X");
            float mouseDy = Input.GetAxisRaw("Mouse Y");
            // Mouse axes already give motion per frame, so this path has no deltaTime scaling.
            if (Mathf.Abs(mouseDx) > 0.01f || Mathf.Abs(mouseDy) > 0.01f)
            {
                // For the scope monitor prefer the ScreenCamera sensitivity
                // (falling back to WeaponScope); otherwise use the active
                // camera mode's sensitivity.
                string sensKey;
                // The sensitivity source depends on whether the monitor has look capture this
                // frame.
                bool monitorCapture = ShouldCaptureLookForScopeMonitor();
                if (monitorCapture)
                {
                    sensKey = mouseSensitivityConfig.ContainsKey("ScreenCamera")
                        ? "ScreenCamera"
                        : VehicleCameraModeType.WeaponScope.ToString();
                }
                else
                {
                    // Otherwise the active mode's type name, or DefaultThirdPerson when the index
                    // is out of range.
                    sensKey = (cameraModes != null && currentModeIndex >= 0 && currentModeIndex < cameraModes.Count)
                        ? cameraModes[currentModeIndex].modeType.ToString()
                        : VehicleCameraModeType.DefaultThirdPerson.ToString();
                }
                float sensitivity = GetMouseSensitivityForMode(sensKey);

                // Without a configured WeaponScope sensitivity use a low default.
                if (string.Equals(sensKey, VehicleCameraModeType.WeaponScope.ToString(),
                        StringComparison.OrdinalIgnoreCase)
                    && !mouseSensitivityConfig.ContainsKey(sensKey))
                {
                    // Example: with no WeaponScope entry, a mouse delta of 3 turns 0.45 degrees;
                    // with a monitor multiplier of 2 it turns 0.9.
                    sensitivity = 0.15f;
                }

                // Scope-monitor specific mouse sensitivity scale, applied after the default so it
                // scales whichever sensitivity is used.
                if (monitorCapture) sensitivity *= scopeMonitorMouseSensitivityMultiplier;

                // Returns true for any motion above 0.01 on either axis, even after invert flips
                // the sign.
                dx = mouseDx * sensitivity;
                dy = mouseDy * sensitivity;
                if (GetInvertMouse()) dy = -dy;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Computes the monitor camera pose used to aim weapons during capture. With a WeaponScope
        /// mode it matches UpdateScopeMonitor's capture path: the source rotation with the
        /// 180-degree roll, yaw and pitch on top of the base, and a forward push by the mode's
        /// zoom. Without one it uses the named source transform with no forward push and the
        /// monitor's own fov.
        /// </summary>
        private bool TryGetScopeMonitorPose(out Vector3 position,
            out Quaternion rotation, out float fov)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            fov = weaponScopeFov;

            VehicleCameraMode mode;
            int modeIndex;
            // No WeaponScope mode: fall back to the named source transform.
            if (!TryGetWeaponScopeMode(out mode, out modeIndex))
            {
                if (scopeMonitorSourceTransform == null)
                    return false;

                var sourceRotationMonitorOnly = scopeMonitorSourceTransform.rotation
                    * Quaternion.Euler(weaponScopeRotationOffsetEuler);

                // While capturing, the base is the rotation stored when capture began; otherwise
                // it is the live source rotation.
                Quaternion captureBaseMonitorOnly = scopeMonitorCaptureActive
                    ? scopeMonitorCaptureBaseRotation
                    : sourceRotationMonitorOnly;

                Quaternion localRotationMonitorOnly = Quaternion.Euler(scopeMonitorPitch, scopeMonitorYaw, 0f);
                Quaternion combinedRotationMonitorOnly = captureBaseMonitorOnly * localRotationMonitorOnly;
                // LookRotation with world up removes roll, so the view keeps a level horizon
                // despite the 180-degree roll offset.
                rotation = Quaternion.LookRotation(combinedRotationMonitorOnly * Vector3.forward, Vector3.up);
                position = scopeMonitorSourceTransform.position;
                fov = GetScopeMonitorFov();
                return true;
            }

            if (mode == null)
                return false;

            Transform source = mode.sourceTransform;
            if (source == null)
                return false;

            Quaternion sourceRotation = source.rotation
                * Quaternion.Euler(weaponScopeRotationOffsetEuler);

            Quaternion captureBase = scopeMonitorCaptureActive
                ? scopeMonitorCaptureBaseRotation
                : sourceRotation;

            Quaternion localRotation = Quaternion.Euler(scopeMonitorPitch, scopeMonitorYaw, 0f);
            Quaternion combinedRotation = captureBase * localRotation;
            rotation = Quaternion.LookRotation(combinedRotation * Vector3.forward, Vector3.up);

            // The same forward push as the monitor camera: zoomDistance 0.3 puts the aim point 0.3
            // units in front of the source.
            position = source.position + rotation * Vector3.forward * mode.zoomDistance;
            fov = Mathf.Clamp(mode.fov > 0f ? mode.fov : weaponScopeFov, weaponScopeMinFov, weaponScopeMaxFov);
            return true;
        }

        /// <summary>
        /// Creates the aim proxy once. HideAndDontSave keeps it out of the hierarchy, out of scene
        /// saves and out of scene unloads.
        /// </summary>
        private void EnsureScopeMonitorAimProxy()
        {
            if (scopeMonitorAimProxyTransform != null)
                return;

            var proxyObject = new GameObject("ZenvovanScopeMonitorAimProxy");
            proxyObject.hideFlags = HideFlags.HideAndDontSave;
            scopeMonitorAimProxyTransform = proxyObject.transform;
        }

        /// <summary>
        /// Gives callers a transform that matches the monitor view, but only for this instance's
        /// player and only while capture is active and the pose can be computed. Each call moves
        /// the proxy to the current pose.
        /// </summary>
        public static bool TryGetScopeMonitorAimTransform(EntityPlayerLocal p, out Transform aimTransform)
        {
            aimTransform = null;
            var instance = Instance;
            if (instance == null || p == null)
                return false;
            if (instance.player != p)
                return false;
            if (!instance.ShouldCaptureLookForScopeMonitor())
                return false;

            if (!instance.TryGetScopeMonitorPose(out Vector3 pos, out Quaternion rot, out _))
                return false;

            rot = Quaternion.LookRotation(rot * Vector3.forward, Vector3.up);
            instance.EnsureScopeMonitorAimProxy();
            if (instance.scopeMonitorAimProxyTransform == null)
                return false;

            instance.scopeMonitorAimProxyTransform.SetPositionAndRotation(pos, rot);
            aimTransform = instance.scopeMonitorAimProxyTransform;
            return true;
        }

        /// <summary>
        /// Aim fallback chain: the monitor proxy during capture, then the player's camera
        /// transform, then its first-person camera, then the main camera, then null.
        /// </summary>
        public static Transform GetWeaponAimTransform(EntityPlayerLocal p)
        {
            if (TryGetScopeMonitorAimTransform(p, out Transform monitorAimTransform))
                return monitorAimTransform;

            if (p != null && p.cameraTransform != null)
                return p.cameraTransform;

            if (p != null && p.m_vp_FPCamera != null)
                return p.m_vp_FPCamera.transform;

            return Camera.main != null ? Camera.main.transform : null;
        }

        /// <summary>
        /// True when the active device's right stick is past the deadzone on either axis. This lets
        /// controller look through even when mouse look is skipped.
        /// </summary>
        private bool IsControllerLookActive()
        {
            var device = InputManager.ActiveDevice;
            if (device == null || device == InputDevice.Null)
                return false;
            float rx = Mathf.Abs(device.RightStickX.Value);
            float ry = Mathf.Abs(device.RightStickY.Value);
            return rx > ControllerDeadzone || ry > ControllerDeadzone;
        }

        /// <summary>
        /// A 360 mode counts as scoped while its fov is positive; UpdateComputedModes sets a
        /// positive fov only while the scope input is held.
        /// </summary>
        private bool Is360ScopeActive(VehicleCameraModeType modeType, VehicleCameraMode mode)
        {
            if (modeType != VehicleCameraModeType.CameraXML_360 && modeType != VehicleCameraModeType.UnityCamera360)
                return false;

            return mode.fov > 0f;
        }

        /// <summary>
        /// Right mouse button, or left trigger past the deadzone, and only while the 360 scope is
        /// enabled.
        /// </summary>
        private bool IsTelescopicScopeHeld()
        {
            if (!camera360ScopeEnabled)
                return false;

            if (Input.GetMouseButton(1))
                return true;

            var device = InputManager.ActiveDevice;
            if (device == null || device == InputDevice.Null)
                return false;

            return device.LeftTrigger.Value > ControllerDeadzone;
        }

        /// <summary>
        /// Shows, hides and places the crosshair after each camera apply. On the monitor seat view
        /// it sits on the screen mesh at its UV centre, sized from the screen. Otherwise it floats
        /// 0.55 units in front of the player camera.
        /// </summary>
        private void UpdateScopeCrosshairObject()
        {
            bool shouldDraw = ShouldDrawScopeCrosshair();
            if (!shouldDraw)
            {
                if (scopeCrosshairRoot != null)
                    scopeCrosshairRoot.SetActive(false);
                return;
            }

            if (cameraController == null)
                return;
            EnsureScopeCrosshairObject();
            if (scopeCrosshairRoot == null)
                return;

            if (IsScopeMonitorSeatViewActive() && scopeMonitorScreenRenderer != null)
            {
                Transform screenTransform = scopeMonitorScreenRenderer.transform;
                // worldPositionStays is false, so the local values set below are relative to the
                // screen.
                scopeCrosshairRoot.transform.SetParent(screenTransform, false);
                Bounds bounds = scopeMonitorScreenRenderer.bounds;
                // Short side of the screen's world bounds, at least 0.02.
                float shortSide = Mathf.Max(0.02f, Mathf.Min(bounds.size.x, bounds.size.y));
                float crosshairLengthScale = (scopeCrosshairSize / 14f) * scopeMonitorCrosshairSizeScale;
                float crosshairThicknessScaleLocal = (scopeCrosshairThickness / 2f) * scopeMonitorCrosshairThicknessScale;
                // Example with size 14, thickness 2 and both scales at 1. A 0.6 × 0.4 screen gives
                // length 0.4 × 0.3 = 0.12 and thickness 0.12 × 0.3 = 0.036. A 0.1 screen gives
                // 0.03 and 0.009, which the floors below raise to 0.07 and 0.012.
                float halfLength = Mathf.Clamp(shortSide * 0.30f * crosshairLengthScale, 0.02f, 0.24f);
                float halfThickness = Mathf.Clamp(halfLength * 0.30f * crosshairThicknessScaleLocal, 0.004f, 0.09f);
                halfLength = Mathf.Max(halfLength, 0.07f);
                halfThickness = Mathf.Max(halfThickness, 0.012f);

                // Places the crosshair at the triangle nearest UV (0.5, 0.5), nudged 0.0015 along
                // its normal so it sits just in front of the surface. Without usable mesh data it
                // falls back to the screen's local origin, 0.001 toward -z.
                if (TryGetRendererUvCenterPose(scopeMonitorScreenRenderer, out Vector3 uvCenterPos, out Vector3 uvCenterNormal))
                {
                    Vector3 normal = uvCenterNormal.sqrMagnitude > 0.0001f ? uvCenterNormal.normalized : Vector3.forward;
                    Vector3 centerPos = uvCenterPos + (normal * 0.0015f);
                    scopeCrosshairRoot.transform.localPosition = centerPos;
                    scopeCrosshairRoot.transform.localRotation = Quaternion.LookRotation(normal, Vector3.up);
                }
                else
                {
                    scopeCrosshairRoot.transform.localPosition = new Vector3(0f, 0f, -0.001f);
                    scopeCrosshairRoot.transform.localRotation = Quaternion.identity;
                }

                Transform crossV = scopeCrosshairRoot.transform.Find("V");
                if (crossV != null)
                    crossV.localScale = new Vector3(halfThickness, halfLength, 1f);
                Transform crossH = scopeCrosshairRoot.transform.Find("H");
                if (crossH != null)
                    crossH.localScale = new Vector3(halfLength, halfThickness, 1f);
            }
            else
            {
                scopeCrosshairRoot.transform.SetParent(cameraController.transform, false);
                scopeCrosshairRoot.transform.localPosition = new Vector3(0f, 0f, 0.55f);
                scopeCrosshairRoot.transform.localRotation = Quaternion.identity;

                // Example: size 14 gives a quad scale of 0.0126, and thickness 2 gives 0.0018, at
                // 0.55 units from the camera.
                float halfLength = Mathf.Max(0.001f, scopeCrosshairSize * 0.0009f);
                float halfThickness = Mathf.Max(0.0005f, scopeCrosshairThickness * 0.0009f);
                Transform crossV = scopeCrosshairRoot.transform.Find("V");
                if (crossV != null)
                    crossV.localScale = new Vector3(halfThickness, halfLength, 1f);
                Transform crossH = scopeCrosshairRoot.transform.Find("H");
                if (crossH != null)
                    crossH.localScale = new Vector3(halfLength, halfThickness, 1f);
            }

            scopeCrosshairRoot.SetActive(true);
            UpdateScopeCrosshairVisual();
        }

        /// <summary>
        /// Builds the crosshair once: two quads under an inactive root, with their colliders
        /// removed and one unlit material shared between them.
        /// </summary>
        private void EnsureScopeCrosshairObject()
        {
            if (scopeCrosshairRoot != null)
                return;

            scopeCrosshairRoot = new GameObject("ZenvovanScopeCrosshair");
            // Created inactive, so it does not render until UpdateScopeCrosshairObject has placed
            // it.
            scopeCrosshairRoot.SetActive(false);

            GameObject vertical = GameObject.CreatePrimitive(PrimitiveType.Quad);
            vertical.name = "V";
            vertical.transform.SetParent(scopeCrosshairRoot.transform, false);
            vertical.transform.localPosition = Vector3.zero;
            vertical.transform.localRotation = Quaternion.identity;
            MeshRenderer verticalRenderer = vertical.GetComponent<MeshRenderer>();

            GameObject horizontal = GameObject.CreatePrimitive(PrimitiveType.Quad);
            horizontal.name = "H";
            horizontal.transform.SetParent(scopeCrosshairRoot.transform, false);
            horizontal.transform.localPosition = Vector3.zero;
            horizontal.transform.localRotation = Quaternion.identity;
            MeshRenderer horizontalRenderer = horizontal.GetComponent<MeshRenderer>();

            // Remove colliders from runtime-generated crosshair so it can never
            // collide with or block the player/vehicle.
            Collider vCollider = vertical.GetComponent<Collider>();
            if (vCollider != null) UnityEngine.Object.Destroy(vCollider);
            Collider hCollider = horizontal.GetComponent<Collider>();
            if (hCollider != null) UnityEngine.Object.Destroy(hCollider);

            // One shared material for both quads, created once and destroyed in OnDestroy. If
            // neither shader is found, the quads keep their default material.
            if (scopeCrosshairMaterial == null)
            {
                Shader shader = Shader.Find("Unlit/Color");
                if (shader == null)
                    shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    scopeCrosshairMaterial = new Material(shader);
                    scopeCrosshairMaterial.name = "ZenvovanScopeCrosshairMat";
                }
            }

            if (scopeCrosshairMaterial != null)
            {
                if (verticalRenderer != null)
                    verticalRenderer.sharedMaterial = scopeCrosshairMaterial;
                if (horizontalRenderer != null)
                    horizontalRenderer.sharedMaterial = scopeCrosshairMaterial;
            }

            UpdateScopeCrosshairVisual();
        }

        /// <summary>
        /// Writes the crosshair color. For example, white at intensity 2 becomes (2, 2, 2, 1).
        /// </summary>
        private void UpdateScopeCrosshairVisual()
        {
            if (scopeCrosshairMaterial == null)
                return;

            Color c = scopeCrosshairColor;
            float k = Mathf.Max(0.1f, scopeCrosshairIntensity);
            scopeCrosshairMaterial.color = new Color(c.r * k, c.g * k, c.b * k, c.a);
        }

        /// <summary>
        /// Crosshair rules. WeaponScope follows weaponScopeShowCrosshair. A 360 mode shows it only
        /// while scoped (fov above 0) and only if camera360ScopeShowCrosshair is set. Third person
        /// shows it only on the active monitor seat view. It is never drawn while cycling is
        /// inactive or the cursor is unlocked.
        /// </summary>
        private bool ShouldDrawScopeCrosshair()
        {
            if (!cycleActive || IsUIOpen() || cameraModes == null || cameraModes.Count == 0)
                return false;
            if (currentModeIndex < 0 || currentModeIndex >= cameraModes.Count)
                return false;

            VehicleCameraMode mode = cameraModes[currentModeIndex];
            if (mode.modeType == VehicleCameraModeType.WeaponScope)
                return weaponScopeShowCrosshair;

            if ((mode.modeType == VehicleCameraModeType.CameraXML_360 || mode.modeType == VehicleCameraModeType.UnityCamera360)
                && mode.fov > 0f)
            {
                return camera360ScopeShowCrosshair;
            }

            if (mode.modeType == VehicleCameraModeType.DefaultThirdPerson
                && scopeMonitorShowCrosshair
                && IsScopeMonitorSeatViewActive())
                return true;

            return false;
        }

        /// <summary>
        /// True in DefaultThirdPerson when the monitor is enabled with its crosshair, the screen
        /// renderer is known, and the player sits in the profile's seat or the profile covers any
        /// seat. The seat bypass is not consulted here.
        /// </summary>
        private bool IsScopeMonitorSeatViewActive()
        {
            if (!scopeMonitorEnabled || scopeMonitorShowCrosshair == false || entVeh == null || vehConfig == null || player == null)
                return false;
            if (cameraModes == null || cameraModes.Count == 0 || currentModeIndex < 0 || currentModeIndex >= cameraModes.Count)
                return false;
            if (cameraModes[currentModeIndex].modeType != VehicleCameraModeType.DefaultThirdPerson)
                return false;

            int currentSeat = vehConfig.entity.FindAttachSlot(player);
            if (scopeMonitorSeatIndex >= 0 && currentSeat != scopeMonitorSeatIndex)
                return false;

            return scopeMonitorScreenRenderer != null;
        }

        /// <summary>
        /// Finds the mesh triangle whose average UV is closest to (0.5, 0.5) and returns its
        /// centroid and normal in the renderer's local space. The normal is the averaged vertex
        /// normal or, without normals, the face normal from the winding; a degenerate result
        /// becomes +z. Returns false when the mesh, UVs or a valid triangle are missing.
        /// </summary>
        private bool TryGetRendererUvCenterPose(Renderer renderer, out Vector3 localPosition, out Vector3 localNormal)
        {
            localPosition = Vector3.zero;
            localNormal = Vector3.forward;
            if (renderer == null)
                return false;

            Mesh mesh = null;
            MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
            if (meshFilter != null)
                mesh = meshFilter.sharedMesh;
            if (mesh == null && renderer is SkinnedMeshRenderer smr)
                mesh = smr.sharedMesh;
            if (mesh == null)
                return false;

            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector2[] uvs = mesh.uv;
            int[] tris = mesh.triangles;
            if (vertices == null || tris == null || uvs == null)
                return false;
            if (vertices.Length == 0 || tris.Length < 3 || uvs.Length < vertices.Length)
                return false;

            Vector2 targetUv = new Vector2(0.5f, 0.5f);
            float best = float.MaxValue;
            int bestTri = -1;
            // Compares squared distances in UV space, and ties keep the earlier triangle. For a
            // quad split into two triangles, both centroids are equally far from the centre, so
            // the first triangle is used.
            for (int tri = 0; tri + 2 < tris.Length; tri += 3)
            {
                int i0 = tris[tri];
                int i1 = tris[tri + 1];
                int i2 = tris[tri + 2];
                if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= uvs.Length || i1 >= uvs.Length || i2 >= uvs.Length)
                    continue;

                Vector2 uvCenter = (uvs[i0] + uvs[i1] + uvs[i2]) / 3f;
                float dist = (uvCenter - targetUv).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    bestTri = tri;
                }
            }
            if (bestTri < 0)
                return false;

            int vi0 = tris[bestTri];
            int vi1 = tris[bestTri + 1];
            int vi2 = tris[bestTri + 2];
            if (vi0 < 0 || vi1 < 0 || vi2 < 0 || vi0 >= vertices.Length || vi1 >= vertices.Length || vi2 >= vertices.Length)
                return false;

            localPosition = (vertices[vi0] + vertices[vi1] + vertices[vi2]) / 3f;
            if (normals != null && normals.Length == vertices.Length)
            {
                localNormal = (normals[vi0] + normals[vi1] + normals[vi2]) / 3f;
                if (localNormal.sqrMagnitude > 0.0001f)
                    localNormal.Normalize();
                else
                    localNormal = Vector3.forward;
            }
            else
            {
                // The cross product of the two edges from the first vertex; its direction follows
                // the triangle's winding.
                Vector3 e1 = vertices[vi1] - vertices[vi0];
                Vector3 e2 = vertices[vi2] - vertices[vi0];
                Vector3 cross = Vector3.Cross(e1, e2);
                localNormal = cross.sqrMagnitude > 0.0001f ? cross.normalized : Vector3.forward;
            }

            return true;
        }

        /// <summary>
        /// True if any listed key went down this frame.
        /// </summary>
        private bool IsAnyKeyDown(List<KeyCode> keyCodes)
        {
            for (int index = 0; index < keyCodes.Count; index++)
            {
                if (Input.GetKeyDown(keyCodes[index]))
                    return true;
            }

            return false;
        }

        private bool IsAnyKeyHeld(List<KeyCode> keyCodes)
        {
            for (int index = 0; index < keyCodes.Count; index++)
            {
                if (Input.GetKey(keyCodes[index]))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first key other than None bound to any of the action names for this vehicle
        /// class, trying the names in order; None if nothing is bound.
        /// </summary>
        private KeyCode GetFirstBoundKey(string vehType, params string[] actionNames)
        {
            if (string.IsNullOrEmpty(vehType) || actionNames == null)
                return KeyCode.None;

            for (int i = 0; i < actionNames.Length; i++)
            {
                string actionName = actionNames[i];
                if (string.IsNullOrEmpty(actionName))
                    continue;

                KeyCode key = SafeBinds.GetKey(vehType, actionName, KeyCode.None);
                if (key != KeyCode.None)
                    return key;
            }

            return KeyCode.None;
        }

        /// <summary>
        /// Keeps a camera position from ending up under terrain. Positions no more than 3 units
        /// below the vehicle, or the player, are returned unchanged. Lower ones are raised to 0.35
        /// above the terrain hit straight below, unless a non-terrain collider lies between the
        /// position and that hit. Example: vehicle at y 50, camera at 46, terrain hit at 47 gives y
        /// 47.35.
        /// </summary>
        private Vector3 ClampCameraPositionAboveTerrain(Vector3 position)
        {
            float minAllowedWorldY = float.NaN;
            if (vehConfig?.entity != null)
                minAllowedWorldY = vehConfig.entity.transform.position.y;
            else if (player != null)
                minAllowedWorldY = player.GetPosition().y;
            // With no vehicle or player the reference height is NaN, and the terrain test always
            // runs.
            if (!float.IsNaN(minAllowedWorldY) && position.y >= minAllowedWorldY - 3f)
                return position;

            // A ray mask named for terrain; the linecast below uses its complement, which covers
            // every other layer.
            int terrainRayMask = 65536;
            // The ray starts 2000 units above and reaches 5000 down, so it finds the terrain even
            // from well below it.
            Vector3 origin = position + (Vector3.up * 2000f);
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 5000f, terrainRayMask, QueryTriggerInteraction.Ignore))
            {
                float minY = hit.point.y + 0.35f;
                if (position.y < minY)
                {
                    Vector3 from = position + (Vector3.up * 0.05f);
                    Vector3 to = hit.point + (Vector3.up * 0.05f);
                    int lineMask = ~terrainRayMask;
                    // A hit means something solid, such as the vehicle floor, lies between the
                    // camera and the terrain, and the camera is left where it is.
                    bool blockedByNonTerrain = Physics.Linecast(from, to, out RaycastHit blockedHit, lineMask, QueryTriggerInteraction.Ignore);
                    if (!blockedByNonTerrain)
                        position.y = minY;
                }
            }
            return position;
        }

        /// <summary>
        /// Per-frame state tracking for the local player: leaving and entering vehicles, seat
        /// changes, free-look toggles and camera-cycle presses. No poses are computed here;
        /// LateUpdate does that.
        /// </summary>
        private void Update()
        {
            if (GameManager.Instance?.World == null) return;
            player = GameManager.Instance.World.GetPrimaryPlayer();
            if (player == null) return;

            // Always cache the current local input for strict vehicle button checks
            localInput = Platform.PlatformManager.NativePlatform.Input.PrimaryPlayer;

            // Not in a vehicle: remember the mode in use for next time and clear all per-vehicle
            // state. LateUpdate restores the first-person camera pose itself.
            if (!(player.AttachedToEntity is EntityVehicle))
            {
                // Cache the last active mode for the vehicle we are currently in
                if (cycleActive && cameraModes.Count > 0 && currentModeIndex >= 0 && currentModeIndex < cameraModes.Count)
                {
                    // Stores the mode type for the next vehicle, and the index under this
                    // vehicle's entity id.
                    lastGlobalModeType = cameraModes[currentModeIndex].modeType;
                    if (entVeh != null)
                        VehicleCameraCycle.lastCameraModeIndices[entVeh.entityId] = currentModeIndex;
                }
                
                entVeh = null;
                vehConfig = null;
                monitorOnlyScopeMode = null;
                lastSeatIndex = -1;
                hasCameraBeforeWeaponSeat = false;

                cycleActive = false;
                freeLookToggle = false;
                isFreeLook = false;
                scopeReleaseHeld = false;
                originalFov = -1f;
                // Hands the player's aim back to a camera if the monitor proxy still holds it.
                RestorePlayerCameraTransformIfNeeded();
                if (scopeCrosshairRoot != null)
                    scopeCrosshairRoot.SetActive(false);
                SetScopeMonitorActive(false);
                return;
            }

            // Refreshed every frame, so a change of vehicle between frames is picked up here.
            entVeh = (EntityVehicle)player.AttachedToEntity;
            vehConfig = entVeh.vehicle;
            if (vehConfig == null) return;

            // Without the first-person camera controller nothing can be applied this frame.
            cameraController = player.m_vp_FPCamera;
            if (cameraController == null) return;

            // Free-look bindings are looked up per vehicle class, and each falls back to
            // alternative action names in order.
            string vehType = entVeh?.EntityClass?.entityClassName ?? "veh";
            KeyCode freeLookKey = SafeBinds.GetKey(vehType, "FreeLookToggle", KeyCode.None);
            if (freeLookKey == KeyCode.None)
                freeLookKey = GetFirstBoundKey(vehType, "FreeLockToggle", "FreeLook");
            KeyCode freeLookKeyPad = SafeBinds.GetKey(vehType, "FreeLookToggle_Pad", KeyCode.None);
            if (freeLookKeyPad == KeyCode.None)
                freeLookKeyPad = GetFirstBoundKey(vehType, "FreeLockToggle_Pad", "FreeLook_Pad");

            // A press of the game's turn-mode action or of any XML free-look key flips the toggle.
            bool freeLookPressed = (localInput != null && localInput.VehicleActions.ToggleTurnMode.WasPressed) || IsAnyKeyDown(inputFreeLookKeys);
            if (freeLookPressed)
                freeLookToggle = !freeLookToggle;

            isFreeLook = freeLookToggle;
            // Holding a bound free-look key, not the toggle, is what releases monitor capture.
            scopeReleaseHeld = (freeLookKey != KeyCode.None && Input.GetKey(freeLookKey)) || (freeLookKeyPad != KeyCode.None && Input.GetKey(freeLookKeyPad));

            // The player's seat slot in this vehicle, compared with lastSeatIndex below.
            int currentSeat = vehConfig.entity.FindAttachSlot(player);
            // Seat change while already active: rebuild the modes for the new seat and choose the
            // mode.
            if (cycleActive && cameraModes.Count > 0 && currentSeat != lastSeatIndex)
            {
                int prevSeat = lastSeatIndex;
                lastSeatIndex = currentSeat;

                NotifyIKSeatChanged(player.entityId);

                // Read before the rebuild, which replaces the mode objects with fresh ones whose
                // offsets start at zero.
                VehicleCameraModeType prevModeType = cameraModes[currentModeIndex].modeType;
                float prevOffsetYaw = cameraModes[currentModeIndex].offsetYaw;
                float prevOffsetPitch = cameraModes[currentModeIndex].offsetPitch;

                bool prevSeatHadCam = prevSeat >= 0 && HasSeatCamera(prevSeat);
                bool curSeatHasCam = HasSeatCamera(currentSeat);

                BuildCameraModes(vehConfig.HasVehicleCameraModelEnabled(), vehConfig.HasVehicleCameraSeatEnabled());

                // Three cases. If the new seat has a seat camera, switch to it, remembering the
                // prior type only when coming from a seat without one. If leaving a seat-camera
                // seat for one without, restore the remembered type, or index 0. Otherwise keep
                // the same mode type and carry its yaw and pitch over.
                int xmlIdx = FindSeatCameraFromConfig(currentSeat);
                if (xmlIdx >= 0)
                {
                    if (!prevSeatHadCam)
                    {
                        cameraBeforeWeaponSeat = prevModeType;
                        hasCameraBeforeWeaponSeat = true;
                    }
                    currentModeIndex = xmlIdx;
                }
                else if (prevSeatHadCam && hasCameraBeforeWeaponSeat)
                {
                    xmlIdx = cameraModes.FindIndex(m => m.modeType == cameraBeforeWeaponSeat);
                    currentModeIndex = xmlIdx >= 0 ? xmlIdx : 0;
                    hasCameraBeforeWeaponSeat = false;
                }
                else
                {
                    xmlIdx = cameraModes.FindIndex(m => m.modeType == prevModeType);
                    if (xmlIdx >= 0)
                    {
                        currentModeIndex = xmlIdx;
                        cameraModes[xmlIdx].offsetYaw = prevOffsetYaw;
                        cameraModes[xmlIdx].offsetPitch = prevOffsetPitch;
                    }
                    else if (currentModeIndex >= cameraModes.Count)
                        currentModeIndex = 0;
                }

                // With skipInput true, the new pose is computed without consuming this frame's
                // look input and is then written to the camera at once.
                UpdateComputedModes(true);
                ApplyCurrentCameraMode();
            }

            // Entry into a vehicle: save the camera pose once, build the modes and choose the
            // start mode. If the vehicle yields no modes the camera is not taken over, and this
            // repeats next frame.
            if (!cycleActive)
            {
                if (!originalStored)
                {
                    originalCamPos = cameraController.transform.position;
                    originalCamRot = cameraController.transform.rotation;
                    originalStored = true;
                }

                BuildCameraModes(vehConfig.HasVehicleCameraModelEnabled(), vehConfig.HasVehicleCameraSeatEnabled());
                if (cameraModes.Count == 0) return;

                // Record the seat so the seat-change branch does not fire next frame.
                lastSeatIndex = currentSeat;

                // Prefer the seat's configured camera, otherwise the last used mode
                int vehIdKey = vehConfig.entity.entityId;
                // Start mode: the seat's configured camera if there is one, else a mode of the
                // last used type, else index 0.
                int xmlModeIdx = FindSeatCameraFromConfig(currentSeat);
                if (xmlModeIdx >= 0)
                {
                    currentModeIndex = xmlModeIdx;
                }
                else
                {
                    xmlModeIdx = cameraModes.FindIndex(m => m.modeType == lastGlobalModeType);
                    currentModeIndex = xmlModeIdx >= 0 ? xmlModeIdx : 0;
                }

                // Refresh the tracking index for THIS specific entity before activating
                VehicleCameraCycle.lastCameraModeIndices[vehIdKey] = currentModeIndex;
                cycleActive = true;

                UpdateComputedModes(true);
                ApplyCurrentCameraMode();
            }

            // Defaults to K and joystick button 3 when the vehicle class has no binding.
            KeyCode cameraToggleKey = SafeBinds.GetKey(vehType, "CameraToggle", KeyCode.K);
            KeyCode cameraToggleKeyPad = SafeBinds.GetKey(vehType, "CameraToggle_Pad", KeyCode.JoystickButton3);
            bool cameraTogglePressed = (localInput != null && localInput.CameraChange.WasPressed)
                || IsAnyKeyDown(inputCameraKeys)
                || Input.GetKeyDown(cameraToggleKey)
                || Input.GetKeyDown(cameraToggleKeyPad);

            // Cycling is ignored while the cursor is unlocked.
            if (!IsUIOpen() && cameraTogglePressed)
            {
                CycleCameraMode();
                lastGlobalModeType = cameraModes[currentModeIndex].modeType;
            }
        }
        /// <summary>
        /// Applies the active mode after all Updates. On leaving the vehicle it runs a one-time
        /// restore; otherwise it computes the pose, writes it to the camera, and then updates the
        /// monitor, which reads the current mode state.
        /// </summary>
        private void LateUpdate()
        {
            // An empty list also means the exit cleanup already ran, because that cleanup clears
            // the list.
            if (cameraModes == null || cameraModes.Count == 0) return;
            if (currentModeIndex < 0 || currentModeIndex >= cameraModes.Count) return;

            // Exit: put the camera back where it was on entry, show head and lamp renderers again,
            // remove the filter and reset all flags so the next entry starts fresh.
            if (player != null && !(player.AttachedToEntity is EntityVehicle))
            {
                if (originalStored && cameraController != null)
                {
                    cameraController.transform.position = originalCamPos;
                    cameraController.transform.rotation = originalCamRot;
                    RestoreLampObjects();
                    TogglePlayerHead(true);
                }
                // Gets a controller from the main camera if needed, so the filter component can
                // still be removed.
                if (cameraController == null && Camera.main != null)
                    cameraController = Camera.main.GetComponent<vp_FPCamera>();
                if (cameraController != null)
                    RemoveCinematicFilter();
                RestorePlayerCameraTransformIfNeeded();
                cycleActive = false;
                originalStored = false;
                InputLocked = false;
                freeLookToggle = false;
                isFreeLook = false;
                scopeReleaseHeld = false;
                originalFov = -1f;
                cameraModes.Clear();
                monitorOnlyScopeMode = null;
                lastSeatIndex = -1;
                if (scopeCrosshairRoot != null)
                    scopeCrosshairRoot.SetActive(false);
                SetScopeMonitorActive(false);
                return;
            }

            bool uiOpen = IsUIOpen();
            VehicleCameraModeType currentType = cameraModes[currentModeIndex].modeType;
            bool isFreeCamera = currentType == VehicleCameraModeType.DefaultThirdPerson || currentType == VehicleCameraModeType.CinematicCamera;

            // Look input is skipped while the cursor is unlocked, except in third-person and
            // cinematic modes.
            bool skipInput;
            if (localInput != null)
                skipInput = uiOpen && !isFreeCamera;
            else
                skipInput = (uiOpen || Cursor.lockState != CursorLockMode.Locked) && !isFreeCamera;

            bool controllerInputActive = IsControllerLookActive();
            if (!uiOpen && skipInput && !controllerInputActive)
                Input.ResetInputAxes();

            if (!cycleActive) return;
            UpdateComputedModes(skipInput);
            ApplyCurrentCameraMode();
            UpdateScopeMonitor();
        }

        /// <summary>
        /// Drives the monitor camera each frame. It checks the vehicle, profile and seat, wires the
        /// source and screens, then poses the camera. With a WeaponScope mode it shows a peer's
        /// view, the straight scope view or the locally captured view; without one it renders from
        /// the named source transform, which only a peer can turn. Any failed check disables the
        /// monitor camera.
        /// </summary>
        private void UpdateScopeMonitor()
        {
            if (!scopeMonitorEnabled || entVeh == null || vehConfig == null || player == null)
            {
                SetScopeMonitorActive(false);
                return;
            }

            int vehicleId = entVeh.entityId;
            // New vehicle: forget the wiring, look offsets, capture and sync timing from the
            // previous one.
            if (vehicleId != scopeMonitorVehicleId)
            {
                scopeMonitorVehicleId = vehicleId;
                scopeMonitorSourceTransform = null;
                scopeMonitorScreenRenderer = null;
                scopeMonitorCloneScreenRenderer = null;
                scopeMonitorScreenMaterial = null;
                scopeMonitorCloneScreenMaterial = null;
                scopeMonitorTextureApplied = false;
                scopeMonitorYaw = 0f;
                scopeMonitorPitch = 0f;
                scopeMonitorCurrentFov = weaponScopeFov;
                scopeMonitorCameraLockActive = false;
                scopeMonitorCaptureActive = false;
                scopeMonitorNextSyncTime = 0f;
            }

            int currentSeat = vehConfig.entity.FindAttachSlot(player);

            // Pick the ScopeMonitor profile for the seat the player is
            // currently sitting in.
            SelectScopeMonitorProfileForSeat(currentSeat);

            if (!scopeMonitorEnabled)
            {
                SetScopeMonitorActive(false);
                return;
            }

            // The seat check passes with the bypass, with an any-seat profile, or on the exact
            // seat.
            bool seatMatches = scopeMonitorSeatBypass
                || (scopeMonitorSeatIndex < 0 || currentSeat == scopeMonitorSeatIndex);
            if (!seatMatches)
            {
                SetScopeMonitorActive(false);
                return;
            }

            // Cheap when already resolved; the search runs only while the source or the screen is
            // missing.
            ResolveScopeMonitorReferences();
            if (scopeMonitorSourceTransform == null || scopeMonitorScreenRenderer == null)
            {
                SetScopeMonitorActive(false);
                return;
            }

            // Creates the camera and texture on first use, and binds the texture to the screen
            // materials on every call.
            EnsureScopeMonitorResources();
            if (scopeMonitorCamera == null)
                return;

            // Remote-sync lookup: another client may be driving the seat that
            // renders this monitor.
            int targetSeat = scopeMonitorSeatIndex >= 0 ? scopeMonitorSeatIndex : -1;
            ScopeMonitorRemoteState remoteState;
            // A peer state counts only if it arrived within the last 0.6 s; the profile's seat is
            // tried first.
            bool hasRemoteState = TryGetRemoteScopeMonitorState(vehicleId, targetSeat, out remoteState);

            VehicleCameraMode scopeMode;
            int scopeModeIndex;
            if (TryGetWeaponScopeMode(out scopeMode, out scopeModeIndex))
            {
                // Capture is checked once here and used in both branches below.
                bool monitorCapture = ShouldCaptureLookForScopeMonitor();
                Quaternion sourceRotation = scopeMode.sourceTransform.rotation
                    * Quaternion.Euler(weaponScopeRotationOffsetEuler);
                if (!monitorCapture)
                {
                    // Mirror the remote client's view when one is available,
                    // otherwise look straight along the scope source.
                    Quaternion finalRotation;
                    Vector3 finalPosition;
                    float finalFov;
                    if (hasRemoteState)
                    {
                        Quaternion localRot = Quaternion.Euler(remoteState.pitch, remoteState.yaw, 0f);
                        Quaternion combined = sourceRotation * localRot;
                        finalRotation = Quaternion.LookRotation(combined * Vector3.forward, Vector3.up);
                        finalPosition = scopeMode.sourceTransform.position + finalRotation * Vector3.forward * remoteState.zoomDistance;
                        finalFov = remoteState.fov;
                    }
                    else
                    {
                        finalRotation = Quaternion.LookRotation(sourceRotation * Vector3.forward, Vector3.up);
                        finalPosition = scopeMode.sourceTransform.position + finalRotation * Vector3.forward * scopeMode.zoomDistance;
                        // A mode fov of 0 or less means unset and falls back to weaponScopeFov.
                        finalFov = scopeMode.fov > 0f ? scopeMode.fov : weaponScopeFov;
                    }
                    // Every monitor path passes its position through the terrain clamp before
                    // posing the camera.
                    finalPosition = ClampCameraPositionAboveTerrain(finalPosition);
                    scopeMonitorCamera.transform.SetPositionAndRotation(finalPosition, finalRotation);
                    scopeMonitorCamera.fieldOfView = Mathf.Clamp(finalFov, weaponScopeMinFov, weaponScopeMaxFov);
                    scopeMonitorLockedCameraRotation = finalRotation;
                    scopeMonitorCameraLockActive = false;
                    // Capture has ended, so taking control again starts from the view shown now.
                    scopeMonitorCaptureActive = false;
                    scopeMonitorCamera.enabled = true;
                    return;
                }
                scopeMonitorCameraLockActive = false;

                if (monitorCapture)
                {
                    // First captured frame: zero the offsets and take the view shown now as the
                    // base.
                    if (!scopeMonitorCaptureActive)
                    {
                        scopeMonitorYaw = 0f;
                        scopeMonitorPitch = 0f;
                        scopeMonitorCaptureBaseRotation = scopeMonitorCamera != null
                            ? scopeMonitorCamera.transform.rotation
                            : sourceRotation;
                        scopeMonitorCaptureActive = true;
                    }
                }

                // Scroll zoom for the captured monitor, using the same rule and numbers as the
                // WeaponScope case in UpdateComputedModes.
                if (!IsUIOpen() && Time.timeScale != 0f)
                {
                    float scroll = Input.GetAxis("Mouse ScrollWheel");
                    if (Mathf.Abs(scroll) > 0.001f)
                    {
                        float fov = scopeMode.fov > 0f ? scopeMode.fov : weaponScopeFov;
                        fov = Mathf.Clamp(fov - (scroll * weaponScopeZoomSpeed), weaponScopeMinFov, weaponScopeMaxFov);
                        scopeMode.fov = fov;
                        scopeMode.zoomDistance = Mathf.Clamp(scopeMode.zoomDistance + (scroll * weaponScopeForwardSpeed), weaponScopeMinForward, weaponScopeMaxForward);
                    }
                }

                // Writes the mode back where it came from: the cycle list, or the monitor-only
                // slot when the index is -1.
                if (scopeModeIndex >= 0 && scopeModeIndex < cameraModes.Count)
                    cameraModes[scopeModeIndex] = scopeMode;
                else
                    monitorOnlyScopeMode = scopeMode;

                // Sends this player's monitor view, throttled to one package per 0.05 s.
                SendScopeMonitorSyncIfNeeded(vehicleId, currentSeat, scopeMode);

                // Reached only while capturing, so the base is the rotation stored when capture
                // began. Offsets and zoom then apply as in TryGetScopeMonitorPose.
                Quaternion baseRotation = monitorCapture
                    ? scopeMonitorCaptureBaseRotation
                    : sourceRotation;
                Quaternion localRotation = Quaternion.Euler(scopeMonitorPitch, scopeMonitorYaw, 0f);
                Quaternion combinedRotation = baseRotation * localRotation;
                Quaternion rotation = Quaternion.LookRotation(combinedRotation * Vector3.forward, Vector3.up);
                Vector3 position = scopeMode.sourceTransform.position + rotation * Vector3.forward * scopeMode.zoomDistance;
                float monitorFov = Mathf.Clamp(scopeMode.fov > 0f ? scopeMode.fov : weaponScopeFov, weaponScopeMinFov, weaponScopeMaxFov);
                
                position = ClampCameraPositionAboveTerrain(position);
                scopeMonitorCamera.transform.SetPositionAndRotation(position, rotation);
                scopeMonitorCamera.fieldOfView = monitorFov;
            }
            else
            {
                // Fallback: render from the bone transform itself when no weapon-scope camera node exists.
                Quaternion sourceRotation = scopeMonitorSourceTransform.rotation;
                Vector3 position = scopeMonitorSourceTransform.position;
                float fov = GetScopeMonitorFov();
                // This path ignores the local yaw and pitch; only a peer's state turns the view.
                if (hasRemoteState)
                {
                    Quaternion localRot = Quaternion.Euler(remoteState.pitch, remoteState.yaw, 0f);
                    Quaternion combined = sourceRotation * localRot;
                    sourceRotation = Quaternion.LookRotation(combined * Vector3.forward, Vector3.up);
                    position += sourceRotation * Vector3.forward * remoteState.zoomDistance;
                    fov = remoteState.fov;
                }
                position = ClampCameraPositionAboveTerrain(position);
                scopeMonitorCamera.transform.SetPositionAndRotation(position, sourceRotation);
                scopeMonitorCamera.fieldOfView = Mathf.Clamp(fov, weaponScopeMinFov, weaponScopeMaxFov);
            }
            scopeMonitorLockedCameraRotation = scopeMonitorCamera.transform.rotation;
            scopeMonitorCameraLockActive = false;
            scopeMonitorCamera.enabled = true;
        }

        /// <summary>
        /// Finds the first WeaponScope mode in the cycle list with a source transform and returns
        /// its index; otherwise the monitor-only mode, with index -1.
        /// </summary>
        private bool TryGetWeaponScopeMode(out VehicleCameraMode mode, out int index)
        {
            mode = null;
            index = -1;
            if (cameraModes == null)
                return false;

            for (int i = 0; i < cameraModes.Count; i++)
            {
                if (cameraModes[i].modeType == VehicleCameraModeType.WeaponScope && cameraModes[i].sourceTransform != null)
                {
                    mode = cameraModes[i];
                    index = i;
                    return true;
                }
            }
            if (monitorOnlyScopeMode != null && monitorOnlyScopeMode.sourceTransform != null)
            {
                mode = monitorOnlyScopeMode;
                index = -1;
                return true;
            }
            return false;
        }

        private float GetScopeMonitorFov()
        {
            return Mathf.Clamp(scopeMonitorCurrentFov, weaponScopeMinFov, weaponScopeMaxFov);
        }

        // Compose a (vehicleId, seat) key into a single 64-bit int so the
        // remote-state dictionary stays a flat Dictionary<long,…>.
        private static long GetScopeMonitorRemoteStateKey(int vehicleId, int seat)
        {
            // Puts the vehicle id in the high 32 bits and the seat in the low 32. Example: vehicle
            // 5, seat 1 gives 5 × 2^32 + 1 = 21474836481, and shifting right by 32 gives 5 back.
            // Seat -1 becomes all ones in the low half, so it cannot equal a real seat.
            return ((long)vehicleId << 32) ^ (uint)seat;
        }

        // Stores a peer's scope monitor state. Fov and zoom distance are
        // clamped to the same limits the local input path uses.
        internal static void ReceiveScopeMonitorSync(int vehicleId, int seat, float yaw, float pitch, float fov, float zoomDistance)
        {
            var instance = VehicleCameraCycle.Instance;
            if (instance == null)
                return;
            // Keeps only the newest state for this pair, stamped with local time. Out-of-range
            // values are clamped: fov 60 becomes 40 and zoom 1 becomes 0.6.
            long key = GetScopeMonitorRemoteStateKey(vehicleId, seat);
            instance.scopeMonitorRemoteStates[key] = new ScopeMonitorRemoteState
            {
                seat = seat,
                yaw = yaw,
                pitch = pitch,
                fov = Mathf.Clamp(fov, instance.weaponScopeMinFov, instance.weaponScopeMaxFov),
                zoomDistance = Mathf.Clamp(zoomDistance, instance.weaponScopeMinForward, instance.weaponScopeMaxForward),
                receivedAt = Time.time
            };
        }

        // Look up a remote state. The preferred seat is tried first; otherwise
        // the newest entry for this vehicle is used. Entries older than 0.6 s
        // are evicted.
        private bool TryGetRemoteScopeMonitorState(int vehicleId, int preferredSeat, out ScopeMonitorRemoteState state)
        {
            state = default;
            // The preferred seat is tried first. A stale entry for it is removed, and removing a
            // missing one does nothing.
            if (preferredSeat >= 0)
            {
                if (scopeMonitorRemoteStates.TryGetValue(GetScopeMonitorRemoteStateKey(vehicleId, preferredSeat), out ScopeMonitorRemoteState preferred)
                    && (Time.time - preferred.receivedAt) <= 0.6f)
                {
                    state = preferred;
                    return true;
                }
                // Evict the stale preferred slot.
                scopeMonitorRemoteStates.Remove(GetScopeMonitorRemoteStateKey(vehicleId, preferredSeat));
            }

            // Fallback: pick the newest non-expired, non-negative-seat entry for
            // this vehicle.
            float newestTime = float.MinValue;
            bool found = false;
            scopeMonitorStaleKeys.Clear();
            foreach (var kv in scopeMonitorRemoteStates)
            {
                ScopeMonitorRemoteState s = kv.Value;
                // Entries with a negative seat, or older than 0.6 s, are removed whatever vehicle
                // they belong to.
                if (s.seat < 0 || (Time.time - s.receivedAt) > 0.6f)
                {
                    scopeMonitorStaleKeys.Add(kv.Key);
                    continue;
                }
                // Recovers the vehicle id from the high half of the key.
                long entryVehicleId = kv.Key >> 32;
                if ((int)entryVehicleId != vehicleId)
                    continue;
                // Keeps the newest entry for this vehicle.
                if (!found || s.receivedAt > newestTime)
                {
                    newestTime = s.receivedAt;
                    state = s;
                    found = true;
                }
            }
            // The deferred removals run after the enumeration ends.
            for (int i = 0; i < scopeMonitorStaleKeys.Count; i++)
                scopeMonitorRemoteStates.Remove(scopeMonitorStaleKeys[i]);
            return found;
        }

        /// <summary>
        /// Sends yaw, pitch, fov and zoom for this vehicle and seat. The next-send time advances
        /// even when there is no connection manager, and a failure while building or sending the
        /// package is swallowed.
        /// </summary>
        private void SendScopeMonitorSyncIfNeeded(int vehicleId, int seat, VehicleCameraMode mode)
        {
            if (mode == null || mode.sourceTransform == null)
                return;
            if (Time.time < scopeMonitorNextSyncTime)
                return;

            scopeMonitorNextSyncTime = Time.time + 0.05f;

            ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (cm == null)
                return;

            try
            {
                cm.SendPackage(
                    NetPackageManager.GetPackage<NetPackageScopeMonitorSync>()
                        .Setup(
                            vehicleId,
                            seat,
                            scopeMonitorYaw,
                            scopeMonitorPitch,
                            mode.fov,
                            mode.zoomDistance));
            }
            catch
            {
                // Keep gameplay/input loop non-fatal if net package packaging fails.
            }
        }

        /// <summary>
        /// Decides whether look input steers the monitor instead of the camera. That needs: cursor
        /// locked, neither the release key nor a free-look key held, DefaultThirdPerson active, a
        /// profile for this exact seat (not any-seat or bypass) that allows control, monitor wiring
        /// for this vehicle, and both source and screen found.
        /// </summary>
        private bool ShouldCaptureLookForScopeMonitor()
        {
            if (entVeh == null || vehConfig == null || player == null || IsUIOpen())
                return false;
            if (scopeMonitorReleaseKey != KeyCode.None && Input.GetKey(scopeMonitorReleaseKey))
                return false;
            if (scopeReleaseHeld)
                return false;
            if (cameraModes == null || cameraModes.Count == 0 || currentModeIndex < 0 || currentModeIndex >= cameraModes.Count)
                return false;
            if (cameraModes[currentModeIndex].modeType != VehicleCameraModeType.DefaultThirdPerson)
                return false;

            int currentSeat = vehConfig.entity.FindAttachSlot(player);

            // Re-resolve the monitor profile for the player's current seat so
            // the checks below reflect it right after a seat change.
            SelectScopeMonitorProfileForSeat(currentSeat);

            // Profile selection above can switch profiles and reset the wiring, so it runs before
            // these checks.
            if (!scopeMonitorEnabled || !scopeMonitorAllowControlInSeat)
                return false;
            if (scopeMonitorSeatIndex < 0)
                return false;
            if (currentSeat != scopeMonitorSeatIndex)
                return false;
            // The wiring belongs to a vehicle only after UpdateScopeMonitor has run for it, so
            // capture cannot begin before the first monitor frame in a new vehicle.
            if (entVeh.entityId != scopeMonitorVehicleId)
                return false;

            ResolveScopeMonitorReferences();
            return scopeMonitorSourceTransform != null && scopeMonitorScreenRenderer != null;
        }

        /// <summary>
        /// Looks up the monitor source transform and screen renderers among the vehicle model's
        /// transforms. Exact case-insensitive names are tried first, then names containing the
        /// configured text, then a WeaponScope mode's source for the source only. A renderer on the
        /// matched transform is preferred over one in its children. Returns at once when source and
        /// screen are both known, even if a clone screen is still missing.
        /// </summary>
        private void ResolveScopeMonitorReferences()
        {
            if (entVeh == null)
                return;
            if (scopeMonitorSourceTransform != null && scopeMonitorScreenRenderer != null)
                return;

            Transform[] allChildren = entVeh.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allChildren.Length; i++)
            {
                Transform tr = allChildren[i];
                // Skips the vehicle root, the player, riders and the camera hierarchy.
                if (tr == null || !IsChildOfVehicleModel(tr, entVeh))
                    continue;

                string name = tr.name;
                if (scopeMonitorSourceTransform == null && string.Equals(name, scopeMonitorSourceName, StringComparison.OrdinalIgnoreCase))
                {
                    scopeMonitorSourceTransform = tr;
                }
                if (scopeMonitorScreenRenderer == null && string.Equals(name, scopeMonitorScreenName, StringComparison.OrdinalIgnoreCase))
                {
                    scopeMonitorScreenRenderer = tr.GetComponent<Renderer>();
                    if (scopeMonitorScreenRenderer == null)
                        scopeMonitorScreenRenderer = tr.GetComponentInChildren<Renderer>(true);
                }
                if (scopeMonitorCloneScreenRenderer == null && !string.IsNullOrEmpty(scopeMonitorCloneScreenName)
                    && string.Equals(name, scopeMonitorCloneScreenName, StringComparison.OrdinalIgnoreCase))
                {
                    scopeMonitorCloneScreenRenderer = tr.GetComponent<Renderer>();
                    if (scopeMonitorCloneScreenRenderer == null)
                        scopeMonitorCloneScreenRenderer = tr.GetComponentInChildren<Renderer>(true);
                }

                // Stops early once everything needed is found; the clone counts as found when no
                // clone name is set.
                bool cloneNeeded = string.IsNullOrEmpty(scopeMonitorCloneScreenName) || scopeMonitorCloneScreenRenderer != null;
                if (scopeMonitorSourceTransform != null && scopeMonitorScreenRenderer != null && cloneNeeded)
                    break;
            }

            // Fallback: partial name match (in case exact names differ slightly).
            if ((scopeMonitorSourceTransform == null || scopeMonitorScreenRenderer == null)
                || (!string.IsNullOrEmpty(scopeMonitorCloneScreenName) && scopeMonitorCloneScreenRenderer == null))
            {
                // The substring pass, where source name "camerascope" also matches a transform
                // named "CameraScope_L"; the first transform in hierarchy order wins.
                string wantedSource = (scopeMonitorSourceName ?? string.Empty).ToLowerInvariant();
                string wantedScreen = (scopeMonitorScreenName ?? string.Empty).ToLowerInvariant();
                string wantedClone = (scopeMonitorCloneScreenName ?? string.Empty).ToLowerInvariant();

                for (int i = 0; i < allChildren.Length; i++)
                {
                    Transform tr = allChildren[i];
                    if (tr == null || !IsChildOfVehicleModel(tr, entVeh))
                        continue;

                    string name = tr.name.ToLowerInvariant();
                    if (scopeMonitorSourceTransform == null && !string.IsNullOrEmpty(wantedSource) && name.Contains(wantedSource))
                        scopeMonitorSourceTransform = tr;
                    if (scopeMonitorScreenRenderer == null && !string.IsNullOrEmpty(wantedScreen) && name.Contains(wantedScreen))
                    {
                        scopeMonitorScreenRenderer = tr.GetComponent<Renderer>();
                        if (scopeMonitorScreenRenderer == null)
                            scopeMonitorScreenRenderer = tr.GetComponentInChildren<Renderer>(true);
                    }
                    if (scopeMonitorCloneScreenRenderer == null && !string.IsNullOrEmpty(wantedClone) && name.Contains(wantedClone))
                    {
                        scopeMonitorCloneScreenRenderer = tr.GetComponent<Renderer>();
                        if (scopeMonitorCloneScreenRenderer == null)
                            scopeMonitorCloneScreenRenderer = tr.GetComponentInChildren<Renderer>(true);
                    }

                    bool cloneNeeded = string.IsNullOrEmpty(wantedClone) || scopeMonitorCloneScreenRenderer != null;
                    if (scopeMonitorSourceTransform != null && scopeMonitorScreenRenderer != null && cloneNeeded)
                        break;
                }
            }

            // Last resort, for the source only; a screen still has to be found by name.
            if (scopeMonitorSourceTransform == null && cameraModes != null)
            {
                for (int i = 0; i < cameraModes.Count; i++)
                {
                    if (cameraModes[i].modeType == VehicleCameraModeType.WeaponScope && cameraModes[i].sourceTransform != null)
                    {
                        scopeMonitorSourceTransform = cameraModes[i].sourceTransform;
                        break;
                    }
                }
            }
            if (scopeMonitorSourceTransform == null && monitorOnlyScopeMode != null && monitorOnlyScopeMode.sourceTransform != null)
                scopeMonitorSourceTransform = monitorOnlyScopeMode.sourceTransform;
        }

        /// <summary>
        /// Creates the monitor camera and texture on first use, then binds the texture to the
        /// screen materials. Material setup runs every call, so changed flips or brightness show at
        /// once.
        /// </summary>
        private void EnsureScopeMonitorResources()
        {
            if (scopeMonitorCamera == null)
            {
                GameObject camObject = new GameObject("ZenvovanScopeMonitorCamera");
                camObject.transform.SetParent(transform, false);
                scopeMonitorCamera = camObject.AddComponent<Camera>();
                scopeMonitorCamera.enabled = false;
                // Depth -50 and disabled until posed; once targetTexture is set it renders only
                // into the texture.
                scopeMonitorCamera.depth = -50f;
                scopeMonitorCamera.clearFlags = CameraClearFlags.Skybox;
                scopeMonitorCamera.allowHDR = false;
                scopeMonitorCamera.allowMSAA = true;
            }

            int desiredSize = Mathf.Clamp(scopeMonitorTextureSize, 128, 2048);
            // The texture is rebuilt only when the configured size changes. The old one is
            // released and destroyed first so its GPU memory and native object are freed.
            if (scopeMonitorTexture == null || scopeMonitorTexture.width != desiredSize || scopeMonitorTexture.height != desiredSize)
            {
                // Release frees the GPU copy and Destroy removes the object, before the new size
                // is created.
                if (scopeMonitorTexture != null)
                {
                    scopeMonitorTexture.Release();
                    Destroy(scopeMonitorTexture);
                }

                // 16-bit depth buffer, mipmaps with trilinear filtering, and 4x MSAA.
                scopeMonitorTexture = new RenderTexture(desiredSize, desiredSize, 16, RenderTextureFormat.ARGB32);
                scopeMonitorTexture.name = "ZenvovanScopeMonitorRT";
                scopeMonitorTexture.useMipMap = true;
                scopeMonitorTexture.autoGenerateMips = true;
                scopeMonitorTexture.antiAliasing = 4;
                scopeMonitorTexture.filterMode = FilterMode.Trilinear;
                scopeMonitorTexture.wrapMode = TextureWrapMode.Clamp;
                scopeMonitorTexture.anisoLevel = 8;
                scopeMonitorTexture.Create();
                scopeMonitorTextureApplied = false;
            }

            // Assigned on every call, so a rebuilt texture is picked up.
            scopeMonitorCamera.targetTexture = scopeMonitorTexture;

            if (scopeMonitorScreenRenderer != null)
            {
                // Renderer.material creates a per-renderer copy on first access; caching the copy
                // keeps it to one per wiring.
                if (scopeMonitorScreenMaterial == null)
                    scopeMonitorScreenMaterial = scopeMonitorScreenRenderer.material;
                if (scopeMonitorScreenMaterial != null)
                    ApplyScopeMonitorTexture(scopeMonitorScreenMaterial, scopeMonitorTexture);
            }

            if (scopeMonitorCloneScreenRenderer != null)
            {
                if (scopeMonitorCloneScreenMaterial == null)
                    scopeMonitorCloneScreenMaterial = scopeMonitorCloneScreenRenderer.material;
                if (scopeMonitorCloneScreenMaterial != null)
                    ApplyScopeMonitorTexture(scopeMonitorCloneScreenMaterial, scopeMonitorTexture);
            }

            // True if at least one screen material was bound.
            scopeMonitorTextureApplied = (scopeMonitorScreenMaterial != null || scopeMonitorCloneScreenMaterial != null);
        }

        /// <summary>
        /// Sets the texture on whichever of the main, base and emission slots the material's shader
        /// has. A flip uses scale -1 and offset 1, so u becomes 1 − u. Emission is tinted white ×
        /// brightness, for example (2, 2, 2, 2) at brightness 2, and base colors are set to white
        /// so they do not tint the image.
        /// </summary>
        private void ApplyScopeMonitorTexture(Material mat, Texture tex)
        {
            if (mat == null || tex == null)
                return;

            Vector2 flipScale = new Vector2(
                scopeMonitorFlipHorizontal ? -1f : 1f,
                scopeMonitorFlipVertical ? -1f : 1f);
            Vector2 flipOffset = new Vector2(
                scopeMonitorFlipHorizontal ? 1f : 0f,
                scopeMonitorFlipVertical ? 1f : 0f);

            if (mat.HasProperty("_MainTex"))
            {
                mat.SetTexture("_MainTex", tex);
                mat.SetTextureScale("_MainTex", flipScale);
                mat.SetTextureOffset("_MainTex", flipOffset);
            }
            if (mat.HasProperty("_BaseMap"))
            {
                mat.SetTexture("_BaseMap", tex);
                mat.SetTextureScale("_BaseMap", flipScale);
                mat.SetTextureOffset("_BaseMap", flipOffset);
            }
            if (mat.HasProperty("_EmissionMap"))
            {
                mat.SetTexture("_EmissionMap", tex);
                mat.SetTextureScale("_EmissionMap", flipScale);
                mat.SetTextureOffset("_EmissionMap", flipOffset);
                // The _EMISSION keyword must be on for the standard shaders to sample the emission
                // map.
                mat.EnableKeyword("_EMISSION");
            }
            if (mat.HasProperty("_EmissionColor"))
                mat.SetColor("_EmissionColor", Color.white * scopeMonitorBrightness);
            if (mat.HasProperty("_Color"))
                mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", Color.white);
        }

        /// <summary>
        /// Only toggles the camera; the texture and wiring stay for reuse.
        /// </summary>
        private void SetScopeMonitorActive(bool active)
        {
            if (scopeMonitorCamera != null)
                scopeMonitorCamera.enabled = active;
        }

        /// <summary>
        /// Static query for other code: whether the active mode has this type; false with no
        /// instance or no modes.
        /// </summary>
        public static bool IsCurrentMode(VehicleCameraModeType modeType)
        {
            if (Instance == null || Instance.cameraModes == null || Instance.cameraModes.Count == 0) return false;
            int index = Instance.currentModeIndex;
            if (index < 0 || index >= Instance.cameraModes.Count) return false;
            return Instance.cameraModes[index].modeType == modeType;
        }

        /// <summary>
        /// Yaw offset of the active mode, or 0 when none is available.
        /// </summary>
        public static float GetCurrentOffsetYaw()
        {
            if (Instance == null || Instance.cameraModes == null || Instance.cameraModes.Count == 0) return 0f;
            int index = Instance.currentModeIndex;
            if (index < 0 || index >= Instance.cameraModes.Count) return 0f;
            return Instance.cameraModes[index].offsetYaw;
        }

        /// <summary>
        /// Advances to the next mode. The list is rebuilt first so it matches the current seat, and
        /// modes locked to a seat are skipped unless they are this seat's camera. Example: with
        /// four modes, current 3, and mode 0 locked to another seat, mode 0 is skipped and 1 is
        /// chosen. If every candidate is skipped, the index stays.
        /// </summary>
        private void CycleCameraMode()
        {
            if (vehConfig == null) return;
            BuildCameraModes(vehConfig.HasVehicleCameraModelEnabled(), vehConfig.HasVehicleCameraSeatEnabled());
            if (cameraModes.Count == 0) return;

            int currentSeat = vehConfig.entity.FindAttachSlot(player);
            // This also gives the seat's camera mode its yaw, pitch and zoom limits and marks it
            // locked.
            int xmlSeatLock = FindSeatCameraFromConfig(currentSeat);

            // Seat-locked camera modes are skipped by the cycle unless they
            // belong to the current seat.
            int scanFrom = currentModeIndex;
            int total = cameraModes.Count;
            for (int offset = 0; offset < total; offset++)
            {
                int candidate = (scanFrom + 1 + offset) % total;
                var c = cameraModes[candidate];
                if (c.isSeatLocked && candidate != xmlSeatLock) continue;
                currentModeIndex = candidate;
                break;
            }

            var activeMode = cameraModes[currentModeIndex];
            // Non-180 modes start centred and clear InputLocked; ApplyCurrentCameraMode below sets
            // InputLocked again for the new mode.
            if (activeMode.modeType != VehicleCameraModeType.CameraXML_180 && activeMode.modeType != VehicleCameraModeType.UnityCamera180)
            {
                activeMode.offsetYaw = 0f;
                InputLocked = false;
            }

            // Track the selected camera per vehicle while switching vehicles.
            int currentVehicleId = vehConfig.entity.entityId;
            // Stored under the vehicle's entity id.
            VehicleCameraCycle.lastCameraModeIndices[currentVehicleId] = currentModeIndex;
            lastGlobalModeType = activeMode.modeType;

            ApplyCurrentCameraMode();
        }

        /// <summary>
        /// True for transforms under the vehicle that are not the vehicle root and not part of the
        /// player camera, any attached rider or the player. This keeps rider and camera objects
        /// from being taken as vehicle cameras or screens.
        /// </summary>
        private bool IsChildOfVehicleModel(Transform candidate, EntityVehicle vehicle)
        {
            if (candidate == null || vehicle == null)
                return false;
            Transform vehicleRoot = vehicle.transform;
            if (candidate == vehicleRoot) return false;
            if (cameraController != null && candidate.IsChildOf(cameraController.transform)) return false;

            // Riders are excluded by checking every attach slot.
            int attachedCount = vehicle.GetAttachMaxCount();
            for (int attachedIndex = 0; attachedIndex < attachedCount; attachedIndex++)
            {
                var attachedEntity = vehicle.GetAttached(attachedIndex);
                if (attachedEntity != null && candidate.IsChildOf(attachedEntity.transform)) return false;
            }

            if (player != null && candidate.IsChildOf(player.transform)) return false;
            return candidate.IsChildOf(vehicleRoot);
        }

        /// <summary>
        /// Builds a name path for log messages, going at most 12 ancestors up.
        /// </summary>
        private static string GetTransformPath(Transform t)
        {
            if (t == null) return "(null)";
            string path = t.name;
            Transform p = t.parent;
            int guard = 0;
            while (p != null && guard < 12) { path = p.name + "/" + path; p = p.parent; guard++; }
            return path;
        }

        // ---------------------------------------------------------------
        // FindSeatCameraFromConfig — entity-class SeatCamera lock.
        // Reads VW_Seat{seatIdx} -> SeatCamera, sets Yaw/Pitch/Zoom constraints
        // on the matching camera mode.
        // -------------------------------------------------------------
        private int FindSeatCameraFromConfig(int seatIdx)
        {
            // Reads the entity class property VW_Seat<n>, a "key=value;..." string, and matches
            // its SeatCamera name against mode source transforms, ignoring case. The matching mode
            // is flagged seat-locked and its index returned. Returns -1 when the seat has no
            // SeatCamera, when no transform has that name, or on an error, which is logged.
            if (seatIdx < 0 || entVeh == null || cameraModes == null || cameraModes.Count == 0)
                return -1;

            try
            {
                var dict = entVeh.EntityClass?.Properties?.Values;
                if (dict == null) return -1;

                string prefKey = "VW_Seat" + seatIdx;
                if (!dict.TryGetValue(prefKey, out var seatRaw) || string.IsNullOrEmpty(seatRaw))
                    return -1;

                var kv = ParseSeatKV(seatRaw);
                string cameraName = GetKVString(kv, "SeatCamera", "");
                if (string.IsNullOrEmpty(cameraName))
                    return -1;

                // Defaults when a limit is absent or not a number: yaw −180..180 and pitch
                // −60..35.
                float yawMin = GetKVFloat(kv, "YawMin", -180f);
                float yawMax = GetKVFloat(kv, "YawMax", 180f);
                float pitchMin = GetKVFloat(kv, "PitchMin", -60f);
                float pitchMax = GetKVFloat(kv, "PitchMax", 35f);

                // The zoom keys default to -1, which keeps the mode's own value.
                float seatZoomMin = GetKVFloat(kv, "SeatCameraZoomMin", -1f);
                float seatZoomMax = GetKVFloat(kv, "SeatCameraZoomMax", -1f);
                float seatZoom = GetKVFloat(kv, "SeatCameraZoom", -1f);

                for (int i = 0; i < cameraModes.Count; i++)
                {
                    var mode = cameraModes[i];
                    // Only modes with a source transform, the model-transform modes, can match.
                    if (mode.sourceTransform == null) continue;
                    if (!mode.sourceTransform.name.Equals(cameraName,
                            StringComparison.OrdinalIgnoreCase))
                        continue;

                    mode.yawMin = yawMin;
                    mode.yawMax = yawMax;
                    mode.pitchMin = pitchMin;
                    mode.pitchMax = pitchMax;
                    mode.isSeatLocked = true;

                    if (seatZoomMin >= 0f) mode.zoomMin = seatZoomMin;
                    if (seatZoomMax >= 0f) mode.zoomMax = seatZoomMax;
                    if (seatZoom >= 0f) mode.zoomDistance = seatZoom;
                    return i;
                }

                Debug.Log($"[VehicleCameraCycle] SeatCamera='{cameraName}' for seat {seatIdx} — no matching camera transform found");
            }
            catch (Exception ex)
            {
                Debug.LogError("[VehicleCameraCycle] FindSeatCameraFromConfig error: " + ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// True when the seat property names a SeatCamera, whether or not a transform of that name
        /// exists.
        /// </summary>
        private bool HasSeatCamera(int seatIdx)
        {
            if (seatIdx < 0 || entVeh == null) return false;
            try
            {
                var dict = entVeh.EntityClass?.Properties?.Values;
                if (dict == null) return false;
                string prefKey = "VW_Seat" + seatIdx;
                if (!dict.TryGetValue(prefKey, out var seatRaw) || string.IsNullOrEmpty(seatRaw))
                    return false;
                var kv = ParseSeatKV(seatRaw);
                string cameraName = GetKVString(kv, "SeatCamera", "");
                return !string.IsNullOrEmpty(cameraName);
            }
            catch { return false; }
        }

        // Cached reference to VehicleSeatIK.NotifySeatChanged, resolved once
        // by type name across the loaded assemblies.
        private static MethodInfo _notifySeatChangedMethod;
        /// <summary>
        /// Resolved once; later calls reuse the cached method, or skip the call when none was
        /// found.
        /// </summary>
        private static bool _notifySeatChangedResolved;

        /// <summary>
        /// Calls a static NotifySeatChanged(int) on a seat IK type found by its full name through
        /// reflection: first by assembly-qualified name, then by scanning every loaded assembly.
        /// Any failure is swallowed, so a missing IK component only means no notification.
        /// </summary>
        private static void NotifyIKSeatChanged(int entityId)
        {
            try
            {
                if (!_notifySeatChangedResolved)
                {
                    _notifySeatChangedResolved = true;
                    Type t = Type.GetType("ZenvovanRoot.VehicleSeatIK, ZenvovanRoot")
                          ?? Type.GetType("ZenvovanRoot.VehicleSeatIK");
                    if (t == null)
                    {
                        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            t = asm.GetType("ZenvovanRoot.VehicleSeatIK");
                            if (t != null) break;
                        }
                    }
                    if (t != null)
                        _notifySeatChangedMethod = t.GetMethod("NotifySeatChanged",
                            BindingFlags.Public | BindingFlags.Static,
                            null, new[] { typeof(int) }, null);
                }
                _notifySeatChangedMethod?.Invoke(null, new object[] { entityId });
            }
            catch { }
        }

        /// <summary>
        /// Splits on ';' and line breaks into a case-insensitive map. Parts without '=' or with an
        /// empty key are dropped, and a repeated key keeps its last value. Example:
        /// "SeatCamera=camera360seat1; YawMin=-90" gives SeatCamera → camera360seat1 and YawMin →
        /// -90.
        /// </summary>
        private static Dictionary<string, string> ParseSeatKV(string raw)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(raw)) return result;

            string[] pairs = raw.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length; i++)
            {
                string pair = pairs[i].Trim();
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                string key = pair.Substring(0, eq).Trim();
                string val = pair.Substring(eq + 1).Trim();
                if (key.Length > 0) result[key] = val;
            }

            return result;
        }

        /// <summary>
        /// An empty value counts as missing.
        /// </summary>
        private static string GetKVString(Dictionary<string, string> kv, string key, string def)
        {
            return kv.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : def;
        }

        /// <summary>
        /// Parsed with the invariant culture; a value that does not parse returns the default.
        /// </summary>
        private static float GetKVFloat(Dictionary<string, string> kv, string key, float def)
        {
            if (!kv.TryGetValue(key, out var v)) return def;
            return float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : def;
        }

        /// <summary>
        /// Rebuilds the mode list for the current vehicle and seat, appending: the seat camera;
        /// default third person; custom Camera* property classes; model transforms named camera180,
        /// camera360, camera360seat*, camera and camerascope, in hierarchy order; and the cinematic
        /// camera. The XML camera order then moves listed types to the front. The cinematic
        /// settings are read from the XML on every call.
        /// </summary>
        private void BuildCameraModes(bool modelEnabled, bool seatEnabledProp)
        {
            cameraModes.Clear();
            // Cleared so it survives only if this vehicle still has a camerascope transform.
            monitorOnlyScopeMode = null;
            if (vehConfig == null || vehConfig.entity == null || player == null) return;
            cameraController = player.m_vp_FPCamera;
            if (cameraController == null) return;
            // Profiles are reloaded from the vehicle on every build; the forced apply inside also
            // resets the monitor wiring and look offsets.
            LoadScopeMonitorProfilesFromVehicleConfig();

            // The seat matters only when the vehicle enables seat cameras; otherwise it stays -1
            // and no Seat mode is built.
            int seatIndex = -1;
            if (seatEnabledProp)
                seatIndex = vehConfig.entity.FindAttachSlot(player);
            if (seatEnabledProp && seatIndex >= 0)
            {
                var seatInfo = vehConfig.entity.GetAttachedToInfo(seatIndex);
                var displayProps = vehConfig.Properties.Classes[$"seat{seatIndex}"];
                Vector3 localRot = Vector3.zero;
                // Only seat 0 gets smoothing: the XML Seat value (default 3), overridden by the
                // seat class's seatSmoothing property. Other seats get 0 and do not ease back.
                float seatModeSmoothing = 0f;
                if (seatIndex == 0)
                {
                    seatModeSmoothing = GetSeatSmoothingConfig("Seat", 3.0f);
                    if (displayProps != null)
                    {
                        string val = displayProps.GetString("seatSmoothing");
                        if (!string.IsNullOrEmpty(val)) float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out seatModeSmoothing);
                    }
                }
                if (displayProps != null)
                    localRot = ParsePosition(displayProps.GetString("rotation"));
                int seatPoseId = vehConfig.GetSeatPose(seatIndex);
                // A pose id of 0 is replaced by 40 plus the seat index, so seat 2 uses id 42 for
                // the correction lookup.
                if (seatPoseId == 0) seatPoseId = 40 + seatIndex;
                Vector3 correction = GetPoseCorrection(seatPoseId);
                // Seat-local position: the seat position, half a unit up, plus the correction
                // turned by the seat rotation. Example: correction (0, 0, 0.1) under a 90-degree
                // yaw becomes (0.1, 0, 0).
                Vector3 finalPos = seatInfo.enterPosition + seatOffset + (Quaternion.Euler(localRot) * correction);
                cameraModes.Add(new VehicleCameraMode
                {
                    modeType = VehicleCameraModeType.Seat,
                    localPosition = finalPos,
                    localRotation = Quaternion.Euler(localRot),
                    seatSmoothing = seatModeSmoothing
                });
            }
            if (modelEnabled)
            {
                cameraModes.Add(new VehicleCameraMode { modeType = VehicleCameraModeType.DefaultThirdPerson });
            }
            // Each class whose name starts with Camera and that has a VehicleCameraCustom position
            // becomes a mode. CameraXMLMode "180" selects the 180 mode; anything else, or no
            // value, selects the 360 mode.
            if (vehConfig.Properties?.Classes != null)
            {
                foreach (var kv in vehConfig.Properties.Classes.Dict)
                {
                    if (!kv.Key.StartsWith("Camera", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var p = kv.Value;
                    string customConfigString = p.GetString("VehicleCameraCustom");
                    if (string.IsNullOrEmpty(customConfigString))
                        continue;
                    
                    float camSmoothing = seatIndex == 0 ? 3.0f : 0f;
                    
                    var mode = new VehicleCameraMode
                    {
                        localPosition = ParsePosition(customConfigString),
                        seatSmoothing = camSmoothing
                    };
                    string xmlModeString = p.GetString("CameraXMLMode");
                    if (!string.IsNullOrEmpty(xmlModeString))
                    {
                        mode.modeType = string.Equals(xmlModeString.Trim(), "180", StringComparison.OrdinalIgnoreCase)
                            ? VehicleCameraModeType.CameraXML_180
                            : VehicleCameraModeType.CameraXML_360;
                    }
                    else mode.modeType = VehicleCameraModeType.CameraXML_360;
                    string xmlRotStr = p.GetString("CameraXMLRotation");
                    if (!string.IsNullOrEmpty(xmlRotStr))
                    {
                        Vector3 xmlRot = ParsePosition(xmlRotStr);
                        mode.localRotation = Quaternion.Euler(xmlRot);
                        // A 180 mode also starts its offsets at the XML rotation's yaw and pitch.
                        if (mode.modeType == VehicleCameraModeType.CameraXML_180)
                        {
                            mode.offsetYaw = xmlRot.y;
                            mode.offsetPitch = xmlRot.x;
                        }
                    }
                    cameraModes.Add(mode);
                }
            }
            if (entVeh != null)
            {
                Transform[] allTransforms = entVeh.GetComponentsInChildren<Transform>(true);
                bool hasWeaponScope = vehConfig.HasVehicleCameraScopeEnabled();
                float defaultSeatSmoothing = seatIndex == 0 ? 3.0f : 0f;
                for (int i = 0; i < allTransforms.Length; i++)
                {
                    Transform tr = allTransforms[i];
                    if (tr == null) continue;
                    if (!IsChildOfVehicleModel(tr, entVeh)) continue;
                    string nameLower = tr.name.ToLowerInvariant();
                    int instanceId = tr.GetInstanceID();
                    // An unknown transform starts at mid zoom, (0 + 6) × 0.5 = 3; a known one
                    // resumes its saved zoom.
                    if (!unityZoomByTransformId.TryGetValue(instanceId, out float storedZoomDist))
                        storedZoomDist = Mathf.Clamp((unityMinZoom + unityMaxZoom) * 0.5f, unityMinZoom, unityMaxZoom);
                    if (nameLower == "camera180")
                    {
                        float smoothing = GetSeatSmoothingConfig("UnityCamera180", defaultSeatSmoothing);
                        cameraModes.Add(new VehicleCameraMode { modeType = VehicleCameraModeType.UnityCamera180, sourceTransform = tr, seatSmoothing = smoothing, zoomDistance = storedZoomDist });
                    }
                    else if (nameLower == "camera360")
                    {
                        float smoothing = GetSeatSmoothingConfig("UnityCamera360", defaultSeatSmoothing);
                        cameraModes.Add(new VehicleCameraMode { modeType = VehicleCameraModeType.UnityCamera360, sourceTransform = tr, seatSmoothing = smoothing, zoomDistance = storedZoomDist });
                    }
                    else if (nameLower.StartsWith("camera360seat"))
                    {
                        // Seat-locked 360 cameras default to no smoothing and join the cycle only
                        // for the seat that names them.
                        float smoothing = GetSeatSmoothingConfig("UnityCamera360", 0f); // Locked seats use the standard 360 smoothing
                        cameraModes.Add(new VehicleCameraMode { modeType = VehicleCameraModeType.UnityCamera360, sourceTransform = tr, seatSmoothing = smoothing, zoomDistance = storedZoomDist, isSeatLocked = true });
                    }
                    else if (nameLower == "camera" && tr != cameraController.transform)
                    {
                        float smoothing = GetSeatSmoothingConfig("UnityCamera", defaultSeatSmoothing);
                        cameraModes.Add(new VehicleCameraMode { modeType = VehicleCameraModeType.UnityCamera, sourceTransform = tr, seatSmoothing = smoothing, zoomDistance = storedZoomDist });
                    }
                    else if (nameLower == "camerascope" && hasWeaponScope)
                    {
                        float smoothing = GetSeatSmoothingConfig("WeaponScope", defaultSeatSmoothing);
                        cameraModes.Add(new VehicleCameraMode
                        {
                            modeType = VehicleCameraModeType.WeaponScope,
                            sourceTransform = tr,
                            seatSmoothing = smoothing,
                            fov = weaponScopeFov
                        });
                    }
                    else if (nameLower == "camerascope" && !hasWeaponScope)
                    {
                        // Keep camerascope available as an internal monitor source without
                        // exposing it as a first-person camera cycle entry.
                        float smoothing = GetSeatSmoothingConfig("WeaponScope", defaultSeatSmoothing);
                        // Without the vehicle's scope flag, camerascope only feeds the monitor; if
                        // there are several, the last one found is kept.
                        monitorOnlyScopeMode = new VehicleCameraMode
                        {
                            modeType = VehicleCameraModeType.WeaponScope,
                            sourceTransform = tr,
                            seatSmoothing = smoothing,
                            fov = weaponScopeFov
                        };
                    }
                }
            }
            string vehType = entVeh?.EntityClass?.entityClassName ?? "unknown";
            // Logs where each model camera was found.
            for (int mi = 0; mi < cameraModes.Count; mi++)
            {
                var t = cameraModes[mi].modeType;
                if (t == VehicleCameraModeType.UnityCamera || t == VehicleCameraModeType.UnityCamera180
                    || t == VehicleCameraModeType.UnityCamera360 || t == VehicleCameraModeType.WeaponScope)
                {
                    string path = GetTransformPath(cameraModes[mi].sourceTransform);
                    Debug.Log(string.Format("[VehicleCameraCycle] BuildCameraModes '{0}' (id={1}): found {2} at: {3}", vehType, entVeh?.entityId, t, path));
                }
            }
            bool cinematicEnabled, cinematicFilter;
            LoadCinematicCameraConfig(out cinematicEnabled, out cinematicFilter);
            if (cinematicEnabled)
            {
                cameraModes.Add(new VehicleCameraMode { modeType = VehicleCameraModeType.CinematicCamera, applyFilter = cinematicFilter });
            }
            // A vehicle with only the cinematic camera also gets third person, so cycling has a
            // second mode.
            if (cameraModes.Count == 1 && cameraModes[0].modeType == VehicleCameraModeType.CinematicCamera)
            {
                cameraModes.Add(new VehicleCameraMode { modeType = VehicleCameraModeType.DefaultThirdPerson });
            }
            // Groups modes by type: listed types first, in list order, then the remaining types in
            // the dictionary's enumeration order. Modes of the same type keep their relative
            // order. Example: order [WeaponScope, Seat] and modes [Seat, DefaultThirdPerson,
            // WeaponScope] give [WeaponScope, Seat, DefaultThirdPerson].
            if (customCameraOrder.Count > 0)
            {
                var orderedList = new List<VehicleCameraMode>();
                var modeDict = new Dictionary<VehicleCameraModeType, List<VehicleCameraMode>>();
                foreach (var mode in cameraModes)
                {
                    if (!modeDict.ContainsKey(mode.modeType))
                        modeDict[mode.modeType] = new List<VehicleCameraMode>();
                    modeDict[mode.modeType].Add(mode);
                }
                foreach (var modeType in customCameraOrder)
                {
                    if (modeDict.TryGetValue(modeType, out var list))
                    {
                        orderedList.AddRange(list);
                        modeDict.Remove(modeType);
                    }
                }
                foreach (var kvp in modeDict)
                    orderedList.AddRange(kvp.Value);
                cameraModes = orderedList;
            }
        }

        /// <summary>
        /// Reads the CinematicCamera attributes. Missing or invalid values and load errors give
        /// false, and the filter flag is copied to the global switch in every case.
        /// </summary>
        private void LoadCinematicCameraConfig(out bool cinematicEnabled, out bool cinematicFilter)
        {
            cinematicEnabled = false;
            cinematicFilter = false;
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(xmlConfigPath);
                XmlNode cinematicNode = xmlDocument.SelectSingleNode("/CameraConfigs/CinematicCamera");
                if (cinematicNode?.Attributes != null)
                {
                    bool.TryParse(cinematicNode.Attributes["cinematic"]?.Value, out cinematicEnabled);
                    bool.TryParse(cinematicNode.Attributes["filter"]?.Value, out cinematicFilter);
                }
            }
            catch (Exception ex) { Debug.LogError("[VehicleCameraCycle] Error loading CinematicCamera config: " + ex.Message); }
            VehicleCameraConfig.GlobalApplyCinematicFilter = cinematicFilter;
        }

        /// <summary>
        /// Computes the active mode's pose for this frame from look and scroll input, per mode
        /// type, and stores the mode back into the list. ApplyCurrentCameraMode later writes the
        /// pose to the camera.
        /// </summary>
        private void UpdateComputedModes(bool skipInput)
        {
            if (vehConfig == null || vehConfig.entity == null) return;
            VehicleCameraMode mode = cameraModes[currentModeIndex];
            Transform vehT = vehConfig.entity.transform;
            float seatSmoothing = mode.seatSmoothing;

            // Mouse and controller look both come from TryGetLookDelta.
            float combinedDx = 0f, combinedDy = 0f;
            bool controllerInputActive = IsControllerLookActive();
            // Look input counts only when time is running, there is a delta, and either input is
            // not skipped or the controller stick is active.
            bool hasCombinedInput =
                Time.timeScale != 0f && TryGetLookDelta(out combinedDx, out combinedDy) && (!skipInput || controllerInputActive);

            switch (mode.modeType)
            {
                case VehicleCameraModeType.Seat:
                {
                    if (hasCombinedInput)
                    {
                        // Seat limits: yaw ±140 and pitch −50..35 degrees. With no input and free
                        // look off, yaw eases back toward 0 at a rate set by seatSmoothing.
                        mode.offsetYaw = Mathf.Clamp(mode.offsetYaw + combinedDx, -140f, 140f);
                        mode.offsetPitch = Mathf.Clamp(mode.offsetPitch + combinedDy, -50f, 35f);
                    }
                    else if (!isFreeLook)
                    {
                        // Keep the current offset while the seat monitor view is active.
                        if (!IsScopeMonitorSeatViewActive())
                        {
                            // Lerps by deltaTime × smoothing: at smoothing 3 and 60 fps, each
                            // frame removes about 5% of the offset; at smoothing 0 the offset
                            // stays put.
                            mode.offsetYaw = Mathf.Lerp(mode.offsetYaw, 0f, Time.deltaTime * seatSmoothing);
                        }
                    }
                    // The camera sits at the head bone when one is found, so it follows the seated
                    // animation; otherwise it sits at the seat position in vehicle space.
                    Transform headBone = GetPlayerHeadBone();
                    if (headBone != null)
                    {
                        mode.computedPosition = headBone.position;
                        mode.computedRotation = vehT.rotation * mode.localRotation
                            * Quaternion.Euler(mode.offsetPitch, mode.offsetYaw, 0f);
                    }
                    else
                    {
                        mode.computedPosition = vehT.TransformPoint(mode.localPosition);
                        mode.computedRotation = vehT.rotation * mode.localRotation
                            * Quaternion.Euler(mode.offsetPitch, mode.offsetYaw, 0f);
                    }
                    break;
                }
                case VehicleCameraModeType.CameraXML_360:
                {
                    // The fov is the scope value while scoped and 0 otherwise, which
                    // ApplyCurrentCameraMode treats as a signal to restore the original fov.
                    mode.fov = IsTelescopicScopeHeld() ? camera360ScopeFov : 0f;

                    if (hasCombinedInput)
                    {
                        // Wraps yaw into −180..180: 170 + 20 gives Repeat(370, 360) − 180 = −170.
                        mode.offsetYaw = Mathf.Repeat(mode.offsetYaw + combinedDx + 180f, 360f) - 180f;
                        mode.offsetPitch = Mathf.Clamp(mode.offsetPitch + combinedDy, -60f, 60f);
                    }
                    else if (!isFreeLook)
                    {
                        mode.offsetYaw = Mathf.Lerp(mode.offsetYaw, 0f, Time.deltaTime * seatSmoothing);
                    }
                    mode.computedPosition = vehT.TransformPoint(mode.localPosition);
                    mode.computedRotation = vehT.rotation * Quaternion.Euler(mode.offsetPitch, mode.offsetYaw, 0f);
                    break;
                }
                case VehicleCameraModeType.UnityCamera360:
                {
                    if (mode.sourceTransform == null) break;
                    mode.fov = IsTelescopicScopeHeld() ? camera360ScopeFov : 0f;
                    if (hasCombinedInput)
                    {
                        if (mode.isSeatLocked)
                        {
                            // A seat camera whose yaw range spans 359 degrees or more turns
                            // freely; otherwise yaw is clamped to its limits. Pitch likewise uses
                            // ±89 when its range is 179 or more. The default limits −180..180 and
                            // −60..35 therefore give free yaw and clamped pitch.
                            float yawRange = mode.yawMax - mode.yawMin;
                            if (yawRange >= 359f)
                                mode.offsetYaw = Mathf.Repeat(mode.offsetYaw + combinedDx + 180f, 360f) - 180f;
                            else
                                mode.offsetYaw = Mathf.Clamp(mode.offsetYaw + combinedDx, mode.yawMin, mode.yawMax);
                            float pitchRange = mode.pitchMax - mode.pitchMin;
                            if (pitchRange >= 179f)
                                mode.offsetPitch = Mathf.Clamp(mode.offsetPitch + combinedDy, -89f, 89f);
                            else
                                mode.offsetPitch = Mathf.Clamp(mode.offsetPitch + combinedDy, mode.pitchMin, mode.pitchMax);
                        }
                        else
                        {
                            mode.offsetYaw = Mathf.Repeat(mode.offsetYaw + combinedDx + 180f, 360f) - 180f;
                            mode.offsetPitch = Mathf.Clamp(mode.offsetPitch + combinedDy, -60f, 60f);
                        }
                    }
                    else if (!isFreeLook && !mode.isSeatLocked)
                        mode.offsetYaw = Mathf.Lerp(mode.offsetYaw, 0f, Time.deltaTime * seatSmoothing);
                    if (!skipInput && Time.timeScale != 0f)
                    {
                        float scroll = Input.GetAxis("Mouse ScrollWheel");
                        if (Mathf.Abs(scroll) > 0.01f)
                        {
                            // Negative seat zoom limits mean the 0..6 defaults apply. Scrolling
                            // forward shortens the distance: +0.1 × 2 brings the camera 0.2
                            // closer.
                            float minZ = mode.zoomMin >= 0f ? mode.zoomMin : unityMinZoom;
                            float maxZ = mode.zoomMax >= 0f ? mode.zoomMax : unityMaxZoom;
                            mode.zoomDistance = Mathf.Clamp(mode.zoomDistance - scroll * unityZoomSpeed, minZ, maxZ);
                        }
                    }
                    mode.computedRotation = vehT.rotation * Quaternion.Euler(mode.offsetPitch, mode.offsetYaw, 0f);
                    // Places the camera behind the source along the view, zoomDistance away.
                    mode.computedPosition = mode.sourceTransform.position + mode.computedRotation * Vector3.back * mode.zoomDistance;
                    // Remembered per transform, so the next rebuild resumes at this zoom.
                    unityZoomByTransformId[mode.sourceTransform.GetInstanceID()] = mode.zoomDistance;
                    break;
                }
                case VehicleCameraModeType.WeaponScope:
                {
                    if (mode.sourceTransform == null) break;
                    mode.offsetYaw = 0f;
                    mode.offsetPitch = 0f;
                    mode.computedPosition = mode.sourceTransform.position;
                    // The scope follows the player camera's own rotation, so normal look input
                    // aims it; only the position comes from the weapon.
                    mode.computedRotation = cameraController != null
                        ? cameraController.transform.rotation
                        : mode.sourceTransform.rotation * Quaternion.Euler(weaponScopeRotationOffsetEuler);
                    mode.zoomDistance = Mathf.Clamp(mode.zoomDistance, weaponScopeMinForward, weaponScopeMaxForward);
                    if (!skipInput && Time.timeScale != 0f)
                    {
                        float scroll = Input.GetAxis("Mouse ScrollWheel");
                        if (Mathf.Abs(scroll) > 0.001f)
                        {
                            float fov = mode.fov > 0f ? mode.fov : weaponScopeFov;
                            fov = Mathf.Clamp(fov - (scroll * weaponScopeZoomSpeed), weaponScopeMinFov, weaponScopeMaxFov);
                            mode.fov = fov;
                            mode.zoomDistance = Mathf.Clamp(mode.zoomDistance + (scroll * weaponScopeForwardSpeed), weaponScopeMinForward, weaponScopeMaxForward);
                        }
                    }
                    mode.computedPosition = mode.sourceTransform.position;
                    break;
                }
                case VehicleCameraModeType.CameraXML_180:
                {
                    mode.computedPosition = vehT.TransformPoint(mode.localPosition);
                    // The mode is a reference, so Update180Look changes this list entry directly.
                    Update180Look(mode,
                        hasCombinedInput, combinedDx, combinedDy, seatSmoothing);
                    mode.computedRotation = vehT.rotation * mode.localRotation * Quaternion.Euler(mode.offsetPitch, mode.offsetYaw, 0f);
                    break;
                }
                case VehicleCameraModeType.UnityCamera180:
                {
                    if (mode.sourceTransform == null) break;
                    if (!skipInput && Time.timeScale != 0f)
                    {
                        float scroll = Input.GetAxis("Mouse ScrollWheel");
                        if (Mathf.Abs(scroll) > 0.01f) mode.zoomDistance = Mathf.Clamp(mode.zoomDistance - scroll * unityZoomSpeed, unityMinZoom, unityMaxZoom);
                    }
                    Update180Look(mode,
                        hasCombinedInput, combinedDx, combinedDy, seatSmoothing);
                    mode.computedRotation = vehT.rotation * Quaternion.Euler(mode.offsetPitch, mode.offsetYaw, 0f);
                    mode.computedPosition = mode.sourceTransform.position + mode.computedRotation * Vector3.back * mode.zoomDistance;
                    unityZoomByTransformId[mode.sourceTransform.GetInstanceID()] = mode.zoomDistance;
                    break;
                }
                case VehicleCameraModeType.DefaultThirdPerson:
                {
                    // The monitor can only have control in this mode, so look input turns its view
                    // here.
                    if (hasCombinedInput && ShouldCaptureLookForScopeMonitor())
                    {
                        // Monitor capture: the look delta turns the monitor instead of the camera.
                        // With both input flips on, a delta of (2, 1) gives yaw +2 and pitch +1.
                        // The player camera's rotation is left as it is.
                        GetScopeMonitorInputDelta(combinedDx, combinedDy, out float dx, out float dy);
                        scopeMonitorYaw = Mathf.Repeat(scopeMonitorYaw - dx + 180f, 360f) - 180f;
                        scopeMonitorPitch = Mathf.Clamp(scopeMonitorPitch + dy, -60f, 60f);
                    }
                    mode.computedRotation = cameraController.transform.rotation;
                    break;
                }
                case VehicleCameraModeType.UnityCamera:
                {
                    if (mode.sourceTransform == null) break;
                    if (!skipInput && Time.timeScale != 0f)
                    {
                        float scroll = Input.GetAxis("Mouse ScrollWheel");
                        if (Mathf.Abs(scroll) > 0.01f) mode.zoomDistance = Mathf.Clamp(mode.zoomDistance - scroll * unityZoomSpeed, unityMinZoom, unityMaxZoom);
                    }
                    // Follows the source transform's rotation exactly; only the zoom is under the
                    // player's control.
                    mode.computedRotation = mode.sourceTransform.rotation;
                    mode.computedPosition = mode.sourceTransform.position + mode.computedRotation * Vector3.back * mode.zoomDistance;
                    unityZoomByTransformId[mode.sourceTransform.GetInstanceID()] = mode.zoomDistance;
                    break;
                }
                case VehicleCameraModeType.CameraXML_Fixed:
                {
                    // Vehicle-relative pose that takes no input.
                    mode.computedPosition = vehT.TransformPoint(mode.localPosition);
                    mode.computedRotation = vehT.rotation * mode.localRotation;
                    break;
                }
                case VehicleCameraModeType.CinematicCamera:
                {
                    UpdateCinematicOrbit(mode, skipInput);
                    break;
                }
            }
            cameraModes[currentModeIndex] = mode;
        }

        /// <summary>
        /// Horizontal flip on negates x; vertical flip on passes y through, and off negates it.
        /// </summary>
        private void GetScopeMonitorInputDelta(float rawDx, float rawDy, out float dx, out float dy)
        {
            dx = scopeMonitorInputFlipHorizontal ? -rawDx : rawDx;
            dy = scopeMonitorInputFlipVertical ? rawDy : -rawDy;
        }

        /// <summary>
        /// Look for 180 modes: yaw is held within ±90 and pitch within ±60. Pushing further against
        /// a limit freezes that axis for the frame and sets InputLocked. Example: at yaw 90 a
        /// positive delta leaves yaw at 90 with InputLocked true, while a negative delta moves it
        /// back. Without input and with free look off, yaw eases to 0.
        /// </summary>
        private void Update180Look(VehicleCameraMode mode, bool hasLook, float deltaX, float deltaY, float seatSmoothing)
        {
            if (hasLook)
            {
                bool hitLimX = (mode.offsetYaw >= 90f && deltaX > 0) || (mode.offsetYaw <= -90f && deltaX < 0);
                bool hitLimY = (mode.offsetPitch >= 60f && deltaY > 0) || (mode.offsetPitch <= -60f && deltaY < 0);
                InputLocked = hitLimX || hitLimY;
                if (!hitLimX) mode.offsetYaw = Mathf.Clamp(mode.offsetYaw + deltaX, -90f, 90f);
                if (!hitLimY) mode.offsetPitch = Mathf.Clamp(mode.offsetPitch + deltaY, -60f, 60f);
            }
            else if (!isFreeLook)
            {
                mode.offsetYaw = Mathf.Lerp(mode.offsetYaw, 0f, Time.deltaTime * seatSmoothing);
            }
        }

        /// <summary>
        /// Orbits the vehicle at 12 degrees per second, cinematicDistance away horizontally and 7
        /// units above, always looking at the vehicle's position. At angle 90 the offset is (0, 7,
        /// distance). The scroll wheel changes the distance only when input is not skipped.
        /// </summary>
        private void UpdateCinematicOrbit(VehicleCameraMode mode, bool skipInput)
        {
            bool isCinematicMode = mode.modeType == VehicleCameraModeType.CinematicCamera;
            float scroll = (!skipInput && isCinematicMode && Time.timeScale != 0f) ? Input.GetAxis("Mouse ScrollWheel") : 0f;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                cinematicDistance = Mathf.Clamp(cinematicDistance - scroll * cinematicZoomSpeed, minCinematicDistance, maxCinematicDistance);
            }
            cinematicAngle += 12.0f * Time.deltaTime;
            float radians = cinematicAngle * Mathf.Deg2Rad;
            Vector3 vehiclePos = vehConfig.entity.transform.position;
            Vector3 camOffset = new Vector3(Mathf.Cos(radians), 0, Mathf.Sin(radians)) * cinematicDistance;
            camOffset.y = 7.0f;
            mode.computedPosition = vehiclePos + camOffset;
            mode.computedRotation = Quaternion.LookRotation((vehiclePos - mode.computedPosition).normalized, Vector3.up);
        }

        /// <summary>
        /// Writes the active mode to the player camera: position, rotation, fov, head and lamp
        /// visibility, aim transform, filter and crosshair. Third person sets neither position nor
        /// rotation, and WeaponScope sets only the position. It finishes with the terrain clamp.
        /// </summary>
        private void ApplyCurrentCameraMode()
        {
            if (cameraController == null || cameraModes == null || cameraModes.Count == 0) return;
            if (currentModeIndex < 0 || currentModeIndex >= cameraModes.Count) currentModeIndex = 0;
            var mode = cameraModes[currentModeIndex];

            Transform camT = cameraController.transform;
            Camera cam = camT.GetComponent<Camera>();
            if (cam == null) cam = camT.GetComponentInChildren<Camera>();
            // Records the player camera's fov once per vehicle stay, before any scope fov
            // overwrites it.
            if (cam != null && originalFov < 0f) originalFov = cam.fieldOfView;

            // Only scoped modes with a positive fov override the camera fov.
            float? appliedFov = null;
            if (mode.modeType == VehicleCameraModeType.WeaponScope && mode.fov > 0f)
                appliedFov = mode.fov;
            else if ((mode.modeType == VehicleCameraModeType.CameraXML_360 || mode.modeType == VehicleCameraModeType.UnityCamera360) && mode.fov > 0f)
                appliedFov = mode.fov;

            InputLocked = mode.modeType != VehicleCameraModeType.DefaultThirdPerson && mode.modeType != VehicleCameraModeType.WeaponScope;

            bool shouldCaptureMonitor = (mode.modeType == VehicleCameraModeType.DefaultThirdPerson) && ShouldCaptureLookForScopeMonitor();
            // Monitor capture changes only the modeled monitor cameras; the
            // player's FP camera stays unlocked.
            if (shouldCaptureMonitor)
            {
                InputLocked = false;
            }

            // Sync player camera transform so aiming matches view direction.
            if (player != null)
            {
                // During capture, aiming uses the monitor proxy; otherwise the player's aim is the
                // first-person camera.
                if (shouldCaptureMonitor && TryGetScopeMonitorAimTransform(player, out Transform monitorAimTransform)
                    && monitorAimTransform != null)
                {
                    player.cameraTransform = monitorAimTransform;
                }
                else if (cameraController != null)
                {
                    player.cameraTransform = cameraController.transform;
                }
            }

            // Third person leaves the camera's position and rotation to the game.
            if (mode.modeType == VehicleCameraModeType.DefaultThirdPerson)
            {
                TogglePlayerHead(true);
                RestoreLampObjects();
            }
            else if (mode.modeType == VehicleCameraModeType.WeaponScope)
            {
                // Position on the weapon, pushed forward along the view direction
                if (mode.sourceTransform != null)
                {
                    // Scope: the weapon bone position pushed forward along the current view by
                    // zoomDistance; rotation stays with the player's own look.
                    Vector3 bonePos = mode.sourceTransform.position;
                    Vector3 viewForward = camT.rotation * Vector3.forward;
                    Vector3 camPos = bonePos + viewForward * mode.zoomDistance;
                    camT.position = camPos; // Player sees through the weapon
                }
                else
                {
                    camT.position = mode.computedPosition;
                }

                TogglePlayerHead(true);
                RestoreLampObjects();
            }
            else if (mode.modeType == VehicleCameraModeType.Seat)
            {
                if (shouldCaptureMonitor)
                {
                    camT.position = mode.computedPosition;
                    camT.rotation = mode.computedRotation;
                    scopeMonitorCameraLockActive = false;
                }
                else
                {
                    camT.position = mode.computedPosition;
                    scopeMonitorCameraLockActive = false;
                    camT.rotation = mode.computedRotation;
                }
                // The seat view hides head renderers and lamp meshes, and collects the lamps again
                // each frame.
                TogglePlayerHead(false);
                HideLampObjects();
            }
            else
            {
                camT.position = mode.computedPosition;
                camT.rotation = mode.computedRotation;
                TogglePlayerHead(true);
                RestoreLampObjects();
            }

            // Without a scope fov, restores the fov recorded on entry, if one was recorded.
            if (cam != null)
            {
                if (appliedFov.HasValue)
                    cam.fieldOfView = appliedFov.Value;
                else if (originalFov > 0f)
                    cam.fieldOfView = originalFov;
            }

            // Global guard: never let the FPS camera drop below terrain.
            camT.position = ClampCameraPositionAboveTerrain(camT.position);

            // The filter runs only when it is globally on and the mode asks for it, never in third
            // person; otherwise it is removed.
            if (VehicleCameraConfig.GlobalApplyCinematicFilter && mode.applyFilter && mode.modeType != VehicleCameraModeType.DefaultThirdPerson)
            {
                UpdateCinematicFilter();
            }
            else
            {
                RemoveCinematicFilter();
            }

            UpdateScopeCrosshairObject();
        }

        /// <summary>
        /// Parses "x,y,z" with the invariant culture. Fewer parts or any bad number give zero, and
        /// extra parts are ignored.
        /// </summary>
        private Vector3 ParsePosition(string value)
        {
            if (string.IsNullOrEmpty(value)) return Vector3.zero;
            string[] parts = value.Split(',');
            if (parts.Length < 3) return Vector3.zero;
            if (float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return new Vector3(x, y, z);
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Two folders above the assembly's directory: an assembly in &lt;root&gt;/Mods/MyMod gives
        /// &lt;root&gt;.
        /// </summary>
        private string GetGameRootPath()
        {
            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Directory.GetParent(Directory.GetParent(dllDir).FullName).FullName;
        }

        /// <summary>
        /// Zero when no correction is configured for the pose id.
        /// </summary>
        private Vector3 GetPoseCorrection(int seatPose)
        {
            return (seatPoseCorrections != null && seatPoseCorrections.TryGetValue(seatPose, out Vector3 c)) ? c : Vector3.zero;
        }

        /// <summary>
        /// Head bone cached for the current frame only.
        /// </summary>
        private Transform _cachedHeadBone;
        private int _cachedHeadBoneFrame = -1;

        /// <summary>
        /// Tries a humanoid animator's head bone first, else the first child transform named Head
        /// in any case. A miss is not cached, so repeated calls in the same frame search again.
        /// </summary>
        private Transform GetPlayerHeadBone()
        {
            if (_cachedHeadBoneFrame == Time.frameCount && _cachedHeadBone != null)
                return _cachedHeadBone;

            _cachedHeadBone = null;
            _cachedHeadBoneFrame = Time.frameCount;

            if (player == null) return null;

            try
            {
                Animator anim = player.GetComponentInChildren<Animator>(true);
                if (anim != null && anim.isHuman)
                {
                    Transform head = anim.GetBoneTransform(HumanBodyBones.Head);
                    if (head != null)
                    {
                        _cachedHeadBone = head;
                        return head;
                    }
                }
            }
            catch { }

            try
            {
                Transform[] all = player.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].name.Equals("Head", StringComparison.OrdinalIgnoreCase))
                    {
                        _cachedHeadBone = all[i];
                        return all[i];
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Shows or hides head-related renderers on the player: those whose own name contains a
        /// head, eye, hair or beard word, or both "gear" and "head", plus every renderer under a
        /// transform whose name contains a container word such as helmet, mask or face. Matching
        /// uses lowercase substrings, so "Hair_01" and "HeadGear" both match.
        /// </summary>
        private void TogglePlayerHead(bool visible)
        {
            if (player == null) return;
            string[] headExcludeNames = { "head", "eyes", "hair", "lashes", "mustache", "beard", "headsack" };
            string[] headContainerNames = { "head", "helmet", "goggles", "glasses", "visor", "mask", "eyewear", "face", "hair" };

            var skinnedRenderers = player.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinnedRenderers.Length; i++)
            {
                var smr = skinnedRenderers[i];
                string nameLower = smr.name.ToLowerInvariant();
                bool shouldHide = false;
                for (int e = 0; e < headExcludeNames.Length; e++)
                {
                    if (nameLower.Contains(headExcludeNames[e]))
                    {
                        shouldHide = true;
                        break;
                    }
                }
                if (!shouldHide && nameLower.Contains("gear") && nameLower.Contains("head"))
                    shouldHide = true;

                if (shouldHide)
                    smr.enabled = visible;
            }

            var meshRenderers = player.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                var mr = meshRenderers[i];
                string nameLower = mr.name.ToLowerInvariant();
                bool shouldHide = false;
                for (int e = 0; e < headExcludeNames.Length; e++)
                {
                    if (nameLower.Contains(headExcludeNames[e]))
                    {
                        shouldHide = true;
                        break;
                    }
                }
                if (!shouldHide && nameLower.Contains("gear") && nameLower.Contains("head"))
                    shouldHide = true;

                if (shouldHide)
                    mr.enabled = visible;
            }

            // The container pass covers renderers whose own names do not match, such as a plain
            // mesh under a "helmet" transform.
            var allTransforms = player.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allTransforms.Length; i++)
            {
                var tr = allTransforms[i];
                string nameLower = tr.name.ToLowerInvariant();
                bool isHeadContainer = false;
                for (int c = 0; c < headContainerNames.Length; c++)
                {
                    if (nameLower.Contains(headContainerNames[c]))
                    {
                        isHeadContainer = true;
                        break;
                    }
                }
                if (!isHeadContainer)
                    continue;

                var childSkinnedRenderers = tr.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int j = 0; j < childSkinnedRenderers.Length; j++)
                {
                    if (childSkinnedRenderers[j] != null)
                        childSkinnedRenderers[j].enabled = visible;
                }

                var childMeshRenderers = tr.GetComponentsInChildren<MeshRenderer>(true);
                for (int j = 0; j < childMeshRenderers.Length; j++)
                {
                    if (childMeshRenderers[j] != null)
                        childMeshRenderers[j].enabled = visible;
                }
            }
        }

        /// <summary>
        /// Lamp transforms and their mesh renderers, held in static lists and rebuilt on each hide.
        /// </summary>
        private static readonly List<Transform> lampTransforms = new List<Transform>();
        private static readonly List<MeshRenderer> lampMeshRenderers = new List<MeshRenderer>();

        /// <summary>
        /// Last mode index per vehicle entity id.
        /// </summary>
        private static readonly Dictionary<int, int> lastCameraModeIndices = new Dictionary<int, int>();

        /// <summary>
        /// Collects transforms under the player whose lowercase names contain light, headlamp,
        /// flare, cylinder or flashlight, then every mesh renderer beneath them. Nested matches can
        /// list a renderer more than once.
        /// </summary>
        private void CacheLampObjects()
        {
            lampTransforms.Clear();
            lampMeshRenderers.Clear();
            if (player == null) return;
            var all = player.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform tr = all[i];
                string name = tr.name.ToLower();
                if (name.Contains("light") || name.Contains("headlamp") || name.Contains("flare") || name.Contains("cylinder") || name.Contains("flashlight"))
                {
                    lampTransforms.Add(tr);
                }
            }

            for (int i = 0; i < lampTransforms.Count; i++)
            {
                var tr = lampTransforms[i];
                var meshRenderers = tr.GetComponentsInChildren<MeshRenderer>(true);
                lampMeshRenderers.AddRange(meshRenderers);
            }
        }

        /// <summary>
        /// Collects again on every call, so lamps equipped while seated are hidden too.
        /// </summary>
        private void HideLampObjects()
        {
            CacheLampObjects();
            for (int i = 0; i < lampMeshRenderers.Count; i++)
            {
                if (lampMeshRenderers[i] != null) lampMeshRenderers[i].enabled = false;
            }
        }

        /// <summary>
        /// Re-enables what the last hide collected and then empties the lists, so a second call
        /// does nothing.
        /// </summary>
        private void RestoreLampObjects()
        {
            for (int i = 0; i < lampMeshRenderers.Count; i++)
            {
                if (lampMeshRenderers[i] != null) lampMeshRenderers[i].enabled = true;
            }
            lampTransforms.Clear();
            lampMeshRenderers.Clear();
        }

        /// <summary>
        /// Points the player's aim back at a camera, but only when the aim is currently the monitor
        /// proxy or null; any other transform is left alone.
        /// </summary>
        private void RestorePlayerCameraTransformIfNeeded()
        {
            if (player == null)
                return;
            Transform currentAim = player.cameraTransform;
            bool ownsAimTransform = scopeMonitorAimProxyTransform != null && ReferenceEquals(currentAim, scopeMonitorAimProxyTransform);
            if (!ownsAimTransform && currentAim != null)
                return;

            Transform restoreTarget = null;
            if (cameraController != null)
                restoreTarget = cameraController.transform;
            else if (player.m_vp_FPCamera != null)
                restoreTarget = player.m_vp_FPCamera.transform;
            else if (Camera.main != null)
                restoreTarget = Camera.main.transform;

            if (restoreTarget != null && !ReferenceEquals(currentAim, restoreTarget))
                player.cameraTransform = restoreTarget;
        }

        /// <summary>
        /// Removes the filter, frees the crosshair, monitor camera, render texture and aim proxy,
        /// and clears the singleton.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                RemoveCinematicFilter();
            }
            catch { }
            RestorePlayerCameraTransformIfNeeded();
            if (scopeCrosshairRoot != null)
                Destroy(scopeCrosshairRoot);
            if (scopeCrosshairMaterial != null)
                Destroy(scopeCrosshairMaterial);
            if (scopeMonitorCamera != null)
                Destroy(scopeMonitorCamera.gameObject);
            if (scopeMonitorTexture != null)
            {
                scopeMonitorTexture.Release();
                Destroy(scopeMonitorTexture);
            }
            if (scopeMonitorAimProxyTransform != null)
                Destroy(scopeMonitorAimProxyTransform.gameObject);
            Instance = null;
        }

        // ---------------------------------------------------------------
        // Crosshair / gizmo FOV sync helpers
        // ---------------------------------------------------------------

        /// <summary>
        /// Returns the world position of the active camera mode.
        /// Call this from any UI-side patch (vehicle crosshair, gizmo, etc.)
        /// when the FPS camera is hijacked by an external camera mode.
        /// </summary>
        public static Vector3 GetCameraPositionForUI(EntityPlayerLocal player)
        {
            // In a vehicle with a valid mode this returns the computed pose. For third person and
            // scope modes that need not be where the player camera actually is. Otherwise it
            // returns the player's camera position, or the player's own position.
            if (player == null) return Vector3.zero;

            var instance = VehicleCameraCycle.Instance;
            bool inVehicle = player.AttachedToEntity is EntityVehicle;

            if (inVehicle && instance != null && instance.cameraModes != null
                && instance.currentModeIndex >= 0 && instance.currentModeIndex < instance.cameraModes.Count)
            {
                var activeMode = instance.cameraModes[instance.currentModeIndex];
                return activeMode.computedPosition;
            }

            Transform camT = player.cameraTransform;
            return camT != null ? camT.position : player.GetPosition();
        }

        /// <summary>
        /// Returns the forward and right direction vectors of the active camera
        /// mode, projected onto the horizontal plane.  Use for radial menus,
        /// crosshair offsets and gizmo axis alignment.
        /// </summary>
        public static void GetCameraDirectionForUI(EntityPlayerLocal player,
            out Vector3 forward, out Vector3 right)
        {
            forward = Vector3.forward;
            right = Vector3.right;
            if (player == null) return;

            var instance = VehicleCameraCycle.Instance;
            bool inVehicle = player.AttachedToEntity is EntityVehicle;

            if (inVehicle && instance != null && instance.cameraModes != null
                && instance.currentModeIndex >= 0 && instance.currentModeIndex < instance.cameraModes.Count)
            {
                var activeMode = instance.cameraModes[instance.currentModeIndex];
                Quaternion rot = activeMode.computedRotation;
                // Flattened onto the horizontal plane. Looking straight down or up gives a
                // zero-length projection, and normalizing it yields the zero vector.
                forward = Vector3.ProjectOnPlane(rot * Vector3.forward, Vector3.up).normalized;
                right = Vector3.ProjectOnPlane(rot * Vector3.right, Vector3.up).normalized;
            }
            else
            {
                Transform camT = player.cameraTransform;
                if (camT != null)
                {
                    forward = Vector3.ProjectOnPlane(camT.forward, Vector3.up).normalized;
                    right = Vector3.ProjectOnPlane(camT.right, Vector3.up).normalized;
                }
            }
        }

        /// <summary>
        /// Any unlocked cursor counts as an open UI.
        /// </summary>
        private bool IsUIOpen()
        {
            return Cursor.lockState != CursorLockMode.Locked;
        }

        // Exposes the currently computed camera pose
        public void GetCameraPose(out Vector3 position, out Quaternion rotation)
        {
            // Returns a zero pose when no valid mode is active.
            if (cameraModes == null || cameraModes.Count == 0 || currentModeIndex < 0 || currentModeIndex >= cameraModes.Count)
            {
                position = Vector3.zero;
                rotation = Quaternion.identity;
                return;
            }
            var activeMode = cameraModes[currentModeIndex];
            position = activeMode.computedPosition;
            rotation = activeMode.computedRotation;
        }
    }

} // namespace WelbeNix
