// Stand-in for the host game's own types that the mod reads: the game manager and world, the
// entities (players and vehicles with their seats), entity classes and dynamic properties, the
// player's camera and weapon scripts, game prefs, the platform's input actions, the mod API and
// a few helpers (Origin, Utils, EffectManager). Plain: it holds what the host sets up.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using InControl;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
}

public class GameManager
{
    public static GameManager Instance { get; set; }
    public static bool IsDedicatedServer { get; set; }

    public World World { get; set; }

    // Saving writes nothing here; the world is then unloaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveAndCleanupWorld()
    {
        World = null;
    }
}

public class World
{
    public readonly List<Entity> Entities = new List<Entity>();

    /// <summary>True on a client connected to another machine's server.</summary>
    public bool remote;

    public EntityPlayerLocal GetPrimaryPlayer() => Entities.OfType<EntityPlayerLocal>().FirstOrDefault(e => e != null);
    public Entity GetEntity(int _id) => Entities.FirstOrDefault(e => e != null && e.entityId == _id);
    public bool IsRemote() => remote;
}

public class EntityClass
{
    public string entityClassName;
    public DynamicProperties Properties = new DynamicProperties();
    public Vector3 NavObjectHeadOffset;
}

public class Entity : MonoBehaviour
{
    public int entityId;
    public EntityClass EntityClass;
    public float eyeHeight = 1.6f;

    public Entity AttachedToEntity { get; set; }

    public Vector3 GetPosition() => transform.position + Origin.position;
    public float GetEyeHeight() => eyeHeight;
}

public class EntityPlayer : Entity
{
}

public class EntityPlayerLocal : EntityPlayer
{
    public vp_FPCamera m_vp_FPCamera;
    /// <summary>The transform that the player's aim and shots follow.</summary>
    public Transform cameraTransform;
    public Camera playerCamera;
    public Camera finalCamera;
}

public class AttachedToEntitySlotInfo
{
    public Vector3 enterPosition;
}

public class EntityVehicle : Entity
{
    public Vehicle vehicle;
    private readonly Dictionary<int, Entity> riders = new Dictionary<int, Entity>();

    // Seats are the vehicle's property classes seat0, seat1, ...
    public int GetAttachMaxCount() => vehicle?.Properties.Classes.Dict.Keys.Count(k => k.StartsWith("seat")) ?? 0;
    public Entity GetAttached(int _slot) => riders.TryGetValue(_slot, out Entity e) ? e : null;

    public int FindAttachSlot(Entity _entity)
    {
        foreach (var kv in riders)
            if (kv.Value == _entity) return kv.Key;
        return -1;
    }

    // A seat's "position" property, in the vehicle's space.
    public AttachedToEntitySlotInfo GetAttachedToInfo(int _slot) => new AttachedToEntitySlotInfo
    {
        enterPosition = ParseVector(vehicle?.Properties.Classes["seat" + _slot]?.GetString("position"))
    };

    /// <summary>Seats a rider in a free seat, or moves it there from its current one.</summary>
    public bool Mount(Entity rider, int seat)
    {
        if (seat < 0 || seat >= GetAttachMaxCount() || GetAttached(seat) != null) return false;
        (rider.AttachedToEntity as EntityVehicle)?.Dismount(rider);
        riders[seat] = rider;
        rider.AttachedToEntity = this;
        // The rider rides along in the seat.
        rider.transform.SetParent(transform, false);
        rider.transform.localPosition = GetAttachedToInfo(seat).enterPosition;
        rider.transform.localRotation = Quaternion.identity;
        return true;
    }

    /// <summary>Lets a rider off beside the vehicle.</summary>
    public void Dismount(Entity rider)
    {
        int seat = FindAttachSlot(rider);
        if (seat < 0) return;
        riders.Remove(seat);
        rider.AttachedToEntity = null;
        rider.transform.SetParent(null, true);
        rider.transform.position = transform.TransformPoint(new Vector3(-2f, 0f, 0f));
    }

    private static Vector3 ParseVector(string text)
    {
        string[] p = (text ?? string.Empty).Split(',');
        if (p.Length < 3) return Vector3.zero;
        float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x);
        float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y);
        float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z);
        return new Vector3(x, y, z);
    }
}

public class Vehicle
{
    public EntityVehicle entity;
    public DynamicProperties Properties = new DynamicProperties();

    // The seat class's "pose" number, 0 when it has none.
    public int GetSeatPose(int _seatIndex)
    {
        string pose = Properties.Classes["seat" + _seatIndex]?.GetString("pose");
        return int.TryParse(pose, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : 0;
    }
}

public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    public readonly DictionarySave<string, DynamicProperties> Classes = new DictionarySave<string, DynamicProperties>();

    public string GetString(string _propName) => Values.TryGetValue(_propName, out string v) ? v : "";
}

/// <summary>A dictionary whose indexer gives null for a missing key.</summary>
public class DictionarySave<TKey, TValue> where TValue : class
{
    public readonly Dictionary<TKey, TValue> Dict = new Dictionary<TKey, TValue>();

    public TValue this[TKey _key]
    {
        get => Dict.TryGetValue(_key, out TValue v) ? v : null;
        set => Dict[_key] = value;
    }
}

// The game's own camera and weapon scripts. Each reads the local player of the loaded world
// every frame, so without a world or a player they fail: that is what the mod's guards prevent.
public class vp_FPCamera : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void LateUpdate()
    {
        GameManager.Instance.World.GetPrimaryPlayer().playerCamera = GetComponent<Camera>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void FixedUpdate()
    {
        GameManager.Instance.World.GetPrimaryPlayer().m_vp_FPCamera = this;
    }
}

public class vp_FPWeapon : MonoBehaviour
{
    // The held weapon points where the player aims.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void FixedUpdate()
    {
        Transform aim = GameManager.Instance.World.GetPrimaryPlayer().cameraTransform;
        transform.SetPositionAndRotation(aim.position, aim.rotation);
    }
}

public class LocalPlayerCamera : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnPreCull()
    {
        GameManager.Instance.World.GetPrimaryPlayer().finalCamera = GetComponent<Camera>();
    }
}

public class PlayerActionsVehicle
{
    public PlayerAction ToggleTurnMode { get; } = new PlayerAction();
}

public class PlayerActionsLocal
{
    public PlayerAction CameraChange { get; } = new PlayerAction();
    public PlayerActionsVehicle VehicleActions { get; } = new PlayerActionsVehicle();
}

namespace Platform
{
    public class PlayerInputManager
    {
        public PlayerActionsLocal PrimaryPlayer { get; set; } = new PlayerActionsLocal();
    }

    public interface IPlatform
    {
        PlayerInputManager Input { get; }
    }

    public class LocalPlatform : IPlatform
    {
        public PlayerInputManager Input { get; } = new PlayerInputManager();
    }

    public static class PlatformManager
    {
        public static IPlatform NativePlatform { get; } = new LocalPlatform();
    }
}

public enum EnumGamePrefs
{
    PlayerName,
    InvertMouse,
    InvertControllerVerticalLook
}

public static class GamePrefs
{
    private static readonly Dictionary<EnumGamePrefs, bool> bools = new Dictionary<EnumGamePrefs, bool>();

    public static bool GetBool(EnumGamePrefs _eProperty) => bools.TryGetValue(_eProperty, out bool v) && v;
    public static void SetBool(EnumGamePrefs _eProperty, bool _value) => bools[_eProperty] = _value;
}

/// <summary>Where the rendered world's origin lies in world space.</summary>
public static class Origin
{
    public static Vector3 position;
}

public static class Utils
{
    public static float FastClamp(float _v, float _min, float _max) => _v < _min ? _min : (_v > _max ? _max : _v);
}

public enum PassiveEffects
{
    None,
    TreasureRadius
}

public static class EffectManager
{
    // No buffs or items change a value here, so it comes back as given.
    public static float GetValue(PassiveEffects _passiveEffect, object _originalItemValue, float _originalValue, Entity _entity) => _originalValue;
}

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>
{
    public static T Instance { get; private set; }

    protected void Awake() => Instance = (T)this;

    protected void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}
