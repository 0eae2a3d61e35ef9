// The host's part, through the stand-ins of stubs/: the loader loads the quick menu and the
// example plug-in below, the game is put in play, and the player's input comes from standard
// input, one line a frame (README lists the words).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// The game in play, with a pad and one button of the game's menu, whose look the menu takes.
SessionData.Instance = new SessionData { startedGame = true };
Player.Instance = new Player();
InputController.Instance = new InputController { enableInput = true };
InterfaceController.Instance = new InterfaceController();
EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();
var pad = new Joystick("Xbox Controller", "XInput Gamepad");
ReInput.controllers.Joysticks.Add(pad);
Cursor.visible = false;
Cursor.lockState = CursorLockMode.Locked;
var button = Child(Child(new GameObject("MainMenu"), "Panel"), "ContinueButton");
var game = button.AddComponent<ButtonController>();
game.background = button.AddComponent<Image>();
game.background.type = Image.Type.Sliced;
game.background.sprite = new Sprite { name = "RoundedButton", border = new Vector4(14, 14, 14, 14) };
game.text = Child(button, "Label").AddComponent<TextMeshProUGUI>();
game.text.font = new TMP_FontAsset { name = "GameFont SDF" };
Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);

IL2CPPChainloader.Instance.LoadPlugins(typeof(SoDQuickMenu.Plugin).Assembly);
IL2CPPChainloader.Instance.LoadPlugins(typeof(Torch.TorchPlugin).Assembly);

string line;
while ((line = Console.ReadLine()) != null)
{
    int frames = 1;
    bool show = false;
    foreach (var word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        string[] kv = word.Split('=', 2);
        string value = kv.Length > 1 ? kv[1] : "";
        try
        {
            switch (kv[0])
            {
                case "click": Input.Press(KeyCode.Mouse0); break;
                case "rclick": Input.Press(KeyCode.Mouse1); break;
                case "mouse": var m = Pair(value); Input.mousePosition = new Vector3(m.x, m.y, 0); break;
                case "wheel": Input.mouseScrollDelta = new Vector2(0, float.Parse(value, CultureInfo.InvariantCulture)); break;
                case "pad": pad.Press(value); break;
                case "stick": var s = Pair(value); pad.SetAxis(0, s.x); pad.SetAxis(1, s.y); break;
                case "wait": frames = int.Parse(value); break;
                case "board": InterfaceController.Instance.desktopMode = value == "on"; break;
                case "show": show = true; break;
                default: Input.Press(Enum.Parse<KeyCode>(word, true)); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
        {
            Console.WriteLine($"? '{word}' is not understood");
        }
    }
    // A frame lasts a fifth of a second, so that a line typed after the opening one counts.
    for (int i = 0; i < frames; i++) Frame.Step(0.2f);
    if (show) Show();
}

static GameObject Child(GameObject parent, string name)
{
    var go = new GameObject(name);
    go.transform.SetParent(parent.transform, false);
    return go;
}

static Vector2 Pair(string text)
{
    var p = text.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    return new Vector2(p[0], p[1]);
}

// Each text the menu shows, with its box's name, position, colour and scale.
static void Show()
{
    var texts = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Where(t => InMenu(t.transform)).ToList();
    if (texts.Count == 0) Console.WriteLine("menu: closed");
    foreach (var t in texts)
    {
        var box = t.transform.parent.GetComponent<Image>() != null ? t.transform.parent : t.transform;
        var color = box.GetComponent<Image>()?.color ?? t.color;
        Console.WriteLine($"menu: {box.name,-8} at {((RectTransform)box).anchoredPosition,-12} {color} x{box.localScale.x:0.00}  {t.text.Replace("\n", " / ")}");
    }
}

static bool InMenu(Transform t)
{
    for (; t != null; t = t.parent)
        if (t.name == "SoDQuickMenu") return true;
    return false;
}

namespace Torch
{
    // An example plug-in that offers entries to the quick menu.
    [BepInPlugin("example.torch", "Torch", "1.0.0")]
    public sealed class TorchPlugin : BasePlugin
    {
        internal static ManualLogSource L;
        internal static bool Lit;
        internal static int Flares = 3, Signals;

        public override void Load()
        {
            L = Log;
            L.LogInfo("Torch ready");
        }
    }

    // Read by the quick menu: (id, label, run), and a fourth item for an entry on a page of its own.
    public static class QuickMenuHook
    {
        public static IEnumerable<object> Entries() => new object[]
        {
            ("torch.toggle", (Func<string>)(() => TorchPlugin.Lit ? "Torch off" : "Torch on"),
                (Action)(() => { TorchPlugin.Lit = !TorchPlugin.Lit; TorchPlugin.L.LogInfo("the torch is " + (TorchPlugin.Lit ? "lit" : "out")); })),
            ("torch.flare", (Func<string>)(() => $"Flare ({TorchPlugin.Flares} left)"),
                (Action)(() => TorchPlugin.L.LogInfo($"a flare goes up, {--TorchPlugin.Flares} left"))),
            ("torch.signal", (Func<string>)(() => "Signal"),
                (Action)(() => TorchPlugin.L.LogInfo($"three short flashes, signal {++TorchPlugin.Signals} sent")), "Signals"),
        };
    }
}
