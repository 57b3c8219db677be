// The start: brings up the world (World.cs) and runs frames of 0.02 s, driven by one command a line
// on standard input, as a player and the other mods would. End of input quits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlreLio;
using AlreLio.Skills;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    using Console = System.Console;

    /// <summary>
    /// Reads one command per line from standard input and dispatches it to Run. Time moves only
    /// through Frames.Step in fixed frames. Commands that show a result step one frame after
    /// acting. Commands that only change state, such as give, hold, release, quest and assign, do
    /// not step.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Frame length in seconds. "wait" divides by it, so "wait 0.5" becomes 0.5 / 0.02 = 25
        /// frames.
        /// </summary>
        private const float Frame = 0.02f;
        /// <summary>
        /// Set once in Main by World.Start before the first command is read. Every helper reads it,
        /// so Run must not be reached before the world exists.
        /// </summary>
        private static World _world;
        /// <summary>
        /// Highest presentation sequence number PeerRpc has sent. The next send without "seq" uses
        /// this plus one.
        /// </summary>
        private static int _sequence;

        /// <summary>
        /// Returns 2 on an unknown option before anything is built. Otherwise returns 0 once input
        /// ends or a "quit" line is read.
        /// </summary>
        public static int Main(string[] args)
        {
            // The class plug-in is registered under this version unless --class-mod-version gives
            // another.
            bool headless = false; string version = "0.0.21";
            // Both options may repeat. A GUID in "without" is left out of the plug-in table, and
            // each "with" GUID is added as an extra installed plug-in.
            var without = new List<string>(); var with = new List<string>();
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--headless": headless = true; break;
                    case "--without": without.Add(args[++i]); break;
                    case "--with": with.Add(args[++i]); break;
                    case "--class-mod-version": version = args[++i]; break;
                    // A stray word, including a value placed where an option was expected, stops
                    // the program here with code 2.
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            // Plug-ins, AlreLio, scene and player are all in place before the first command runs.
            _world = World.Start(headless, version, without, with);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Runs of spaces count as one separator because empty entries are dropped. Tabs
                // are not separators.
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and lines whose first word starts with "#" are script comments.
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                if (words[0] == "quit") break;
                // A failing command prints the whole line and the exception message, then the loop
                // goes on with the next line. Missing arguments show up here as index errors.
                try { Run(words); }
                catch (Exception ex) { Console.WriteLine("[error] " + line + ": " + ex.Message); }
            }
            // Destroying the host removes AlreLio and every plug-in component added to it. Unity
            // defers Object.Destroy to the end of a frame, hence the EndFrame call after it.
            Object.Destroy(_world.PluginHost);
            Frames.EndFrame();
            return 0;
        }

        /// <summary>
        /// Throws in headless mode, where World never spawns a local player. Every command that
        /// needs the player fails through Main's handler with this message.
        /// </summary>
        private static Player Local => _world.LocalPlayer ?? throw new InvalidOperationException("no local player (headless)");
        /// <summary>
        /// Invariant culture makes "0.5" parse the same under any system locale.
        /// </summary>
        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static void Run(string[] w)
        {
            switch (w[0])
            {
                case "class":
                    // Passes the local player's id, the second and third words as given, the
                    // fourth as a whole number and an optional fifth word ("" when absent) to
                    // ClassManager.SetClass.
                    ObviniaEpicClassSystem.Core.ClassManager.SetClass(World.LocalPlayerId, w[1], w[2], int.Parse(w[3]), w.Length > 4 ? w[4] : "");
                    break;
                case "level": EpicMMOSystem.LevelSystem.Instance.SetLevel(int.Parse(w[1])); break;
                // Rounds seconds to whole frames. Zero or negative seconds run no frame.
                case "wait": for (int i = Mathf.RoundToInt(Number(w[1]) / Frame); i > 0; i--) Frames.Step(Frame); break;
                // The press is followed by one frame so code reading input sees it. "hold" and
                // "release" change input without stepping, so a later "wait" decides how long the
                // key stays down.
                case "key": Input.Press(Key(w[1])); Frames.Step(Frame); break;
                case "hold": Input.Hold(Key(w[1])); break;
                case "release": Input.Release(Key(w[1])); break;
                // Equips the item instance that AddItem returned, so exactly one new copy is added
                // and equipped.
                case "equip": Local.EquipItem(Local.GetInventory().AddItem(Item(w[1]), 1)); break;
                case "give": Local.GetInventory().AddItem(Item(w[1]), int.Parse(w[2])); break;
                case "spawn":
                    // Places the prefab the given metres ahead of the local player, facing back
                    // toward them.
                    var spawned = _world.Spawn(w[1], Number(w[2]));
                    Console.WriteLine($"[spawn] {w[1]} at {spawned.transform.position}");
                    break;
                case "hit":
                    var target = Target(w[1]);
                    var weapon = Local.GetCurrentWeapon() ?? throw new InvalidOperationException("no weapon equipped");
                    // Turning the player to face the target first means code that reads the look
                    // direction during the hit sees the target straight ahead.
                    Local.SetLookDir(target.transform.position - Local.transform.position);
                    var destructible = target.GetComponent<IDestructible>();
                    // The hit is built from the equipped weapon and applied straight to the
                    // target's IDestructible, without an attack animation. The target's root
                    // object must carry an IDestructible.
                    destructible.Damage(Attack.MakeHit(Local, weapon, (Component)destructible));
                    Frames.Step(Frame);
                    break;
                case "look":
                    var hoverable = Target(w[1]).GetComponentInChildren<Hoverable>();
                    // Newlines in the hover text become " | " so each look stays on one output
                    // line.
                    Console.WriteLine("[hover] " + hoverable.GetHoverName() + " | " + hoverable.GetHoverText().Replace("\n", " | "));
                    // Looks the target up again by name, so with several copies it still uses the
                    // nearest one.
                    foreach (var ps in Target(w[1]).GetComponentsInChildren<ParticleSystem>()) Console.WriteLine($"[look] particles {ps.name} {ps.main.startColor.color}");
                    foreach (var light in Target(w[1]).GetComponentsInChildren<Light>()) Console.WriteLine($"[look] light {light.name} {light.color}");
                    break;
                case "use":
                    // Both flags are passed as false. The returned bool is printed after one frame
                    // so effects of the interaction have run.
                    var used = Target(w[1]).GetComponentInChildren<Interactable>().Interact(Local, false, false);
                    Frames.Step(Frame);
                    Console.WriteLine("[use] " + (used ? "done" : "nothing happens"));
                    break;
                case "build":
                    // Pieces can only be built from the Hammer's own build table, read from its
                    // prefab in ObjectDB.
                    var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                    // Matches the piece's GameObject name exactly, not its display name.
                    var piece = table.m_pieces.Select(p => p.GetComponent<Piece>()).FirstOrDefault(p => p.name == w[1]) ?? throw new ArgumentException("not in the Hammer's table: " + w[1]);
                    // Places the piece 2 m in front of the player, turned to face them. A null
                    // result is reported as refused.
                    var placed = Local.PlacePiece(piece, Local.transform.position + Local.transform.forward * 2f, Quaternion.LookRotation(-Local.transform.forward));
                    Console.WriteLine(placed != null ? $"[build] placed {w[1]} at {placed.transform.position}" : "[build] refused " + w[1]);
                    break;
                // Any second word other than "open" closes. The same holds for the altar, menu,
                // inventory and map commands below.
                case "mmo": if (w[1] == "open") EpicMMOSystem.MyUI.Show(); else EpicMMOSystem.MyUI.Hide(); Frames.Step(Frame); break;
                case "altar": if (w[1] == "open") ObviniaEpicClassSystem.UI.ClassAltarUI.Open(Local); else ObviniaEpicClassSystem.UI.ClassAltarUI.Close(); Frames.Step(Frame); break;
                case "menu": if (w[1] == "open") Menu.instance.Show(); else Menu.instance.Hide(); Frames.Step(Frame); break;
                case "inventory": if (w[1] == "open") InventoryGui.instance.Show(); else InventoryGui.instance.Hide(); Frames.Step(Frame); break;
                case "map": Minimap.instance.SetMapMode(w[1] == "open" ? Minimap.MapMode.Large : Minimap.MapMode.Small); Frames.Step(Frame); break;
                // The rest of the line is joined with single spaces, so labels with spaces work
                // but runs of spaces in a label do not.
                case "click": Click(string.Join(" ", w.Skip(1))); Frames.Step(Frame); break;
                case "screen": Screen(); break;
                case "compendium":
                    foreach (var text in Local.GetKnownTexts()) Console.WriteLine($"[compendium] {text.Key}\n{text.Value}");
                    break;
                case "status": Status(); break;
                case "peer":
                    // Subcommands join, effect, zdo and hit act directly. Any other second word is
                    // dropped and the words after it are sent through PeerRpc. Every branch ends
                    // with one frame.
                    if (w[1] == "join") { var p = _world.JoinPeer(); Console.WriteLine($"[peer] {p.GetPlayerName()} joined at {p.transform.position}"); }
                    else if (w[1] == "effect") _world.PeerEffect(w[2], w.Length > 3 ? w[3] : "");
                    else if (w[1] == "zdo") (_world.OtherPlayer ?? throw new InvalidOperationException("no peer has joined")).GetComponent<ZNetView>().GetZDO().Set(w[2], Number(w[3]));
                    else if (w[1] == "hit")
                    {
                        // Unlike "hit", the peer's strike uses a fresh ItemData from the named
                        // item prefab rather than anything the peer has equipped.
                        var striker = _world.OtherPlayer ?? throw new InvalidOperationException("no peer has joined");
                        var struck = Target(w[2]);
                        var struckPart = struck.GetComponent<IDestructible>();
                        struckPart.Damage(Attack.MakeHit(striker, Item(w[3]).GetComponent<ItemDrop>().m_itemData, (Component)struckPart));
                    }
                    else PeerRpc(w.Skip(2).ToList());
                    Frames.Step(Frame);
                    break;
                case "quest":
                    // Uses LocalPlayer directly, so in headless mode null reaches the plug-in
                    // instead of this code throwing. Any word but "done" asks for "not completed".
                    bool ok = AlreLioPlugin.SetUltimateQuestCompleted(_world.LocalPlayer, w[1] == "done", out string reason);
                    Console.WriteLine($"[quest] {(ok ? "accepted" : "refused")}: {reason}");
                    break;
                case "assign":
                    // The number is cast to SkillSlot as it is, and the rest of the line is the
                    // attack name.
                    var slot = (SkillSlot)int.Parse(w[1]);
                    bool assigned = AlreLioPlugin.AssignAttack(_world.LocalPlayer, slot, string.Join(" ", w.Skip(2)), out string why);
                    Console.WriteLine($"[assign] {(assigned ? "equipped" : "refused")}: {why}");
                    break;
                default: throw new ArgumentException("unknown command");
            }
        }

        /// <summary>The other peer sends the presentation RPC for its player: the next sequence number, its head position and facing.
        /// Trailing pairs change what it sends: "seq N" that sequence number, "ahead M" a position M metres before its head, "from PEER" another sender.</summary>
        private static void PeerRpc(List<string> words)
        {
            // Every send comes from the joined peer's player object, so "peer join" must come
            // first.
            var other = _world.OtherPlayer ?? throw new InvalidOperationException("no peer has joined");
            // Defaults: the next sequence number, no offset, and the other peer's id as sender.
            int sequence = _sequence + 1; float ahead = 0f; long sender = World.OtherPeer;
            // Pairs are read from the end until none is left. For "peer rpc cast fire seq 7 ahead
            // 2", ahead becomes 2, then seq becomes 7, and the command is "cast fire". At least
            // one command word must remain, so "seq 5" on its own is sent as the command.
            while (words.Count >= 3 && (words[^2] == "seq" || words[^2] == "ahead" || words[^2] == "from"))
            {
                if (words[^2] == "seq") sequence = int.Parse(words[^1]); else if (words[^2] == "ahead") ahead = Number(words[^1]); else sender = long.Parse(words[^1]);
                // Drops the pair just read so the next one can be examined at the end of the list.
                words.RemoveRange(words.Count - 2, 2);
            }
            // Taking the maximum means replaying an older "seq" does not rewind the counter; the
            // next default still follows the highest number sent.
            _sequence = Math.Max(_sequence, sequence);
            string command = string.Join(" ", words);
            // The position is the head point plus the offset along the player's facing, so a
            // negative "ahead" lands behind the head. The bool tells whether a handler for the RPC
            // name answered.
            bool handled = other.GetComponent<ZNetView>().HandleRoutedRPC(sender, "HESS_Presentation_v1", command, sequence, other.GetHeadPoint() + other.transform.forward * ahead, other.transform.rotation);
            Console.WriteLine($"[peer] {sender} sent HESS_Presentation_v1 {command} {sequence}{(handled ? "" : " (no handler)")}");
        }

        /// <summary>
        /// Case-insensitive KeyCode name. Enum.Parse also accepts a numeric value.
        /// </summary>
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        private static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name) ?? throw new ArgumentException("no item " + name);
        /// <summary>
        /// Only spawned copies count; see World.Nearest.
        /// </summary>
        private static GameObject Target(string prefab) => _world.Nearest(prefab) ?? throw new ArgumentException("none near: " + prefab);

        /// <summary>A click on the active button whose object name or label is the given one.</summary>
        private static void Click(string name)
        {
            // Object names are tried on all active buttons before label texts. When several match,
            // the first one FindObjectsOfType returns wins.
            var button = Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == name)
                ?? Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.GetComponentsInChildren<Text>().Any(t => t.text == name))
                ?? throw new ArgumentException("no active button " + name);
            // The click is delivered straight to the button with event data that has no
            // EventSystem, bypassing raycasts and anything covering the button.
            button.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
        }

        /// <summary>What a person sees: each active canvas, its size and sorting, and the texts and buttons shown on it.</summary>
        private static void Screen()
        {
            // Lowest sorting order first, so the lines follow draw order from back to front.
            foreach (var canvas in Object.FindObjectsOfType<Canvas>().OrderBy(c => c.sortingOrder))
            {
                // A canvas without a RectTransform reports a size of 0x0.
                var rect = canvas.GetComponent<RectTransform>()?.rect.size ?? Vector2.zero;
                Console.WriteLine($"[screen] canvas {canvas.name} order {canvas.sortingOrder}{(canvas.overrideSorting ? " override" : "")} size {rect.x:0}x{rect.y:0}");
                // Direct active children that are not canvases of their own are listed as panels.
                foreach (Transform child in canvas.transform) if (child.gameObject.activeSelf && child.GetComponent<Canvas>() == null) Console.WriteLine("  panel " + child.name);
                foreach (var t in canvas.GetComponentsInChildren<Transform>())
                {
                    // Skips elements owned by a nested canvas, since that canvas lists them
                    // itself. Also skips anything under a fully transparent CanvasGroup.
                    if (t.GetComponentInParent<Canvas>() != canvas || Hidden(t)) continue;
                    if (t.GetComponent<Button>() != null) Console.WriteLine("  button " + t.name);
                    // Empty or whitespace-only texts and disabled Text components are left out.
                    // Newlines become " / ".
                    if (t.GetComponent<Text>() is Text text && text.enabled && text.text.Trim().Length > 0) Console.WriteLine("  text " + t.name + ": " + text.text.Replace("\n", " / "));
                }
            }
        }
        /// <summary>
        /// Walks from the component's own transform up to the root. Any CanvasGroup on the way with
        /// alpha at or below 0 hides it, even one above the canvas.
        /// </summary>
        private static bool Hidden(Component c)
        {
            for (var t = c.transform; t != null; t = t.parent) { var g = t.GetComponent<CanvasGroup>(); if (g != null && g.alpha <= 0f) return true; }
            return false;
        }

        private static void Status()
        {
            // Root-level item drops are grouped by shared name with their stacks summed, so two
            // drops of 3 Wood each print "Wood x6".
            Console.WriteLine("[status] ground " + string.Join(", ", Object.FindObjectsOfType<ItemDrop>().Where(d => d.transform.parent == null).GroupBy(d => d.m_itemData.m_shared.m_name).Select(g => $"{g.Key} x{g.Sum(d => d.m_itemData.m_stack)}")));
            var p = _world.LocalPlayer;
            if (p != null) PlayerStatus(p);
            // Every character except the local player. In headless mode p is null, so all
            // characters are listed.
            foreach (var c in Character.GetAllCharacters().Where(c => c != p))
                Console.WriteLine($"[status] {Utils.GetPrefabName(c.gameObject)} health {c.GetHealth():0.#}/{c.GetMaxHealth():0.#} at {c.transform.position}");
            // Lists only spawned effect roots: clones with no ParticleSystem above them. This
            // keeps sub-emitters inside an effect from showing as separate effects.
            foreach (var fx in Object.FindObjectsOfType<ParticleSystem>().Where(f => f.name.EndsWith("(Clone)") && f.transform.parent?.GetComponentInParent<ParticleSystem>() == null))
                Console.WriteLine($"[status] effect {fx.name} at {fx.transform.position} colour {ColorUtility.ToHtmlStringRGB(fx.main.startColor.color)} {(fx.isPlaying ? "playing" : "stopped")}");
        }

        private static void PlayerStatus(Player p)
        {
            Console.WriteLine($"[status] health {p.GetHealth():0.#}/{p.GetMaxHealth():0.#} stamina {p.GetStamina():0.#}/{p.GetMaxStamina():0.#} eitr {p.GetEitr():0.#}/{p.GetMaxEitr():0.#} armour {p.GetBodyArmor():0.#} carry {p.GetMaxCarryWeight():0.#}");
            Console.WriteLine($"[status] position {p.transform.position} facing {Mathf.RoundToInt(p.transform.eulerAngles.y)}");
            // Effects with a positive time to live show their remaining seconds. The others show
            // only their name.
            Console.WriteLine("[status] effects " + string.Join(", ", p.GetSEMan().GetStatusEffects().Select(e => $"{e.name} {(e.m_ttl > 0 ? e.GetRemaningTime().ToString("0.#") + "s" : "")}".Trim())));
            Console.WriteLine("[status] inventory " + string.Join(", ", p.GetInventory().GetAllItems()));
            var animator = p.GetVisual().GetComponent<Animator>();
            int state = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            // The animator reports only a hash of its current state, so each name in States is
            // hashed until one matches. "none" means no listed name matched.
            Console.WriteLine("[status] animation " + (animator.States.FirstOrDefault(s => Animator.StringToHash(s) == state) ?? "none"));
        }
    }
}
