using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace SoDQuickMenu
{
    /// <summary>
    /// The round menu. It holds the entries other mods offer, pages them, and takes the controls
    /// while it is open.
    /// </summary>
    public class Menu : MonoBehaviour
    {
        // The menu asks once, and keeps what it learned for the rest of the session.
        private static bool scanned;
        /// <summary>
        /// Filled once by Scan and shared by every instance for the rest of the session.
        /// </summary>
        private static readonly List<Entry> all = new List<Entry>();
        private int page;
        /// <summary>
        /// Static, so the page is remembered across openings. It is an empty title when there was
        /// only one page.
        /// </summary>
        private static string lastPage = "";

        // The red look. With the Game style, Theme puts a palette of its own here and takes the
        // game's button shape; if anything goes wrong the red stays.
        private static Color Panel = new Color(0.08f, 0.06f, 0.10f, 0.92f);
        private static Color Lit = new Color(0.78f, 0.16f, 0.30f, 0.97f);
        private static Color Edge = new Color(1f, 0.55f, 0.65f, 1f);
        private static Color EdgeDim = new Color(0.85f, 0.25f, 0.40f, 0.55f);
        private static Color Ink = Color.white;
        private static Color InkLit = Color.white;
        private static bool themed;

        private GameObject root;
        private readonly List<Entry> shown = new List<Entry>();
        private readonly List<(string title, List<Entry> items)> pages = new List<(string, List<Entry>)>();
        private readonly List<(RectTransform box, Image panel, TextMeshProUGUI text)> tabs =
            new List<(RectTransform, Image, TextMeshProUGUI)>();
        private readonly List<GameObject> tabExtras = new List<GameObject>();
        private int padLB = -2, padRB = -2;              // the two page buttons, found once by name
        private readonly List<(Image panel, TextMeshProUGUI text, Outline edge)> slots =
            new List<(Image, TextMeshProUGUI, Outline)>();
        private TextMeshProUGUI hint, title;
        private bool open;
        private bool savedInput, savedVisible, froze;
        private bool restoring;
        private CursorLockMode savedLock;
        private bool toldChord;
        private float watchUntil;
        private float openedAt;
        private int lastSeen = -1;
        private Vector2 mouseAtOpen;
        private EventSystem heldEvents;
        private bool savedNav;
        /// <summary>
        /// -1 means nothing picked, or a button not found yet.
        /// </summary>
        private int pick = -1, padDown = -1, padX = -1, padY = -1;
        /// <summary>
        /// -9 lies far enough in the past that no press pairs with it.
        /// </summary>
        private float xAt = -9f, yAt = -9f;
        private static Sprite shape;
        private static int shapeTries;
        private static TMP_FontAsset font;

        /// <summary>
        /// Il2CppInterop creates injected MonoBehaviours through this pointer constructor.
        /// </summary>
        public Menu(IntPtr ptr) : base(ptr) { }

        // --- input ------------------------------------------------------------------ //
        private void Update()
        {
            try
            {
                if (Player.Instance == null || !Playing())
                {
                    if (open) Close();
                    return;
                }
                // Runs only while a game is in play. The early return above leaves a pending
                // restore waiting until play resumes.
                if (restoring && !AnyHeld()) Restore();

                Watch();

                // On the case board the key opens the menu even while Busy would say no.
                bool go = Keys.Down(Plugin.OpenKey.Value) && !Typing() && (Desktop() || !Busy(false));
                // The D-pad always closes an open menu, but it opens one only when PadFree agrees.
                if (Plugin.UsePad.Value && PadDown()) go |= open || PadFree();

                // X and Y together, on the case board, opens the menu or closes it.
                if (Plugin.BoardChord.Value && Chord()) go |= open || (Desktop() && !Busy(false));
                if (go)
                {
                    if (open) Close(); else Open();
                    // Returning here keeps the press that opened or closed the menu from also
                    // reaching Steer in the same frame.
                    return;
                }

                if (open) Steer();
            }
            catch (Exception e) { Plugin.L.LogWarning("[QUICK] " + e.Message); if (open) Close(); }
        }

        // Only while a game is running, outside the editors and the main menu.
        private static bool Playing()
        {
            try
            {
                var s = SessionData.Instance;
                if (s == null || !s.startedGame || s.isCityEdit || s.isFloorEdit) return false;
                var m = MainMenuController.Instance;
                return m == null || !m.mainMenuActive;
            }
            catch { return false; }
        }

        static bool Desktop()
        {
            var i = InterfaceController.Instance;
            return i != null && i.desktopMode;
        }

        // UI flows that must not be torn from under the player are in the way. On the pad more
        // of them count.
        static bool Busy(bool pad)
        {
            var p = Player.Instance;
            if (p == null) return true;
            try
            {
                if (p.computerInteractable != null || p.isCrunchingDatabase) return true;
                if (!pad) return false;
                if (p.searchInteractable != null || p.phoneInteractable != null
                    || p.isLockpicking || p.transitionActive || p.genericActionInteractable != null)
                    return true;
                if (p.setAlarmMode) return true;
                var look = InteractionController.Instance?.currentLookingAtInteractable?.interactable;
                if (look?.evidence != null && look.evidence.TryCast<EvidenceMultiPage>() != null) return true;
            }
            catch { return false; }
            return false;
        }

        // The pad button only opens the menu when no other screen or selection has it.
        static bool PadFree()
        {
            if (Desktop() || Busy(true)) return false;
            try
            {
                if (BioScreenController.Instance != null && BioScreenController.Instance.isOpen) return false;
            }
            catch { }
            try { if (InteractionController.Instance != null && InteractionController.Instance.dialogMode) return false; }
            catch { }
            return EventSystem.current?.currentSelectedGameObject == null;
        }

        // The controls are only given back once the buttons that closed the menu are let go,
        // so the game does not read that press as well.
        static bool AnyHeld()
        {
            var j = Pad();
            // Buttons 0 and 1 are the ones Steer uses to use and close.
            if (j != null && (j.GetButton(0) || j.GetButton(1))) return true;
            return Input.GetMouseButton(0) || Input.GetMouseButton(1) || Keys.Held(KeyCode.Return);
        }

        // A text field that has focus keeps the keys for itself.
        static bool Typing()
        {
            var g = EventSystem.current?.currentSelectedGameObject;
            return g != null && (g.GetComponent<TMP_InputField>() != null || g.GetComponent<InputField>() != null);
        }

        private static void Scan()
        {
            if (scanned) return;
            // This is set before scanning, so a scan that throws is not retried on every opening.
            // Mods are asked only at the first opening.
            scanned = true;
            foreach (var asm in PluginAssemblies())
                ScanOne(asm);

            try { AddTests(); }
            catch (Exception e) { Plugin.L.LogWarning("[QUICK] test entries: " + e.Message); }
        }

        // The assemblies of all plugins BepInEx has loaded.
        static List<Assembly> PluginAssemblies()
        {
            var assemblies = new List<Assembly>();
            foreach (var info in IL2CPPChainloader.Instance.Plugins.Values)
            {
                var a = info?.Instance?.GetType().Assembly;
                // An assembly that holds several plugins is scanned only once.
                if (a != null && !assemblies.Contains(a)) assemblies.Add(a);
            }
            return assemblies;
        }

        static void ScanOne(Assembly asm)
        {
            string name = asm.GetName().Name ?? "?";
            try
            {
                Type hook = null;
                foreach (var t in HookCandidates(asm))
                    if (t != null && t.Name == "QuickMenuHook") { hook = t; break; }
                if (hook == null) return;

                var fn = hook.GetMethod("Entries",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

                string mod = ModName(asm) ?? name;
                string page = null;
                try
                {
                    object v = hook.GetProperty("Page", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)
                        ?? hook.GetField("Page", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                    page = v as string;
                }
                catch { }

                // Entries must be a static method without parameters that returns something
                // enumerable. Otherwise the mod adds nothing.
                if (!(fn?.Invoke(null, null) is System.Collections.IEnumerable pairs)) return;
                int count = 0;
                foreach (var it in pairs)
                {
                    if (it == null) continue;
                    var t = it.GetType();
                    // The items are read as fields named Item1 to Item4, which a ValueTuple has. A
                    // System.Tuple exposes properties instead, so its items come back null and are
                    // skipped.
                    string id = t.GetField("Item1")?.GetValue(it) as string;
                    var label = t.GetField("Item2")?.GetValue(it) as Func<string>;
                    var run = t.GetField("Item3")?.GetValue(it) as Action;
                    // An item with a missing part or a part of the wrong type is dropped without a
                    // note.
                    if (id == null || label == null || run == null) continue;

                    // A tuple of (Id, Label, Run) with an optional fourth item, its own page,
                    // which wins over the page the hook gives for all of them.
                    string itemPage = t.GetField("Item4")?.GetValue(it) as string;
                    all.Add(new Entry { Id = id, Label = label, Run = run, Mod = mod,
                        Page = string.IsNullOrWhiteSpace(itemPage) ? page : itemPage });
                    count++;
                }
                Plugin.L.LogInfo($"[QUICK] {count} entries from {mod}" + (page != null ? $" (page '{page}')" : ""));
            }
            catch (Exception e) { Plugin.L.LogWarning($"[QUICK] {name}: {e.Message}"); }
        }

        // The name the plugin that owns the assembly gives in its metadata.
        private static string ModName(Assembly asm)
        {
            foreach (var info in IL2CPPChainloader.Instance.Plugins.Values)
                if (info?.Instance?.GetType().Assembly == asm) return info.Metadata?.Name;
            return null;
        }

        // Made-up entries for trying the menu out: up to 40 under one mod name, and three
        // more on a page of their own.
        static void AddTests()
        {
            // The setting is clamped to 0 through 40, and 0 adds none of the test entries, the
            // page ones included.
            int count = Math.Max(0, Math.Min(40, Plugin.TestEntries.Value));
            if (count == 0) return;
            for (int i = 1; i <= count; i++)
            {
                // A fresh local per pass gives each lambda its own text. Capturing i would leave
                // every entry showing the final count.
                string text = "Test " + i;
                all.Add(new Entry { Id = "test.a" + i, Label = () => text,
                    Run = () => Plugin.L.LogInfo("[QUICK] test entry " + text), Mod = "Test Mod" });
            }
            for (int k = 1; k <= 3; k++)
            {
                string text = "Own page " + k;
                all.Add(new Entry { Id = "test.b" + k, Label = () => text,
                    Run = () => Plugin.L.LogInfo("[QUICK] test entry " + text),
                    Mod = "Test Page Mod", Page = "Test Page" });
            }
            Plugin.L.LogInfo($"[QUICK] added {count + 3} test entries");
        }

        // Splits the list into pages based on the configured choices. "Off" puts everything
        // on one page. Otherwise entries that name a page get that page, and with "OnePerMod"
        // every mod gets one. With "Auto" the rest stays on the main page while it fits;
        // if it does not, mods with more than half a page's worth move to a page of their own.
        // Any page with more than MaxPerRing entries is split.
        private void Paginate(List<Entry> visible)
        {
            pages.Clear();
            string mode = (Plugin.Pages.Value ?? "Auto").Trim();
            // The ring always holds between 6 and 20 wedges, whatever the setting says.
            int max = Math.Max(6, Math.Min(20, Plugin.MaxPerRing.Value));

            if (mode.Equals("Off", StringComparison.OrdinalIgnoreCase))
            {
                pages.Add(("", new List<Entry>(visible)));
                return;
            }

            bool onePerMod = mode.Equals("OnePerMod", StringComparison.OrdinalIgnoreCase);
            var order = new List<string>();
            var by = new Dictionary<string, List<Entry>>();
            var hasOwn = new HashSet<string>();
            foreach (var e in visible)
            {
                // Grouped by page rather than by mod, so that one mod's items can
                // be spread over several pages each with its own name.
                string g = e.Page ?? e.Mod;
                if (e.Page != null) hasOwn.Add(g);
                if (!by.TryGetValue(g, out var l)) { l = new List<Entry>(); by[g] = l; order.Add(g); }
                l.Add(e);
            }

            // Only entries without a page of their own count here, because named pages never land
            // on the main page.
            int filler = 0;                              // the entries that compete for the main page
            foreach (var g in order)
                if (!hasOwn.Contains(g)) filler += by[g].Count;

            var mains = new List<Entry>();
            var overflow = new List<string>();           // the groups that earn a page of their own
            foreach (var g in order)
            {
                // Groups that name their own page never mix into the main page. With max 10 and 25
                // filler entries, a mod with 4 stays on the main page, while one with 21 gets
                // pages "B 1", "B 2" and "B 3" of 10, 10 and 1.
                if (hasOwn.Contains(g) || onePerMod) overflow.Add(g);
                else if (filler <= max || by[g].Count <= max / 2) mains.AddRange(by[g]);
                else overflow.Add(g);
            }

            for (int i = 0; i < mains.Count; i += max)
                pages.Add((mains.Count > max ? "Main " + (i / max + 1) : "Main",
                    mains.GetRange(i, Math.Min(max, mains.Count - i))));
            foreach (var g in overflow)
            {
                var l = by[g];
                for (int i = 0; i < l.Count; i += max)
                    pages.Add((l.Count > max ? g + " " + (i / max + 1) : g,
                        l.GetRange(i, Math.Min(max, l.Count - i))));
            }
            // A single page that is only "Main" loses its title, so no tabs are built and it does
            // not count as a remembered named page.
            if (pages.Count == 1 && pages[0].title == "Main") pages[0] = ("", pages[0].items);
            // With nothing visible there is still one empty page, so ShowPage and Build always
            // have a page to draw.
            if (pages.Count == 0) pages.Add(("", new List<Entry>()));
        }

        private void ShowPage(int i)
        {
            if (pages.Count == 0) return;
            // The double modulo keeps negative turns in range. With 3 pages, page 0 turned by -1
            // gives ((-1 % 3) + 3) % 3 = 2.
            page = ((i % pages.Count) + pages.Count) % pages.Count;
            lastPage = pages[page].title;
            shown.Clear();
            shown.AddRange(pages[page].items);
            pick = -1;
            Build();
        }

        // The hook type is looked up by name, first in the namespace of the plugin's own
        // class, then at the root of the assembly.
        static Type[] HookCandidates(Assembly asm)
        {
            foreach (var info in IL2CPPChainloader.Instance.Plugins.Values)
            {
                var t = info?.Instance?.GetType();
                if (t == null || t.Assembly != asm) continue;
                var asmType = string.IsNullOrEmpty(t.Namespace)
                    ? asm.GetType("QuickMenuHook", false)
                    : asm.GetType(t.Namespace + ".QuickMenuHook", false);
                if (asmType != null) return new[] { asmType };
            }
            var found = asm.GetType("QuickMenuHook", false);
            return found != null ? new[] { found } : Array.Empty<Type>();
        }

        // --- open / close ------------------------------------------------------------- //
        private void Open()
        {
            Scan();
            var visible = new List<Entry>();
            foreach (var e in all)
            {
                string l = null;
                // Labels are asked again at every opening. One that throws or returns empty hides
                // its entry for that opening only.
                try { l = e.Label(); } catch { }
                if (!string.IsNullOrEmpty(l)) visible.Add(e);
            }
            Paginate(visible);

            int keep = pages.FindIndex(x => x.title == lastPage);
            // The page that was showing when the menu last closed comes back if a page of that
            // title still exists, otherwise the first page.
            ShowPage(keep < 0 ? 0 : keep);
            open = true;
            openedAt = Time.unscaledTime;
            pick = -1;

            // The event system was still aimed at whatever toolbar it had last pressed, so
            // the next A — or a click — went to it instead of a wedge and quietly did nothing.
            var ev = EventSystem.current;
            if (ev != null)
            {
                heldEvents = ev;
                // If the menu is reopened before the restore ran, navigation is already the
                // menu's false. The value saved at the first opening is kept instead.
                if (!restoring) savedNav = ev.sendNavigationEvents;
                // Navigation is switched off only while the menu is open, and Restore puts the
                // saved value back on the same event system.
                ev.sendNavigationEvents = false;
                ev.SetSelectedGameObject(null);
            }

            var mp = Input.mousePosition;
            // This is the baseline for the mouse aim. The mouse steers only after moving more than
            // 12 pixels from here.
            mouseAtOpen = new Vector2(mp.x, mp.y);

            // ShowPage has already run Build, which creates root on first use.
            root.SetActive(true);

            // The one to hold is what the game left behind before the menu ran, not what
            // happened to be in it when its opening button asked for what it needed.
            var c = InputController.Instance;
            if (c != null)
            {
                // If the menu is reopened before the restore ran, enableInput is already the
                // menu's false. The value saved at the first opening is kept instead.
                if (!restoring) savedInput = c.enableInput;
                c.enableInput = false;
            }
            // Reopening cancels the pending restore, so the controls stay held until the next
            // Close. A cursor freed by that earlier opening is still the menu's.
            bool cursorHeld = restoring && froze;
            restoring = false;

            // Away from the case board the player stops moving and looking, and the cursor is freed.
            froze = !Desktop();
            if (froze)
            {
                Player.Instance.EnablePlayerMovement(false, true);
                Player.Instance.EnablePlayerMouseLook(false, false);
                // The cursor state is saved only when it is changed, and Restore puts it back only
                // in that same case.
                if (!cursorHeld) { savedVisible = Cursor.visible; savedLock = Cursor.lockState; }
                Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            }
            Plugin.L.LogInfo($"[QUICK] opened with {visible.Count} entries" +
                (pages.Count > 1 ? $" on {pages.Count} pages: " + string.Join(", ", pages.Select(x => $"{x.title} ({x.items.Count})")) : ""));
        }

        private void Close()
        {
            open = false;
            if (root != null) root.SetActive(false);
            // The game's own state wins again, but on the next frame, once the button that
            // closed this menu can no longer press and hold its keys.
            restoring = true;
        }

        private void Restore()
        {
            restoring = false;
            if (heldEvents != null)
            {
                try { heldEvents.sendNavigationEvents = savedNav; }
                catch { }
                heldEvents = null;
            }
            var c = InputController.Instance;
            bool before = c != null && c.enableInput;
            // While frozen, input is always handed back as on, whatever was saved at opening.
            if (froze) savedInput = true;              // the game is frozen, so there is nothing live to return
            if (c != null) c.enableInput = savedInput;
            if (froze && Player.Instance != null)
            {
                Player.Instance.EnablePlayerMovement(true, true);
                Player.Instance.EnablePlayerMouseLook(true, false);
                Cursor.visible = savedVisible; Cursor.lockState = savedLock;
            }
            froze = false;
            Plugin.L.LogInfo($"[QUICK] controls back: input {before} -> {savedInput}");

            // Some QoL switch turns input back off a moment later, and without saying
            // so it looked like the restore had not happened at all.
            watchUntil = Time.unscaledTime + 10f;
            // With -1, the first reading after a restore is only recorded, not logged.
            lastSeen = -1;
        }

        private void Watch()
        {
            if (Time.unscaledTime > watchUntil) return;
            var c = InputController.Instance;
            // -1 stands for no controller, so one appearing or vanishing is also seen as a change.
            int now = c == null ? -1 : (c.enableInput ? 1 : 0);
            if (now != lastSeen)
            {
                if (lastSeen != -1) Plugin.L.LogInfo($"[QUICK] input is now {(now == 1 ? "on" : "off")}");
                lastSeen = now;
            }
        }

        private void Steer()
        {
            var j = Pad();

            // The bumpers, Q and E, the wheel or a click on a tab turn the page. This comes
            // before the aim and before the closing check, so the new page starts with
            // nothing picked and the same click does not also run or close anything.
            if (pages.Count > 1 && Time.unscaledTime - openedAt >= 0.15f)
            {
                int turn = 0;
                if (Bumper(j, true) || Keys.Down(KeyCode.Q)) turn = -1;
                if (Bumper(j, false) || Keys.Down(KeyCode.E)) turn = 1;
                float wheel = Input.mouseScrollDelta.y;
                // The wheel overrides the bumpers and Q or E in the same frame.
                if (wheel > 0.1f) turn = -1; else if (wheel < -0.1f) turn = 1;

                if (Input.GetMouseButtonDown(0))
                {
                    var cm = Input.mousePosition;
                    for (int i = 0; i < tabs.Count; i++)
                        if (RectTransformUtility.RectangleContainsScreenPoint(tabs[i].box, new Vector2(cm.x, cm.y), null))
                        { if (i != page) { ShowPage(i); Plugin.L.LogInfo($"[QUICK] page '{pages[page].title}'"); } return; }
                }

                if (turn != 0)
                {
                    ShowPage(page + turn);
                    Plugin.L.LogInfo($"[QUICK] page '{pages[page].title}'");
                    return;
                }
            }

            int n = shown.Count;

            Vector2 dir = Vector2.zero;
            if (j != null)
            {
                // Whichever stick is pushed further counts.
                Vector2 a = new Vector2(j.GetAxisRaw(0), j.GetAxisRaw(1));
                Vector2 b = new Vector2(j.GetAxisRaw(2), j.GetAxisRaw(3));
                dir = b.sqrMagnitude > a.sqrMagnitude ? b : a;
                // 0.25 squared equals a push of half the stick's reach, so smaller pushes are
                // ignored.
                if (dir.sqrMagnitude < 0.25f) dir = Vector2.zero;
            }

            // The mouse aims too, once it has moved away from where it was at opening,
            // measured from the middle of the screen.
            Vector3 mp = Input.mousePosition;
            if (dir == Vector2.zero && (new Vector2(mp.x, mp.y) - mouseAtOpen).magnitude > 12f)
            {
                var rel = new Vector2(mp.x - Screen.width * .5f, mp.y - Screen.height * .5f);
                // Within 8 percent of the screen height from the middle, for example 86 pixels at
                // 1080, the mouse picks nothing.
                if (rel.magnitude > Screen.height * .08f) dir = rel;
            }

            // With no direction, pick keeps its last wedge, so letting the stick go does not lose
            // the choice.
            if (n > 0 && dir != Vector2.zero)
            {
                float ang = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
                if (ang < 0) ang += 360f;
                // 0 is the top and the wedges go clockwise from there.
                pick = Mathf.RoundToInt(ang / (360f / n)) % n;
            }

            for (int i = 0; i < slots.Count; i++)
            {
                bool on = i == pick;
                slots[i].panel.color = on ? Lit : Panel;
                slots[i].edge.effectColor = on ? Edge : EdgeDim;
                slots[i].text.color = on ? InkLit : Ink;
                slots[i].panel.rectTransform.localScale = Vector3.one * (on ? 1.08f : 1f);
            }

            // Long enough to let go after opening it, or that press closes it again.
            if (Time.unscaledTime - openedAt < 0.15f) return;

            bool select = (j != null && j.GetButtonDown(0)) || Input.GetMouseButtonDown(0) || Keys.Down(KeyCode.Return);
            // Close is checked before use, so pressing both in one frame closes without running
            // anything.
            if ((j != null && j.GetButtonDown(1)) || Keys.Down(KeyCode.Escape) || Input.GetMouseButtonDown(1))
            {
                Close();
                return;
            }
            if (select && pick >= 0 && pick < n)
            {
                var e = shown[pick];
                // The menu closes before the action runs, so an action that throws is only logged,
                // and the controls still come back on a later frame.
                Close();
                try { e.Run(); Plugin.L.LogInfo($"[QUICK] ran '{e.Id}'"); }
                catch (Exception ex) { Plugin.L.LogWarning($"[QUICK] '{e.Id}' failed: {ex.Message}"); }
            }
        }

        // --- build ------------------------------------------------------------------ //

        // A Sony pad gets its own button names in the hints.
        static bool PlayStation()
        {
            try
            {
                var j = Pad();
                // Without a pad the name is a single space, which matches nothing.
                string n = (j?.hardwareName + " " + j?.name).ToLowerInvariant();
                return n.Contains("dualshock") || n.Contains("dualsense") || n.Contains("playstation")
                    || n.Contains("sony") || n.Contains("ps4") || n.Contains("ps5");
            }
            catch { return false; }
        }

        // LB and RB, found once by name on the first pad seen; -1 where the name is not there.
        private bool Bumper(Joystick j, bool left)
        {
            if (j == null) return false;

            // -2 means not searched yet and -1 means not found. The search runs only once, even if
            // it finds nothing.
            if (padLB == -2)
            {
                padLB = padRB = -1;
                var names = new List<string>();
                for (int i = 0; i < j.buttonCount; i++)
                {
                    string name = "";
                    try { name = j.Buttons[i].elementIdentifier.name.Trim(); } catch { }
                    names.Add(name);
                    string key = name.Replace(" ", "").ToLowerInvariant();
                    bool isLeft = key == "lb" || key == "l1" || key == "leftshoulder" || key == "leftbumper" || key == "leftshoulder1";
                    bool isRight = key == "rb" || key == "r1" || key == "rightshoulder" || key == "rightbumper" || key == "rightshoulder1";
                    if (isLeft && padLB < 0) padLB = i;
                    if (isRight && padRB < 0) padRB = i;
                }
                if (padLB < 0 || padRB < 0)
                    Plugin.L.LogWarning("[QUICK] LB or RB not found on the controller, buttons: " + string.Join(", ", names));
                else
                    Plugin.L.LogInfo($"[QUICK] page buttons {padLB} and {padRB}");
            }

            int b = left ? padLB : padRB;
            return b >= 0 && j.GetButtonDown(b);
        }
        private static Joystick Pad()
        {
            try
            {
                var rc = ReInput.controllers;
                // The first of up to 8 joysticks is the one used everywhere in this class.
                for (int i = 0; rc != null && i < 8; i++)
                {
                    var j = rc.GetJoystick(i);
                    if (j != null) return j;
                }
            }
            catch { }
            return null;
        }

        // D-Pad Down, found once by name.
        bool PadDown()
        {
            var j = Pad();
            if (j == null) return false;
            // Unlike the bumpers, a name that is not found is searched again on every call.
            if (padDown < 0)
            {
                for (int i = 0; i < j.buttonCount; i++)
                {
                    string name = "";
                    try { name = j.Buttons[i].elementIdentifier.name; } catch { }
                    if (name.Replace(" ", "").Equals("D-PadDown", StringComparison.OrdinalIgnoreCase)) { padDown = i; break; }
                }
            }
            return padDown >= 0 && j.GetButtonDown(padDown);
        }

        // X and Y at once. Two presses that land within a quarter of a second count as one
        // chord while both are held.
        bool Chord()
        {
            var j = Pad();
            if (j == null) return false;
            if (padX < 0 || padY < 0)
            {
                for (int i = 0; i < j.buttonCount; i++)
                {
                    string name = "";
                    try { name = j.Buttons[i].elementIdentifier.name.Trim(); } catch { }
                    if (name.Equals("X", StringComparison.OrdinalIgnoreCase) || name.Equals("Button X", StringComparison.OrdinalIgnoreCase)) padX = i;
                    if (name.Equals("Y", StringComparison.OrdinalIgnoreCase) || name.Equals("Button Y", StringComparison.OrdinalIgnoreCase)) padY = i;
                }
            }
            if (padX < 0 || padY < 0)
            {
                // One note about it, rather than one every frame.
                if (!toldChord)
                {
                    toldChord = true;
                    var names = new List<string>();
                    for (int i = 0; i < j.buttonCount; i++) { try { names.Add(j.Buttons[i].elementIdentifier.name); } catch { } }
                    Plugin.L.LogWarning("[QUICK] X or Y not found on the controller, buttons: " + string.Join(", ", names));
                }
                return false;
            }
            if (!toldChord) { toldChord = true; Plugin.L.LogInfo($"[QUICK] X+Y on the case board uses buttons {padX} and {padY}"); }
            float now = Time.unscaledTime;
            bool sx = j.GetButtonDown(padX), sy = j.GetButtonDown(padY);
            if (sx) xAt = now;
            if (sy) yAt = now;
            // True only in a frame where one of the two is newly pressed while both are held.
            if (!(sx | sy) || !j.GetButton(padX) || !j.GetButton(padY)) return false;
            if (Mathf.Abs(xAt - yAt) > 0.25f) return false;
            // Both times are reset, so one button pressed again later cannot pair with the other's
            // old time. For example, after a chord at 1.0 and 1.1, a new Y at 1.2 meets an X time
            // of -9.
            xAt = yAt = -9f;
            return true;
        }

        private void Build()
        {
            if (root == null)
            {
                Theme();

                root = new GameObject("SoDQuickMenu");
                // The menu object survives scene loads, so it is built only once per session.
                UnityEngine.Object.DontDestroyOnLoad(root);
                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // This canvas draws above overlay canvases with a lower sorting order.
                canvas.sortingOrder = 5000;
                var scaler = root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // Scaling follows the height only. At 2560 by 1440 everything is drawn 1.33 times
                // its 1920 by 1080 size.
                scaler.matchWidthOrHeight = 1f;
                root.AddComponent<GraphicRaycaster>();

                // A dim wash over the game behind.
                var shade = Box(root.transform, "Shade", Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0.45f));
                // The wash covers the whole screen, and its Image takes pointer raycasts, so
                // clicks do not reach game UI under it.
                shade.anchorMin = Vector2.zero; shade.anchorMax = Vector2.one;

                hint = Text(root.transform, "Hint", Vector2.zero, new Vector2(520, 120), 26);
                title = Text(root.transform, "Title", Vector2.zero, new Vector2(600, 70), 44);
                title.text = "QUICK MENU";
                title.color = Edge;
                hint.color = Ink;
            }

            // The wedges are rebuilt on every page change, because the count and the ring size
            // change with the page.
            foreach (var s in slots)
                if (s.panel != null) UnityEngine.Object.Destroy(s.panel.gameObject);
            slots.Clear();

            int n = shown.Count;
            // Small rings sit closer to the middle.
            float radiusY = n <= 2 ? 200f : (n <= 8 ? 300f : 340f);
            // With more than six entries the ring widens sideways so that neighbouring wedges do not overlap.
            float radiusX = n <= 6 ? radiusY : Mathf.Max(radiusY, (380f / Mathf.Max(0.2f, Mathf.Sin(Mathf.PI / n)) * 0.5f + 10f));
            for (int i = 0; i < n; i++)
            {
                float a = i * (360f / n) * Mathf.Deg2Rad;
                // Entry 0 sits at the top and the rest go clockwise, the same order Steer uses for
                // pick.
                var pos = new Vector2(Mathf.Sin(a) * radiusX, Mathf.Cos(a) * radiusY);

                var panel = Box(root.transform, "Entry" + i, pos, new Vector2(340, 84), Panel);
                var img = panel.GetComponent<Image>();
                var s = Shape();
                if (s != null) { img.sprite = s; img.type = Image.Type.Sliced; }
                var edge = panel.gameObject.AddComponent<Outline>();
                edge.effectColor = EdgeDim;
                edge.effectDistance = new Vector2(3, -3);
                var text = Text(panel, "Label", Vector2.zero, new Vector2(320, 76), 30);

                string l = "";
                // A label that throws now shows as an empty wedge instead of stopping the build.
                try { l = shown[i].Label() ?? ""; } catch { }
                text.text = l;

                slots.Add((img, text, edge));
            }

            BuildTabs(radiusY);

            title.rectTransform.anchoredPosition = new Vector2(0, radiusY + (pages.Count > 1 ? 185f : 120f));
            hint.rectTransform.anchoredPosition = new Vector2(0, -radiusY - 120f);
            hint.text = n == 0 ? "Nothing to do here right now"
                : "Point with a stick or the mouse\n" + (PlayStation() ? "Cross or click to use, Circle to close" : "A or click to use, B to close");
            if (pages.Count > 1) hint.text += "\n" + (PlayStation() ? "L1 / R1" : "LB / RB") + ", Q / E or the wheel: change page";
            hint.rectTransform.sizeDelta = new Vector2(620, pages.Count > 1 ? 160f : 120f);
        }

        // A tab per page, between the title and the ring, labelled and clickable, with the
        // page buttons at both ends of the row. Nothing is built for a single page.
        private void BuildTabs(float radius)
        {
            foreach (var t in tabs)
                if (t.box != null) UnityEngine.Object.Destroy(t.box.gameObject);
            tabs.Clear();
            foreach (var g in tabExtras)
                if (g != null) UnityEngine.Object.Destroy(g);
            tabExtras.Clear();
            if (pages.Count <= 1) return;

            int n = pages.Count;
            float gap = 12f;
            // Tabs are up to 260 wide and share a 1500-wide row. With 8 pages each is (1500 - 84)
            // / 8 = 177.
            float w = Mathf.Min(260f, (1500f - gap * (n - 1)) / n);
            // x0 is the left edge of the centred row. With 3 tabs of 260 and gaps of 12 the row is
            // 804 wide, so x0 is -402.
            float x0 = -(n * w + (n - 1) * gap) / 2f;
            float y = radius + 105f;

            for (int i = 0; i < n; i++)
            {
                bool on = i == page;
                var box = Box(root.transform, "Tab" + i, new Vector2(x0 + w / 2f + i * (w + gap), y), new Vector2(w, 52), on ? Lit : Panel);
                var img = box.GetComponent<Image>();
                var s = Shape();
                if (s != null) { img.sprite = s; img.type = Image.Type.Sliced; }
                var edge = box.gameObject.AddComponent<Outline>();
                edge.effectColor = on ? Edge : EdgeDim;
                edge.effectDistance = new Vector2(2, -2);
                var label = Text(box, "Label", Vector2.zero, new Vector2(w - 16, 46), 24);
                label.text = pages[i].title;
                label.color = on ? InkLit : Ink;
                tabs.Add((box, img, label));
            }

            bool sony = PlayStation();
            var l1 = Text(root.transform, "TabLeft", new Vector2(x0 - 50f, y), new Vector2(80, 52), 26);
            l1.text = sony ? "L1" : "LB"; l1.color = Edge;
            var r1 = Text(root.transform, "TabRight", new Vector2(x0 + n * w + (n - 1) * gap + 50f, y), new Vector2(80, 52), 26);
            r1.text = sony ? "R1" : "RB"; r1.color = Edge;
            tabExtras.Add(l1.gameObject);
            tabExtras.Add(r1.gameObject);
        }

        // Picks, once, the game button that most looks like one of its menu buttons. Its font is
        // always taken; with the Game style its sprite is too, along with a palette of its own.
        // Otherwise, or if anything fails, the red look stays.
        static void Theme()
        {
            // Set before the search, so a failing search is not repeated either.
            if (themed) return;
            themed = true;
            bool game = string.Equals(Plugin.Style.Value, "Game", StringComparison.OrdinalIgnoreCase);
            try
            {
                ButtonController best = null;
                int bestScore = -1;
                string bestPath = "";
                foreach (var b in Resources.FindObjectsOfTypeAll<ButtonController>())
                {
                    if (b == null || b.background == null || b.background.sprite == null || b.text == null || b.text.font == null) continue;
                    string path = Path(b.transform);
                    string low = path.ToLowerInvariant();
                    int score = 0;
                    if (low.Contains("menu")) score += 4;
                    if (low.Contains("mainmenu") || low.Contains("pause")) score += 4;
                    if (b.background.type == Image.Type.Sliced) score += 2;
                    if (low.Contains("evidence") || low.Contains("case") || low.Contains("window")) score -= 3;
                    // Only a strictly higher score replaces the best, so the first of equal scores
                    // wins. A path through "MainMenu" with a sliced background scores 4 + 4 + 2 =
                    // 10.
                    if (score > bestScore) { best = b; bestScore = score; bestPath = path; }
                }
                if (best == null) { Plugin.L.LogInfo("[QUICK] no game menu button found, keeping the red look"); return; }

                font = best.text.font;

                if (!game) { Plugin.L.LogInfo($"[QUICK] red look with the game font '{font.name}' from '{bestPath}'"); return; }
                Panel = new Color(0.10f, 0.07f, 0.22f, 0.94f);
                Lit = new Color(0.40f, 0.08f, 0.20f, 0.97f);
                Ink = InkLit = Color.white;
                Edge = new Color(1f, 0.42f, 0.58f, 1f);
                EdgeDim = new Color(0.60f, 0.16f, 0.24f, 0.80f);
                shape = best.background.sprite;
                Plugin.L.LogInfo($"[QUICK] game look from '{bestPath}' score {bestScore}: panel {best.background.color}, text {best.text.color}, lit {Lit}, sprite '{shape.name}', font '{font.name}'");
            }
            catch (Exception e) { Plugin.L.LogWarning("[QUICK] game look failed, keeping the red look: " + e.Message); }
        }

        private static string Path(Transform t)
        {
            string p = t.name;
            // The path holds the object and at most six of its parents.
            for (int i = 0; i < 6 && t.parent != null; i++) { t = t.parent; p = t.name + "/" + p; }
            return p;
        }

        // The sprite the game draws its buttons with, sliced, so it resizes without its corners
        // stretching.
        private static Sprite Shape()
        {
            // This searches on at most 21 calls while no sprite is found, then keeps returning
            // null.
            if (shape != null || shapeTries++ > 20) return shape;
            try
            {
                foreach (var b in UnityEngine.Object.FindObjectsOfType<ButtonController>())
                {
                    var img = b == null ? null : b.background;
                    if (img == null || img.sprite == null || img.type != Image.Type.Sliced) continue;
                    // A border of all zeros would stretch the corners like a plain image.
                    if (img.sprite.border.sqrMagnitude < 1f) continue;
                    string n = (img.sprite.name + " " + img.gameObject.name).ToLowerInvariant();
                    if (n.Contains("highlight") || n.Contains("pointer") || n.Contains("select")
                        || n.Contains("outline") || n.Contains("frame") || n.Contains("corner")) continue;
                    shape = img.sprite;
                    Plugin.L.LogInfo($"[QUICK] button shape '{shape.name}' from '{img.gameObject.name}'");
                    break;
                }
            }
            catch { }
            return shape;
        }

        private static RectTransform Box(Transform parent, string name, Vector2 pos, Vector2 size, Color c)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            go.AddComponent<Image>().color = c;
            return rt;
        }

        private static TextMeshProUGUI Text(Transform parent, string name, Vector2 pos, Vector2 size, float fontSize)
        {
            // The one the game already uses, found on any of its own labels, so the text does not
            // turn Unity's stock greyscale face just because nothing has asked for it yet.
            if (font == null)
            {
                foreach (var t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
                    if (t != null && t.font != null) { font = t.font; break; }
            }
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var label = go.AddComponent<TextMeshProUGUI>();
            if (font != null) label.font = font;
            label.fontSize = fontSize;
            // Text shrinks to fit, between 12 and the given size.
            label.enableAutoSizing = true;
            label.fontSizeMin = 12;
            label.fontSizeMax = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Color.white;
            // Labels take no raycasts, so only the boxes under them can be hit.
            label.raycastTarget = false;
            return label;
        }
    }
}
