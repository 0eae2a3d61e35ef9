// One game session a test: the plug-in loaded with the stand-in loader's method, the game put in
// play, the frames stepped with input set on the stand-ins, and what the menu shows read back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Rewired;
using SoDQuickMenu;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// The engine, the game and Menu keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickMenuTests
{
    // Another mod beside the tests, offering entries.
    [BepInPlugin("test.hooks", "Hook Mod", "1.0")]
    public sealed class HookPlugin : BasePlugin
    {
        /// <summary>
        /// Loaded along with the quick menu only when Session.Start is called with hooks set; it
        /// does nothing of its own.
        /// </summary>
        public override void Load() { }
    }

    public static class QuickMenuHook
    {
        public static string Page { get; set; }
        public static int Count;
        public static Func<string> Shy;

        /// <summary>
        /// Five entries for the tests: one counts its runs, one throws when run, one takes its
        /// label from Shy, one names a page of its own, and the last gives a plain string where the
        /// others give a Func&lt;string&gt; as label.
        /// </summary>
        public static IEnumerable<object> Entries() => new object[]
        {
            ("hook.count", (Func<string>)(() => $"Count {Count}"), (Action)(() => Count++)),
            ("hook.boom", (Func<string>)(() => "Boom"), (Action)(() => throw new InvalidOperationException("boom"))),
            ("hook.shy", (Func<string>)(() => Shy()), (Action)(() => { })),
            ("hook.own", (Func<string>)(() => "Own"), (Action)(() => { }), "Own page"),
            ("hook.bad", "not a label", (Action)(() => { })),
        };
    }

    internal static class Session
    {
        public static readonly string Cfg = Path.Combine("BepInEx", "config", "alnotra.sod.quickmenu.cfg");
        // Menu's session state, as it is before anything has run.
        private static readonly FieldInfo[] statics = typeof(Menu).GetFields(BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Read once, when Session is first used, so each value is the one from before any Start.
        /// </summary>
        private static readonly object[] fresh = statics.Select(f => f.GetValue(null)).ToArray();
        private static StringWriter log;

        public static Joystick Pad;
        public static string Log => log.ToString();

        // A new session with these lines in the settings file; hooks loads the mod above as well.
        public static void Start(string settings = "", bool hooks = true, Joystick pad = null)
        {
            foreach (var g in Resources.FindObjectsOfTypeAll<GameObject>()) UnityEngine.Object.Destroy(g);
            // A list field keeps the very object held in fresh, so putting it back would restore
            // whatever a test added; it is emptied instead, and every other field is set back to
            // its first value.
            for (int i = 0; i < statics.Length; i++)
                if (fresh[i] is IList list) list.Clear(); else statics[i].SetValue(null, fresh[i]);
            // The loaded plug-ins are forgotten so that the loads at the end of Start load them
            // again.
            IL2CPPChainloader.Instance.Plugins.Clear();
            QuickMenuHook.Page = "Hooked";
            QuickMenuHook.Count = 0;
            QuickMenuHook.Shy = () => "Shy";

            // Every game singleton is made anew, so no flag or state carries over from the test
            // before.
            SessionData.Instance = new SessionData { startedGame = true };
            MainMenuController.Instance = new MainMenuController();
            Player.Instance = new Player();
            InputController.Instance = new InputController();
            InterfaceController.Instance = new InterfaceController();
            InteractionController.Instance = new InteractionController();
            BioScreenController.Instance = new BioScreenController();
            EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
            Pad = pad ?? new Joystick("Xbox Controller", "XInput Gamepad");
            // Only this session's pad stays plugged in, so GetJoystick(0) returns it.
            ReInput.controllers.Joysticks.Clear();
            ReInput.controllers.Joysticks.Add(Pad);
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            // MouseTo places the mouse relative to this point.
            Input.mousePosition = new Vector3(960, 540, 0);

            Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
            // Settings are passed on one line: "A = 1; B = 2" is written as two lines of the file.
            File.WriteAllText(Cfg, settings.Replace("; ", "\n"));
            log = new StringWriter();
            // Set before the loads, so whatever is written to the console while loading is caught
            // in Log.
            Console.SetOut(log);
            IL2CPPChainloader.Instance.LoadPlugins(typeof(Plugin).Assembly);
            if (hooks) IL2CPPChainloader.Instance.LoadPlugins(typeof(Session).Assembly);
        }

        public static void Step(int frames = 1)
        {
            // A frame of 0.2 seconds, as in the example host; a count of zero or less steps
            // nothing.
            for (int i = 0; i < frames; i++) Frame.Step(0.2f);
        }

        /// <summary>
        /// Key and Button each press once and step a single frame, the one frame a press lasts.
        /// </summary>
        public static void Key(KeyCode key)
        {
            Input.Press(key);
            Step();
        }

        public static void Button(string name)
        {
            Pad.Press(name);
            Step();
        }

        /// <summary>
        /// For example, MouseTo(100, -50) puts the mouse at (1060, 490).
        /// </summary>
        public static void MouseTo(float x, float y) => Input.mousePosition = new Vector3(960 + x, 540 + y, 0);

        /// <summary>
        /// Any Canvas at all counts as the menu being open.
        /// </summary>
        public static bool IsOpen => UnityEngine.Object.FindObjectsOfType<Canvas>().Length > 0;

        // The menu's texts by the name of their box.
        public static List<(string box, TextMeshProUGUI text)> Shown() =>
            UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>()
                .Where(t => t.transform.parent?.GetComponent<Canvas>() != null || t.transform.parent?.parent?.GetComponent<Canvas>() != null)
                .Select(t => (t.transform.parent.GetComponent<Image>() != null ? t.transform.parent.name : t.name, t)).ToList();

        /// <summary>
        /// Throws when no box or more than one box has that name.
        /// </summary>
        public static string Text(string box) => Shown().Single(s => s.box == box).text.text;
        public static string[] Wedges() => Shown().Where(s => s.box.StartsWith("Entry")).Select(s => s.text.text).ToArray();
        /// <summary>
        /// Length 4 keeps names made of "Tab" and one more character, such as "Tab1", and drops
        /// "Tab10".
        /// </summary>
        public static string[] Tabs() => Shown().Where(s => s.box.StartsWith("Tab") && s.box.Length == 4).Select(s => s.text.text).ToArray();
        /// <summary>
        /// The picked entry is the one whose box is scaled above 1; with none the default tuple's
        /// null text gives null, and with two the call throws.
        /// </summary>
        public static string Picked() => Shown().SingleOrDefault(s => s.box.StartsWith("Entry") && s.text.transform.parent.localScale.x > 1).text?.text;

        // A button of the game's main menu, whose look the menu takes. The main menu is hidden
        // while the game is in play.
        public static ButtonController GameButton()
        {
            var root = new GameObject("MainMenu");
            // Set inactive before the button is added, so everything below it sits under a hidden
            // parent.
            root.SetActive(false);
            var go = new GameObject("Continue");
            go.transform.SetParent(root.transform, false);
            var b = go.AddComponent<ButtonController>();
            b.background = go.AddComponent<Image>();
            b.background.type = Image.Type.Sliced;
            b.background.sprite = new Sprite { name = "Rounded", border = new Vector4(8, 8, 8, 8) };
            var label = new GameObject("Label");
            label.transform.SetParent(go.transform, false);
            b.text = label.AddComponent<TextMeshProUGUI>();
            b.text.font = new TMP_FontAsset { name = "Game SDF" };
            return b;
        }
    }
}
