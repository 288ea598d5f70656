/*
 * Resolves a KeyCode for a vehicle type and action name. It first calls, through reflection, a
 * static GetKey on a type found by name among the loaded assemblies, then reads a stored string
 * preference, and finally falls back to the caller's value. The type search runs once per process
 * and caches its result even when nothing is found. The method lookup is cached only once it
 * succeeds. Reflection and invocation exceptions are swallowed, so failures fall through to the
 * next source.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace WelbeNix
{
    /// <summary>
    /// Shared keybind reader for WelbeNix.
    ///
    /// Primary source: ZenvovanRoot.VehicleKeybinds.GetKey(vehType, playerId, actionId, fallback)
    ///
    /// Fallback:       PlayerPrefs ZenvovanKB_{vehType}_{action}
    ///   → for anything VehicleKeybinds can't serve, or if ZenvovanRoot isn't installed.
    /// </summary>
    public static class SafeBinds
    {
        private const string PREFIX = "ZenvovanKB_";

        /// <summary>
        /// The type field, the method field and this flag persist for the process. Nothing here
        /// resets the flag, so a matching type loaded after the first search is never picked up.
        /// </summary>
        private static Type cachedVehicleKeybindsType;
        private static MethodInfo cachedVehicleGetKeyMethod;
        private static bool vehicleKeybindsResolved;

        public static KeyCode GetKey(string vehType, string action, KeyCode fallback)
        {
            // A null or empty type becomes "veh", so the reflected call and the preference key
            // both get a non-empty segment.
            if (string.IsNullOrEmpty(vehType)) vehType = "veh";

            // A KeyCode or string from the reflected method wins even when it equals the fallback,
            // and preferences are then not read.
            if (TryGetFromVehicleKeybinds(vehType, action, fallback, out KeyCode value))
                return value;

            // For vehType "car" and action "horn" this builds "ZenvovanKB_car_horn".
            string prefsKey = PREFIX + vehType + "_" + action;
            string prefsVal = PlayerPrefs.GetString(prefsKey, "");
            // An empty stored string counts as unset.
            if (!string.IsNullOrEmpty(prefsVal))
                return ParseKeyCodeSafe(prefsVal, fallback);

            return fallback;
        }

        private static bool TryGetFromVehicleKeybinds(string vehType, string action, KeyCode fallback, out KeyCode result)
        {
            // Preset so that every false return leaves the fallback in place.
            result = fallback;
            try
            {
                Type t = ResolveVehicleKeybindsType();
                if (t == null) return false;
                MethodInfo m = ResolveVehicleGetKeyMethod(t);
                if (m == null) return false;
                // Static target, so the instance argument is null; -1 is passed for the int
                // parameter.
                object o = m.Invoke(null, new object[] { vehType, -1, action, fallback });
                if (o is KeyCode kc) { result = kc; return true; }
                // An unparsable string still counts as success and yields the fallback, so
                // preferences are skipped.
                if (o is string s) { result = ParseKeyCodeSafe(s, fallback); return true; }
            }
            catch { }
            return false;
        }

        private static Type ResolveVehicleKeybindsType()
        {
            if (vehicleKeybindsResolved) return cachedVehicleKeybindsType;
            // Set before searching, so a failed search is not repeated on later calls.
            vehicleKeybindsResolved = true;

            // Without an assembly-qualified name this only looks in the calling assembly and the
            // core library, hence the scan below. The first match in the scan wins.
            cachedVehicleKeybindsType = Type.GetType("ZenvovanRoot.VehicleKeybinds");
            if (cachedVehicleKeybindsType != null) return cachedVehicleKeybindsType;

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType("ZenvovanRoot.VehicleKeybinds", false);
                if (t != null) { cachedVehicleKeybindsType = t; break; }
            }
            return cachedVehicleKeybindsType;
        }

        private static MethodInfo ResolveVehicleGetKeyMethod(Type t)
        {
            // Null is not cached, so a missing method is looked up again on every call.
            if (cachedVehicleGetKeyMethod != null) return cachedVehicleGetKeyMethod;

            try
            {
                cachedVehicleGetKeyMethod = t.GetMethod(
                    "GetKey",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(string), typeof(int), typeof(string), typeof(KeyCode) },
                    null);
                if (cachedVehicleGetKeyMethod != null) return cachedVehicleGetKeyMethod;

                // Runs only when the exact lookup returned null. If that lookup throws, the catch
                // skips this scan.
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (!string.Equals(m.Name, "GetKey", StringComparison.Ordinal)) continue;
                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length == 4 &&
                        p[0].ParameterType == typeof(string) &&
                        p[1].ParameterType == typeof(int) &&
                        p[2].ParameterType == typeof(string) &&
                        p[3].ParameterType == typeof(KeyCode))
                    {
                        cachedVehicleGetKeyMethod = m;
                        break;
                    }
                }
            }
            catch { }
            return cachedVehicleGetKeyMethod;
        }

        private static KeyCode ParseKeyCodeSafe(string s, KeyCode fallback)
        {
            try
            {
                // " keycode.Space " trims to "keycode.Space", loses the prefix regardless of case
                // and parses case-insensitively to KeyCode.Space. Numeric text such as "32" also
                // parses as an enum value.
                s = s.Trim();
                if (s.StartsWith("KeyCode.", StringComparison.OrdinalIgnoreCase))
                    s = s.Substring("KeyCode.".Length);
                return Enum.TryParse(s, true, out KeyCode k) ? k : fallback;
            }
            catch { return fallback; }
        }
    }
}
