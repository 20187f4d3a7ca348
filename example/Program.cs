// The host's part: loads the plug-in as BepInEx would and plays the game from commands on standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using OdinsThread;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    const float FrameSeconds = 0.1f, WalkSpeed = 5f;

    static void Main()
    {
        // AddComponent runs the plug-in's Awake right away, before any command is read, so the
        // plug-in starts with no world, no player and no map; the manager object lives until
        // Engine.Quit destroys everything.
        Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            // Runs of spaces collapse, so "walk  10   20" still gives three words; the word count
            // is part of the command key below.
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) continue;
            // Any exception from a command is printed with the command's text, and the loop reads
            // the next line. Examples are a number that won't parse, an unknown command, or a null
            // player or map before login.
            try
            {
                if (a[0] == "quit") break;
                Run(plugin, a, line);
            }
            catch (Exception e)
            {
                System.Console.WriteLine($"? {line.Trim()}: {e.Message}");
            }
        }
        // Reached on "quit" or at end of input; lets live components handle OnApplicationQuit,
        // then destroys every object and zeroes the clock.
        Engine.Quit();
    }

    static void Run(Plugin plugin, string[] a, string line)
    {
        // Null before login and after logout. The player is a child of the Game object, so it goes
        // with it, and commands that use it then throw.
        Player player = Player.m_localPlayer;
        // Dispatches on the command word and its word count, e.g. "walk 10 20" becomes "walk/3"; a
        // known word with the wrong count falls through to default and is rejected.
        switch (a[0] + "/" + a.Length)
        {
            // The first argument serves as both profile file and character name; spawns at the
            // origin, e.g. "login Ragnar Midgard 42".
            case "login/4": World.Login(a[1], a[1], a[2], long.Parse(a[3]), new Vector3(0f, 0f, 0f)); break;
            case "walk/3":
                Vector3 to = At(a[1], "0", a[2]);
                // Each frame moves at most WalkSpeed * FrameSeconds = 0.5 units, with step as the
                // fraction of the remaining gap, capped at 1 so the last frame lands exactly.
                // Going from (0,0,0) to (2,0,0) gives steps 0.25, 1/3, 0.5 and 1, which is four
                // frames. The target's y is 0, so height is walked down too.
                for (Vector3 d = to - player.transform.position; d.magnitude > 0.001f; d = to - player.transform.position)
                {
                    float step = Math.Min(1f, WalkSpeed * FrameSeconds / d.magnitude);
                    Vector3 p = player.transform.position;
                    player.transform.position = new Vector3(p.x + d.x * step, p.y + d.y * step, p.z + d.z * step);
                    Engine.Frame(FrameSeconds);
                }
                // Every step above already ran its own frame, so the shared trailing frame is
                // skipped.
                return;
            case "goto/4": player.transform.position = At(a[1], a[2], a[3]); break;
            // The trailing frame leaves the player still teleporting; Player.Update moves them on
            // the frame after, so the next frame-running command sees them at the target.
            case "teleport/3": Say(player.TeleportTo(At(a[1], "0", a[2])) ? "teleporting" : "teleport refused"); break;
            case "portal/3":
                // The portal exists only for this call. It is destroyed before any frame runs, so
                // no Update ever sees it.
                var gate = new GameObject("Portal").AddComponent<TeleportWorld>();
                gate.m_target = At(a[1], "0", a[2]);
                Say(gate.Teleport(player) ? "through the portal" : "portal refused");
                UnityEngine.Object.Destroy(gate.gameObject);
                break;
            case "die/1": player.OnDeath(); break;
            case "respawn/3": World.Spawn(At(a[1], "0", a[2])); break;
            // Seconds become frames; Frames runs whole frames while i < count, so "wait 0.25"
            // (2.5) runs three frames. Returns without the trailing frame.
            case "wait/2": Frames(float.Parse(a[1], CultureInfo.InvariantCulture) / FrameSeconds); return;
            // Adds whole day lengths to the network time at once; the trailing frame then adds 0.1
            // s more.
            case "days/2": World.SkipDays(int.Parse(a[1])); break;
            case "typing/2":
                // Exactly the named input is set and all others cleared, so any other word, e.g.
                // "none", clears them all; throws before login, when Chat and Minimap have no
                // instance.
                Chat.instance.m_focused = a[1] == "chat";
                global::Console.m_visible = a[1] == "console";
                TextInput.m_visible = a[1] == "text";
                Minimap.instance.m_namingPin = a[1] == "pin";
                Menu.m_visible = a[1] == "menu";
                break;
            // The id is "Section.Key"; the text is parsed to the entry's type, and an unbound id
            // throws KeyNotFoundException.
            case "set/3": plugin.Config.Set(a[1], a[2]); break;
            case "view/5":
                Minimap map = Minimap.instance;
                RawImage image = a[1] == "small" ? map.m_mapImageSmall : a[1] == "large" ? map.m_mapImageLarge : throw new ArgumentException("small or large");
                // The m_textureSize / 2 is integer division, exact for the even size 2048, giving
                // half = 1024.
                float size = float.Parse(a[4], CultureInfo.InvariantCulture), half = map.m_textureSize / 2;
                Vector3 c = At(a[2], "0", a[3]);
                // World x and z become texels (divided by m_pixelSize, offset by half), then UV
                // fractions; the rect is then shifted back half its size to centre on that point.
                // "view small 0 0 0.1" gives (1024/2048 - 0.05) = 0.45 on both axes, so the rect
                // is (0.45, 0.45, 0.1, 0.1).
                image.uvRect = new Rect((c.x / map.m_pixelSize + half) / map.m_textureSize - size / 2, (c.z / map.m_pixelSize + half) / map.m_textureSize - size / 2, size, size);
                break;
            case "click/1":
                Button button = Minimap.instance.m_largeRoot.GetComponentInChildren<Button>();
                // GetComponentInChildren also finds buttons under inactive objects, so a hidden
                // button is caught by the activeInHierarchy test.
                if (!button || !button.gameObject.activeInHierarchy) { Say("no button shown"); break; }
                button.onClick.Invoke();
                Say("button: " + button.GetComponentInChildren<TMP_Text>().text);
                break;
            // No frame runs, so the SVG shows the meshes as the last frame left them.
            case "svg/2": File.WriteAllText(a[1], Svg()); Say("wrote " + a[1]); return;
            case "logout/1": Game.instance.Shutdown(); break;
            default:
                if (a[0] == "key" && a.Length > 1)
                {
                    // The text after "key" is read as a shortcut, e.g. "key T + LeftAlt"; ZInput
                    // marks it down for the next frame, which the trailing frame below runs.
                    KeyboardShortcut key = KeyboardShortcut.Parse(line.Trim().Substring(3));
                    ZInput.Press(key.MainKey, key.Modifiers.ToArray());
                    break;
                }
                throw new ArgumentException("unknown command, or wrong arguments");
        }
        // Every command but walk, wait and svg ends with one frame, so Update, LateUpdate and
        // graphic rebuilds see its effect.
        Engine.Frame(FrameSeconds);
    }

    /// <summary>
    /// Ground-level commands pass "0" for y.
    /// </summary>
    static Vector3 At(string x, string y, string z) => new Vector3(
        float.Parse(x, CultureInfo.InvariantCulture), float.Parse(y, CultureInfo.InvariantCulture), float.Parse(z, CultureInfo.InvariantCulture));

    static void Frames(float count)
    {
        for (int i = 0; i < count; i++) Engine.Frame(FrameSeconds);
    }

    static void Say(string text) => System.Console.WriteLine("> " + text);

    /// <summary>What each thread layer drew, one panel per map image, y pointing up as on the map.</summary>
    static string Svg()
    {
        Minimap map = Minimap.instance;
        // Takes the first TrailGraphic under each map image, inactive ones included; an image with
        // none gives null, and the height below then throws.
        var panels = new[] { map.m_mapImageSmall, map.m_mapImageLarge }.Select(i => i.GetComponentInChildren<TrailGraphic>()).ToArray();
        float left = 0f, height = panels.Max(p => p.rectTransform.rect.height);
        var svg = new System.Text.StringBuilder();
        foreach (TrailGraphic layer in panels)
        {
            Rect r = layer.rectTransform.rect;
            // scale(1,-1) flips y to point up, and translating by (left - xMin, yMax) puts the
            // rect's top-left corner at (left, 0). A 200x200 panel with its pivot at the centre
            // gets translate(100,100), so its centre lands at (100,100).
            svg.Append(Invariant($"<g transform='translate({left - r.xMin},{r.yMax}) scale(1,-1)'><rect x='{r.xMin}' y='{r.yMin}' width='{r.width}' height='{r.height}' fill='#203020'/>"));
            // An inactive layer keeps only its background rectangle.
            if (layer.gameObject.activeInHierarchy)
                for (int q = 0; q + 3 < layer.Mesh.Count; q += 4)
                {
                    Color32 c = layer.Mesh[q].color;
                    string points = string.Join(" ", Enumerable.Range(q, 4).Select(i => Invariant($"{layer.Mesh[i].position.x:0.##},{layer.Mesh[i].position.y:0.##}")));
                    svg.Append(Invariant($"<polygon points='{points}' fill='rgb({c.r},{c.g},{c.b})' fill-opacity='{c.a / 255f:0.##}'/>"));
                }
            svg.Append("</g>");
            // Panels sit side by side with a 10-unit gap, and that gap also trails the last panel,
            // so the total width includes it.
            left += r.width + 10f;
        }
        return Invariant($"<svg xmlns='http://www.w3.org/2000/svg' width='{left}' height='{height}'>") + svg + "</svg>\n";
    }

    /// <summary>
    /// Formats with the invariant culture so numbers in the SVG always use a dot for decimals.
    /// </summary>
    static string Invariant(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
