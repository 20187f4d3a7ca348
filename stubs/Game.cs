// Stand-in for the game: its world, player, portals, maps, HUD and input, and a world set-up for the host.
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The host's part: a character logs in to a world, respawns, and the test state resets.</summary>
public static class World
{
    public static void Login(string file, string character, string worldName, long uid, Vector3 spawn)
    {
        var root = new GameObject("World");
        root.AddComponent<Game>().m_profile = new PlayerProfile(file, character);
        ZNet net = root.AddComponent<ZNet>();
        net.m_worldName = worldName;
        net.m_worldUID = uid;
        root.AddComponent<EnvMan>();
        root.AddComponent<MessageHud>();
        root.AddComponent<Chat>();
        var map = new GameObject("Minimap");
        map.transform.SetParent(root.transform, false);
        map.AddComponent<Minimap>();
        Spawn(spawn);
    }

    /// <summary>A new local player in the world, the old one gone.</summary>
    public static void Spawn(Vector3 at)
    {
        if (Player.m_localPlayer) Object.Destroy(Player.m_localPlayer.gameObject);
        var go = new GameObject("Player");
        go.transform.SetParent(Game.instance.transform, false);
        go.transform.position = at;
        Player.m_localPlayer = go.AddComponent<Player>();
    }

    public static void SkipDays(int days) => ZNet.instance.m_netTime += days * (double)EnvMan.instance.m_dayLengthSec;

    public static void Reset()
    {
        Engine.Reset();
        Console.m_visible = TextInput.m_visible = Menu.m_visible = false;
        ZInput._frame = -1;
    }
}

public class PlayerProfile
{
    readonly string _filename, _name;

    public PlayerProfile(string filename, string name) { _filename = filename; _name = name; }

    public string GetFilename() => _filename;
    public string GetName() => _name;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_profile;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_profile;

    /// <summary>Logout: the world and everything in it go away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => Destroy(gameObject);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName;
    public long m_worldUID;
    public double m_netTime;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => m_netTime += Time.deltaTime;

    public string GetWorldName() => m_worldName;
    public long GetWorldUID() => m_worldUID;
    public double GetTimeSeconds() => m_netTime;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

public class Character : MonoBehaviour
{
    /// <summary>Dungeons stand this high above the ground.</summary>
    public const float DungeonHeight = 5000f;

    public static bool InInterior(Vector3 position) => position.y >= DungeonHeight;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public bool m_intro;
    bool _dead;
    int _teleportFrames = -1;
    Vector3 _teleportTarget;

    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>A teleport lasts one whole frame; the player stands at the target from the next.</summary>
    void Update()
    {
        if (_teleportFrames >= 0 && ++_teleportFrames > 1)
        {
            _teleportFrames = -1;
            transform.position = _teleportTarget;
        }
    }

    public bool IsDead() => _dead;
    public bool InIntro() => m_intro;
    public bool IsTeleporting() => _teleportFrames >= 0;

    /// <summary>Refused while a teleport is already under way.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos)
    {
        if (IsTeleporting()) return false;
        _teleportFrames = 0;
        _teleportTarget = pos;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => _dead = true;

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);
}

public class TeleportWorld : MonoBehaviour
{
    public Vector3 m_target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Teleport(Player player) => player.TeleportTo(m_target);
}

/// <summary>The minimap and the big map: two images over a 2048 texture, the big one under its own root.</summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public RawImage m_mapImageSmall, m_mapImageLarge;
    public GameObject m_largeRoot;
    public bool m_namingPin;

    void Awake()
    {
        instance = this;
        m_mapImageSmall = Image(transform, "small", 200f, 200f);
        m_largeRoot = new GameObject("large", typeof(RectTransform));
        m_largeRoot.transform.SetParent(transform, false);
        m_mapImageLarge = Image(m_largeRoot.transform, "map", 1000f, 800f);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    static RawImage Image(Transform parent, string name, float width, float height)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
        return go.AddComponent<RawImage>();
    }

    public static bool InTextInput() => instance && instance.m_namingPin;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageCenterText;

    void Awake()
    {
        instance = this;
        var go = new GameObject("center", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        m_messageCenterText = go.AddComponent<TextMeshProUGUI>();
        m_messageCenterText.font = new TMP_FontAsset();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The type is ignored here, and the text is only written to standard output after "[HUD]". The
    /// game's HUD shows the message on screen, placed according to the type.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine("[HUD] " + text);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focused;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

/// <summary>Keys the host presses: a main key goes down for one frame with its modifiers held.</summary>
public static class ZInput
{
    static KeyCode[] _keys = new KeyCode[0];
    internal static int _frame = -1;

    public static void Press(KeyCode key, params KeyCode[] held)
    {
        _keys = new[] { key }.Concat(held).ToArray();
        _frame = Engine.Frames + 1;
    }

    /// <summary>
    /// Unlike the game's input, which reads the real devices, these answer only for the keys last
    /// given to Press, and only on the frame after that call. GetKeyDown checks just the main key,
    /// while GetKey also checks the held modifiers.
    /// </summary>
    public static bool GetKeyDown(KeyCode key) => _frame == Engine.Frames && _keys[0] == key;
    public static bool GetKey(KeyCode key) => _frame == Engine.Frames && _keys.Contains(key);
}
