// Stand-in for the host game's UI: XUi and its controllers (the compass window and the on-screen
// icons), the navigation objects they show with their compass and screen settings, and the sprite
// types of its UI toolkit (UISprite, UIBasicSprite, INGUIAtlas). Plain: it holds what the host
// sets up, and the game's own icon placement is only what the mod leaves to it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface INGUIAtlas
{
    string name { get; }
}

public class UIAtlas : INGUIAtlas
{
    public UIAtlas(string name) { this.name = name; }
    public string name { get; }
}

public class UIBasicSprite : MonoBehaviour
{
    public enum Flip
    {
        Nothing,
        Horizontally,
        Vertically,
        Both
    }

    public INGUIAtlas atlas;
    public string spriteName;
    public int depth;
    public Color color = Color.white;
    public Flip flip;
    public int width;
    public int height;

    public void SetDimensions(int _width, int _height)
    {
        width = _width;
        height = _height;
    }
}

public class UISprite : UIBasicSprite
{
}

public class XUi
{
    private readonly Dictionary<string, INGUIAtlas> atlases = new Dictionary<string, INGUIAtlas>();

    public INGUIAtlas GetAtlasByName(string _atlasName, string _spriteName)
    {
        if (!atlases.TryGetValue(_atlasName, out INGUIAtlas atlas))
            atlases[_atlasName] = atlas = new UIAtlas(_atlasName);
        return atlas;
    }

    // XUi lays out a canvas 1080 units high around the screen's centre.
    public Vector3 TranslateScreenVectorToXuiVector(Vector3 _screenPos)
    {
        float scale = 1080f / Screen.height;
        return new Vector3((_screenPos.x - Screen.width * 0.5f) * scale, (_screenPos.y - Screen.height * 0.5f) * scale, _screenPos.z);
    }
}

public class XUiView
{
    public Vector2 Size;
}

public class XUiController
{
    public XUi xui;
    public XUiView ViewComponent = new XUiView();

    // No binding of the game's is served here: the value is left as it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool GetBindingValue(ref string _value, string _bindingName)
    {
        return false;
    }
}

public class XUiC_CompassWindow : XUiController
{
    public EntityPlayerLocal localPlayer;
    public List<UISprite> waypointSpriteList = new List<UISprite>();

    // The game's own placement of the compass icons; the mod's prefix takes its place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void updateNavObjects(EntityPlayerLocal localPlayer, ref int waypointSpriteIndex)
    {
    }
}

public class XUiC_OnScreenIcons : XUiController
{
    public List<OnScreenIcon> screenIconList = new List<OnScreenIcon>();

    public class OnScreenIcon
    {
        public Transform Transform;
        public NavObjectScreenSettings ScreenSettings;
        public NavObject NavObject;
        public XUiC_OnScreenIcons Owner;
        public bool ReadyForUnload;

        // The game's own placement: projected through the main camera, hidden behind it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(Vector3 offset, Vector3 playerPosition, Vector3 cameraForward, XUi xui, ref int depth)
        {
            Camera cam = Camera.main;
            if (cam == null || Transform == null || NavObject == null) return;
            Vector3 vp = cam.WorldToViewportPoint(NavObject.GetPosition() + ScreenSettings.Offset);
            if (vp.z <= 0f)
            {
                Transform.localPosition = NavObject.InvalidPos;
                return;
            }
            Vector3 p = xui.TranslateScreenVectorToXuiVector(new Vector3(vp.x * Screen.width, vp.y * Screen.height, 0f));
            Transform.localPosition = new Vector3(p.x, p.y, 0f);
        }
    }
}

public class NavObjectManager
{
    public static NavObjectManager Instance { get; set; } = new NavObjectManager();

    public List<NavObject> NavObjectList = new List<NavObject>();
}

public class NavObjectCompassSettings
{
    public class HotZoneSettings
    {
        public enum HotZoneTypes
        {
            None,
            Treasure,
            Custom
        }

        public HotZoneTypes HotZoneType;
        public float CustomDistance;
        public string SpriteName;
        public Color Color = Color.white;
    }

    public string SpriteName;
    public Color Color = Color.white;
    public float MinDistance;
    /// <summary>-1 for no limit.</summary>
    public float MaxDistance = -1f;
    public int DepthOffset;
    public HotZoneSettings HotZone;
    public bool ShowVerticalCompassIcons;
    public float ShowUpOffset;
    public float ShowDownOffset;
    public string UpSpriteName;
    public string DownSpriteName;
    public bool IconClamped;
    public bool HasPulse;
    /// <summary>-1 turns fading off.</summary>
    public float MinFadePercent = -1f;
}

public class NavObjectScreenSettings
{
    public enum ShowTextTypes
    {
        None,
        Distance,
        Name
    }

    public Vector3 Offset;
    public bool UseHeadOffset;
    public bool ShowOffScreen;
    public ShowTextTypes ShowTextType;
}

public class NavObject
{
    public enum TrackTypes
    {
        None,
        Position,
        Entity
    }

    /// <summary>Where hidden icons are parked, far off any screen.</summary>
    public static Vector3 InvalidPos = new Vector3(-99999f, -99999f, -99999f);

    public TrackTypes TrackType = TrackTypes.Position;
    public Vector3 TrackedPosition;
    public Entity TrackedEntity;
    public NavObjectCompassSettings CurrentCompassSettings;
    public bool hiddenOnCompass;
    public bool IsActive = true;
    public bool UseOverrideColor;
    public Color OverrideColor;
    public float ExtraData;

    public bool IsValid() => TrackType != TrackTypes.Entity || TrackedEntity != null;

    // In the rendered world's space, as the cameras see it.
    public Vector3 GetPosition() =>
        (TrackType == TrackTypes.Entity && TrackedEntity != null ? TrackedEntity.GetPosition() : TrackedPosition) - Origin.position;

    public float GetMaxDistance(NavObjectCompassSettings _settings, EntityPlayerLocal _player) => _settings.MaxDistance;
    public string GetSpriteName(NavObjectCompassSettings _settings) => _settings.SpriteName;

    // Icons shrink to half size toward the far limit.
    public float GetCompassIconScale(float _distance)
    {
        float max = CurrentCompassSettings?.MaxDistance ?? -1f;
        return max <= 0f ? 1f : 1f - 0.5f * Mathf.Clamp01(_distance / max);
    }
}
