/*
 * Installs Harmony patches once per process and keeps a hidden, scene-persistent object carrying a
 * VehicleCameraCycle component. When that component is missing and a world exists, a prefix on the
 * camera's per-frame Update recreates it. The file also holds data classes for shader settings and
 * per-mode camera state, extension methods that read per-vehicle property flags, and prefixes that
 * skip several camera and weapon update methods when no world or primary player exists.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace WelbeNix
{
    public class VehicleCameraCycleMod : IModApi
    {
        private static Harmony harmony;
        /// <summary>
        /// Checks run in order: no manager on a dedicated server, none before a world exists, and
        /// no duplicate once an instance is present. This is called every camera Update, so the
        /// early returns keep it cheap.
        /// </summary>
        internal static void EnsureManagerExists()
        {
            if (GameManager.IsDedicatedServer) return;
            if (GameManager.Instance == null || GameManager.Instance.World == null) return;
            if (VehicleCameraCycle.Instance != null) return;

            GameObject managerObj = new GameObject("VehicleCameraCycleManager");
            // HideAndDontSave keeps the object out of the hierarchy and out of saves, and
            // DontDestroyOnLoad lets it survive scene changes.
            managerObj.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(managerObj);
            managerObj.AddComponent<VehicleCameraCycle>();
            Debug.Log("[WelbeNix] VehicleCameraCycle manager recreated lazily.");
        }
        /// <summary>
        /// A static Harmony field means PatchAll runs once even if this is called again. At startup
        /// the world usually does not exist yet, so EnsureManagerExists returns early and the
        /// Update prefix creates the manager later.
        /// </summary>
        public void InitMod(Mod mod)
        {
            if (GameManager.IsDedicatedServer) return;
            if (VehicleCameraCycle.Instance != null) return;

            if (harmony == null)
            {
                harmony = new Harmony("com.welbenix.vehiclecameracycle");
                harmony.PatchAll();
            }

            EnsureManagerExists();

            Debug.Log("[VehicleCameraCycleMod] Mod initialized.");
        }
    }

    public class CameraShaderConfig
    {
        public string id;
        public string BundlePath;
        public string MaterialName;
        public bool active;
    }

    public class VehicleCameraMode
    {
        public VehicleCameraModeType modeType;

        public Vector3 computedPosition;
        public Quaternion computedRotation;

        public Transform sourceTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public float offsetYaw;
        public float offsetPitch;

        /// <summary>
        /// Yaw and pitch limits default to -180..180 and -60..35 degrees.
        /// </summary>
        public float seatSmoothing = 3f;
        public float zoomDistance = 0f;
        public float fov = 0f;
        public float yawMin = -180f;
        public float yawMax = 180f;
        public float pitchMin = -60f;
        public float pitchMax = 35f;
        public float zoomMin = -1f;
        public float zoomMax = -1f;

        public bool applyFilter;
        public bool isSeatLocked;
    }

    public static class VehicleExtensions
    {
        public static bool HasVehicleCameraModelEnabled(this Vehicle veh)
        {
            // Only the trimmed text "true", in any letter case, enables the flag. "yes", "1", a
            // missing value or a missing vehicle all give false.
            if (veh == null || veh.Properties == null) return false;
            const string KEY = "VehicleCameraModel";
            string val = veh.Properties.GetString(KEY);
            return string.Equals(val?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasVehicleCameraSeatEnabled(this Vehicle veh)
        {
            if (veh == null || veh.Properties == null) return false;
            const string KEY = "VehicleCameraSeat";
            string val = veh.Properties.GetString(KEY);
            return string.Equals(val?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasVehicleCameraScopeEnabled(this Vehicle veh)
        {
            // Unlike the model and seat flags, this one defaults to enabled. A null vehicle,
            // missing properties or an empty value give true, and only an explicit value other
            // than "true" disables it.
            if (veh == null || veh.Properties == null) return true;
            const string KEY = "VehicleCameraScope";
            string val = veh.Properties.GetString(KEY);
            if (string.IsNullOrEmpty(val)) return true;
            return string.Equals(val.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class CameraRuntimeGuards
    {
        internal static bool HasActiveWorldAndPlayer()
        {
            if (GameManager.Instance == null || GameManager.Instance.World == null) return false;
            return GameManager.Instance.World.GetPrimaryPlayer() != null;
        }
    }

    [HarmonyPatch(typeof(vp_FPCamera), "Update")]
    public static class vp_FPCamera_Update_Patch
    {
        /// <summary>
        /// Always returns true, so the original Update still runs. The prefix only ensures the
        /// manager exists.
        /// </summary>
        private static bool Prefix()
        {
            VehicleCameraCycleMod.EnsureManagerExists();
            return true;
        }
    }

    [HarmonyPatch(typeof(vp_FPCamera), "LateUpdate")]
    public static class vp_FPCamera_LateUpdate_Patch
    {
        private static bool Prefix()
        {
            // Returning false skips the original LateUpdate whenever there is no world or primary
            // player. The FixedUpdate and OnPreCull prefixes below apply the same guard.
            if (!CameraRuntimeGuards.HasActiveWorldAndPlayer()) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(vp_FPCamera), "FixedUpdate")]
    public static class vp_FPCamera_FixedUpdate_Patch
    {
        private static bool Prefix()
        {
            if (!CameraRuntimeGuards.HasActiveWorldAndPlayer()) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(vp_FPWeapon), "FixedUpdate")]
    public static class vp_FPWeapon_FixedUpdate_Patch
    {
        private static bool Prefix()
        {
            if (!CameraRuntimeGuards.HasActiveWorldAndPlayer()) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(LocalPlayerCamera), "OnPreCull")]
    public static class LocalPlayerCamera_OnPreCull_Patch
    {
        private static bool Prefix()
        {
            if (!CameraRuntimeGuards.HasActiveWorldAndPlayer()) return false;
            return true;
        }
    }
}
