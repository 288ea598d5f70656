/*
 * Drives GameHost from standard input until input ends or the user types quit. Each line is split
 * on spaces, and its first word picks an action. Key and mouse commands only set input state.
 * Frames steps the engine and then prints a one-line summary, while compass and icons run the UI
 * updates on demand. A bad or missing value ends only that line, with an error message.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using WelbeNix;

// Reads one command a line, as the game's input and console would deliver them, and steps the
// game's frames. See README.md for the commands.
GameHost host = GameHost.Start();
string line;
// ReadLine returns null at end of input, which ends the loop just as quit does.
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries lets repeated spaces pass. A line of only spaces becomes empty and is
    // skipped.
    string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    try
    {
        switch (w[0])
        {
            case "enter":
                // Mount returns false both for an occupied seat and for a number outside 0 to 1,
                // and either case prints this message.
                Console.WriteLine(host.Vehicle.Mount(host.Player, int.Parse(w[1])) ? "entered seat " + w[1] : "error: seat " + w[1] + " is not free");
                break;
            case "exit":
                host.Vehicle.Dismount(host.Player);
                Console.WriteLine("left the vehicle");
                break;
            case "key":
                // Key ignores case, so "key v" taps KeyCode.V.
                Input.TapKey(Key(w[1]));
                break;
            case "hold":
                Input.HoldKey(Key(w[1]));
                break;
            case "release":
                Input.ReleaseKey(Key(w[1]));
                break;
            case "mouse":
                // If the y value is missing, Mouse X is already set when the
                // IndexOutOfRangeException is caught.
                Input.SetAxis("Mouse X", Number(w[1]));
                Input.SetAxis("Mouse Y", Number(w[2]));
                break;
            case "scroll":
                Input.SetAxis("Mouse ScrollWheel", Number(w[1]));
                break;
            case "frames":
                host.Frames(int.Parse(w[1], CultureInfo.InvariantCulture));
                PrintState(host);
                break;
            case "console":
                // The rest of the line is joined again with single spaces. The returned lines are
                // not used here, because Output also prints each line.
                SingletonMonoBehaviour<SdtdConsole>.Instance.ExecuteSync(string.Join(" ", w.Skip(1)), null);
                break;
            case "compass":
                var (sprites, rotation) = host.UpdateCompass();
                foreach (UISprite s in sprites)
                    Console.WriteLine(F("compass sprite {0} x={1:F1}", s.spriteName, s.transform.localPosition.x));
                Console.WriteLine("compass_rotation=" + rotation);
                break;
            case "icons":
                int i = 0;
                foreach (Vector3? p in host.UpdateIcons())
                    Console.WriteLine("icon " + i++ + (p.HasValue ? F(" at ({0:F1}, {1:F1})", p.Value.x, p.Value.y) : " hidden"));
                break;
            case "save":
                // After the world is unloaded, the same World object is handed back, so its
                // entities and seats carry over.
                GameManager.Instance.SaveAndCleanupWorld();
                Console.WriteLine("world saved and unloaded; loading it again");
                GameManager.Instance.World = host.World;
                break;
            case "quit":
                return;
            default:
                Console.WriteLine("error: unknown command '" + w[0] + "'");
                break;
        }
    }
    catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException || ex is OverflowException)
    {
        Console.WriteLine("error: bad or missing value in '" + line.Trim() + "'");
    }
}

static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
// Invariant culture means "0.5" parses in every locale, while "0,5" gives a FormatException.
static float Number(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
static string F(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

// One line of what the player sees after the frames.
static void PrintState(GameHost host)
{
    // Instance can be null. The mode then prints as "none", as it also does outside a vehicle or
    // when the index is past the list.
    VehicleCameraCycle vcc = VehicleCameraCycle.Instance;
    bool inVehicle = host.Player.AttachedToEntity is EntityVehicle;
    string mode = vcc != null && inVehicle && vcc.currentModeIndex < vcc.cameraModes.Count
        ? vcc.cameraModes[vcc.currentModeIndex].modeType.ToString() : "none";
    Transform cam = host.Camera.transform;
    // If the camera has no CinematicFilterEffect, the filter prints as "none".
    Material filter = host.Camera.GetComponent<CinematicFilterEffect>()?.filterMaterial;
    // The first object with this name is taken. It counts as "on" only when it is active itself,
    // whatever the state of its parents.
    Transform crosshair = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "ZenvovanScopeCrosshair");
    Camera monitor = UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == "ZenvovanScopeMonitorCamera");
    Console.WriteLine(F("mode={0} pos={1} rot={2} fov={3:F1} filter={4} head={5} lamp={6} crosshair={7} locked={8} monitor={9}",
        mode, cam.position, cam.eulerAngles, host.Camera.fieldOfView, filter != null ? filter.name : "none",
        host.Head.enabled ? "shown" : "hidden", host.Flashlight.enabled ? "shown" : "hidden",
        crosshair != null && crosshair.gameObject.activeSelf ? "on" : "off", VehicleCameraCycle.InputLocked,
        monitor != null && monitor.enabled ? F("on pos={0} rot={1} fov={2:F1}", monitor.transform.position, monitor.transform.eulerAngles, monitor.fieldOfView) : "off"));
}
