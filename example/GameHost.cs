/*
 * Sets up a test world for the mod and runs it. Start resets the engine, installs the game
 * manager, the input actions, a connection manager in server mode and a console, and initialises
 * the mod. It then calls LoadWorld, which builds a local player with a camera, a vehicle with two
 * seats, its camera nodes and a screen, three waypoints, a compass window and one on-screen icon
 * per waypoint. LoadWorld hands the world to GameManager.Instance only as its last step. Frames
 * steps the engine, and UpdateCompass and UpdateIcons run the game's UI updates and report what
 * they place.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WelbeNix;

/// <summary>
/// Plays the game's part around the mod: loads it as the game does, sets up a world with a local
/// player, one vehicle, waypoints, the compass window and the on-screen icons, and steps frames.
/// </summary>
public class GameHost
{
    public World World;
    public EntityPlayerLocal Player;
    public Camera Camera;
    public EntityVehicle Vehicle;
    public SkinnedMeshRenderer Head;
    public MeshRenderer Flashlight;
    public Renderer Screen;
    public XUi Xui = new XUi();
    public XUiC_CompassWindow Compass;
    public XUiC_OnScreenIcons Icons;

    public static GameHost Start()
    {
        EngineHost.Reset();
        Cursor.lockState = CursorLockMode.Locked;
        GameManager.Instance = new GameManager();
        Platform.PlatformManager.NativePlatform.Input.PrimaryPlayer = new PlayerActionsLocal();
        // IsServer is set to true, so this process plays the server side.
        new GameObject("ConnectionManager").AddComponent<ConnectionManager>().IsServer = true;
        // Program reaches the console through SingletonMonoBehaviour<SdtdConsole>.Instance, so
        // this object must exist before any command line is read.
        new GameObject("SdtdConsole").AddComponent<SdtdConsole>();
        // The game loads its mods before any world exists.
        new VehicleCameraCycleMod().InitMod(new Mod());
        var host = new GameHost();
        host.LoadWorld();
        return host;
    }

    public void LoadWorld()
    {
        World = new World();
        // NewEntity adds the player to World.Entities, which is where GetPrimaryPlayer finds it.
        Player = NewEntity<EntityPlayerLocal>("Player", 1, "playerMale");
        Head = Child("Head", Player.transform, new Vector3(0f, 1.6f, 0f)).gameObject.AddComponent<SkinnedMeshRenderer>();
        Flashlight = Child("Flashlight", Player.transform, new Vector3(0.2f, 1.3f, 0.2f)).gameObject.AddComponent<MeshRenderer>();
        // The camera object is not parented to the player. It is placed 1.6 above the player's
        // position of (0, 0, -10), which matches the default eye height.
        var camObject = new GameObject("PlayerCamera");
        camObject.transform.position = new Vector3(0f, 1.6f, -10f);
        Camera = camObject.AddComponent<Camera>();
        Player.m_vp_FPCamera = camObject.AddComponent<vp_FPCamera>();
        camObject.AddComponent<LocalPlayerCamera>();
        Player.cameraTransform = camObject.transform;
        Player.playerCamera = Camera;
        Player.transform.position = new Vector3(0f, 0f, -10f);

        // Id 100 keeps the vehicle apart from the player's id 1 when entities are looked up with
        // GetEntity.
        Vehicle = NewEntity<EntityVehicle>("vehicleTruck", 100, "vehicleTruck");
        // This setting goes on the entity class's properties, not on the Vehicle's. It names the
        // camera360seat1 node created below.
        Vehicle.EntityClass.Properties.Values["VW_Seat1"] = "SeatCamera=camera360seat1;YawMin=-90;YawMax=90";
        var v = new Vehicle { entity = Vehicle };
        Vehicle.vehicle = v;
        v.Properties.Values["VehicleCameraModel"] = "true";
        v.Properties.Values["VehicleCameraSeat"] = "true";
        v.Properties.Values["VehicleCameraScope"] = "true";
        // GetAttachMaxCount counts the property classes whose names start with "seat", so this
        // vehicle has seats 0 and 1. A seat's "position" is where Mount puts the rider: seat 1
        // puts the player at local (-0.4, 1, 0.2).
        v.Properties.Classes["seat0"] = Props(("position", "0.4,1,0.2"), ("rotation", "0,0,0"));
        v.Properties.Classes["seat1"] = Props(("position", "-0.4,1,0.2"));
        v.Properties.Classes["CameraChase"] = Props(("VehicleCameraCustom", "0,2.5,-6"));
        v.Properties.Classes["CameraHood"] = Props(("VehicleCameraCustom", "0,1.8,1.5"), ("CameraXMLMode", "180"), ("CameraXMLRotation", "10,0,0"));
        // The name ScopeMonitorGunner does not start with "seat", so this class does not add a
        // seat.
        v.Properties.Classes["ScopeMonitorGunner"] = Props(("seatIndex", "1"));
        // All the named camera nodes and the screen hang under this Model child, not directly
        // under the vehicle.
        Transform model = Child("Model", Vehicle.transform, Vector3.zero);
        Child("camera180", model, new Vector3(0f, 2f, -4f));
        Child("camera360", model, new Vector3(0f, 3f, -5f));
        Child("camera360seat1", model, new Vector3(0f, 2.2f, 0f));
        Child("camera", model, new Vector3(0f, 2f, -8f));
        // The mod rolls a scope node by 180 degrees to look through it, so models carry it upside down.
        Child("camerascope", model, new Vector3(0f, 2.5f, 1f)).localRotation = Quaternion.Euler(0f, 0f, 180f);
        // CreatePrimitive gives the quad a renderer with a material. Its texture is cleared and
        // its colour set to grey.
        GameObject screen = GameObject.CreatePrimitive(PrimitiveType.Quad);
        screen.name = "camerascreen";
        screen.transform.SetParent(model, false);
        screen.transform.localPosition = new Vector3(0f, 1.3f, 0.8f);
        Screen = screen.GetComponent<Renderer>();
        Screen.sharedMaterial.SetTexture("_MainTex", null);
        Screen.sharedMaterial.SetColor("_Color", Color.grey);

        // Waypoints ahead to the right, to the left and behind the vehicle.
        NavObjectManager.Instance.NavObjectList.Clear();
        // Only the first waypoint is unclamped. The clamped flag also becomes the icon's
        // ShowOffScreen setting below.
        AddWaypoint(new Vector3(20f, 0f, 50f), false);
        AddWaypoint(new Vector3(-30f, 0f, 10f), true);
        AddWaypoint(new Vector3(0f, 0f, -40f), true);

        Compass = new XUiC_CompassWindow { xui = Xui, localPlayer = Player };
        Compass.ViewComponent.Size = new Vector2(400f, 30f);
        // Six sprites are made in advance. UpdateCompass returns only as many of them as the
        // update reports it used.
        for (int i = 0; i < 6; i++)
            Compass.waypointSpriteList.Add(new GameObject("waypoint" + i).AddComponent<UISprite>());
        Icons = new XUiC_OnScreenIcons { xui = Xui };
        // One icon is made per NavObject, in list order, so Program's icon i stands for waypoint
        // i.
        foreach (NavObject nav in NavObjectManager.Instance.NavObjectList)
        {
            Icons.screenIconList.Add(new XUiC_OnScreenIcons.OnScreenIcon
            {
                Transform = new GameObject("icon").transform,
                NavObject = nav,
                Owner = Icons,
                ScreenSettings = new NavObjectScreenSettings { Offset = new Vector3(0f, 1f, 0f), ShowOffScreen = nav.CurrentCompassSettings.IconClamped }
            });
        }
        // The camera scripts on the player camera read
        // GameManager.Instance.World.GetPrimaryPlayer(). The world is published only after the
        // player is in its entity list.
        GameManager.Instance.World = World;
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            EngineHost.Frame();
    }

    /// <summary>The compass window's update: places its sprites and reads its rotation binding.</summary>
    public (List<UISprite> sprites, string rotation) UpdateCompass()
    {
        // The update advances used through the ref argument, starting from 0. If it reports 3, the
        // list returned is waypoint0 to waypoint2.
        int used = 0;
        Compass.updateNavObjects(Player, ref used);
        // Rotation stays null unless the binding call writes it, and Program then prints nothing
        // after "compass_rotation=".
        string rotation = null;
        Compass.GetBindingValue(ref rotation, "compass_rotation");
        return (Compass.waypointSpriteList.Take(used).ToList(), rotation);
    }

    /// <summary>Updates each on-screen icon; gives its XUi position, or null when hidden.</summary>
    public List<Vector3?> UpdateIcons() => Icons.screenIconList.ToArray().Select(UpdateIcon).ToList();

    public Vector3? UpdateIcon(XUiC_OnScreenIcons.OnScreenIcon icon)
    {
        int depth = 0;
        // The offset passed is zero. The player position includes Origin.position through
        // Entity.GetPosition.
        icon.Update(Vector3.zero, Player.GetPosition(), Camera.transform.forward, Xui, ref depth);
        // An icon parked at NavObject.InvalidPos counts as hidden and is returned as null.
        return icon.Transform.localPosition == NavObject.InvalidPos ? (Vector3?)null : icon.Transform.localPosition;
    }

    /// <summary>
    /// The entity is added to World.Entities, so this must run after World has been created.
    /// </summary>
    private T NewEntity<T>(string name, int id, string className) where T : Entity
    {
        T e = new GameObject(name).AddComponent<T>();
        e.entityId = id;
        e.EntityClass = new EntityClass { entityClassName = className };
        World.Entities.Add(e);
        return e;
    }

    /// <summary>
    /// The TrackType is left at its default of Position, so the icon follows TrackedPosition rather
    /// than an entity.
    /// </summary>
    private void AddWaypoint(Vector3 position, bool clamped)
    {
        NavObjectManager.Instance.NavObjectList.Add(new NavObject
        {
            TrackedPosition = position,
            CurrentCompassSettings = new NavObjectCompassSettings { SpriteName = "waypoint", IconClamped = clamped }
        });
    }

    /// <summary>
    /// SetParent with false keeps local values, so localPosition is measured from the parent.
    /// </summary>
    private static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    /// <summary>
    /// If a key appears twice, the later value overwrites the earlier one.
    /// </summary>
    private static DynamicProperties Props(params (string key, string value)[] values)
    {
        var p = new DynamicProperties();
        foreach (var (key, value) in values)
            p.Values[key] = value;
        return p;
    }
}
