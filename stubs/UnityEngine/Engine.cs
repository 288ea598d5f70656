// Stand-in for the Unity engine's runtime: the frame step that the engine runs (EngineHost),
// Time, Input with KeyCode, Cursor, Screen, Physics against a ground height, PlayerPrefs in
// memory and Debug printing to standard output. The host sets input state and steps frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Runs one frame as the engine does: FixedUpdate, Update, then LateUpdate on every live,
        /// enabled behaviour in [DefaultExecutionOrder] order, then OnPreCull on the behaviours of
        /// each enabled camera.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour b in Object.live.OfType<MonoBehaviour>().OrderBy(ExecutionOrder).ToArray())
                {
                    if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy)
                        Send(b, message);
                }
            }
            foreach (Camera cam in Object.live.OfType<Camera>().ToArray())
            {
                if (cam.destroyed || !cam.enabled || !cam.gameObject.activeInHierarchy) continue;
                foreach (MonoBehaviour b in cam.gameObject.components.OfType<MonoBehaviour>().ToArray())
                    if (!b.destroyed && b.enabled) Send(b, "OnPreCull");
            }
        }

        /// <summary>Destroys every object and clears time and input, as a new engine start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.live.OfType<GameObject>().ToArray())
                Object.Destroy(go);
            Object.live.Clear();
            Time.Reset();
            Input.Reset();
            Cursor.lockState = CursorLockMode.None;
            Physics.groundHeight = null;
        }

        private static readonly Dictionary<Type, int> executionOrders = new Dictionary<Type, int>();

        private static int ExecutionOrder(MonoBehaviour b)
        {
            Type type = b.GetType();
            if (!executionOrders.TryGetValue(type, out int order))
                executionOrders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        // Calls a message method by name, private ones included, as the engine does; an exception
        // is logged and the frame goes on.
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = 0f;
            deltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }

    public static class Input
    {
        // Frames in which a key counts as held, and the frame of its press.
        private static readonly Dictionary<KeyCode, (int from, int until)> held = new Dictionary<KeyCode, (int, int)>();
        private static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<string, (float value, int frame)> axes = new Dictionary<string, (float, int)>();

        public static bool GetKey(KeyCode key) =>
            held.TryGetValue(key, out var h) && h.from <= Time.frameCount && Time.frameCount <= h.until;

        public static bool GetKeyDown(KeyCode key) => downFrame.TryGetValue(key, out int f) && f == Time.frameCount;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static float GetAxis(string axisName) =>
            axes.TryGetValue(axisName, out var a) && a.frame == Time.frameCount ? a.value : 0f;

        public static float GetAxisRaw(string axisName) => GetAxis(axisName);

        // Clears the axes and presses for the rest of this frame.
        public static void ResetInputAxes()
        {
            axes.Clear();
            downFrame.Clear();
        }

        // Host side: what the player does before the next frame.
        public static void TapKey(KeyCode key)
        {
            held[key] = (Time.frameCount + 1, Time.frameCount + 1);
            downFrame[key] = Time.frameCount + 1;
        }

        public static void HoldKey(KeyCode key)
        {
            held[key] = (Time.frameCount + 1, int.MaxValue);
            downFrame[key] = Time.frameCount + 1;
        }

        public static void ReleaseKey(KeyCode key) => held.Remove(key);

        public static void SetAxis(string axisName, float value) => axes[axisName] = (value, Time.frameCount + 1);

        internal static void Reset()
        {
            held.Clear();
            downFrame.Clear();
            axes.Clear();
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>Height of the flat ground that rays hit; null for none.</summary>
        public static float? groundHeight;

        // Only the ground is there to hit: a ray meets it when it points down and reaches it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            if (groundHeight == null || direction.y >= 0f || origin.y < groundHeight.Value) return false;
            float distance = (origin.y - groundHeight.Value) / -direction.normalized.y;
            if (distance > maxDistance) return false;
            hitInfo.point = origin + direction.normalized * distance;
            return true;
        }

        // No other geometry stands in the world here, so nothing blocks a line.
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => strings.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => strings[key] = value;
        public static void DeleteAll() => strings.Clear();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("WARN " + message);
        public static void LogError(object message) => Console.WriteLine("ERROR " + message);
        public static void LogException(Exception exception) => Console.WriteLine("EXCEPTION " + exception);
    }
}
