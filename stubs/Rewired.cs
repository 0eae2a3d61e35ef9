// Stand-in for Rewired, the game's controller library: pads with named buttons and two sticks,
// pressed and held by the start and the tests.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rewired
{
    public static class ReInput
    {
        public static ControllerHelper controllers { get; } = new ControllerHelper();

        public sealed class ControllerHelper
        {
            // The pads plugged in, set by the start and the tests.
            public List<Joystick> Joysticks { get; } = new List<Joystick>();

            public Joystick GetJoystick(int index) => index < Joysticks.Count ? Joysticks[index] : null;

            internal void EndFrame() => Joysticks.ForEach(j => j.EndFrame());
        }
    }

    public sealed class ControllerElementIdentifier
    {
        public string name { get; internal set; }
    }

    public sealed class Button
    {
        public ControllerElementIdentifier elementIdentifier { get; internal set; }
    }

    public sealed class Joystick
    {
        // The layout of a pad that names no buttons of its own.
        private static readonly string[] Standard = { "A", "B", "X", "Y", "LB", "RB", "Back", "Start",
            "Left Stick", "Right Stick", "D-Pad Up", "D-Pad Right", "D-Pad Down", "D-Pad Left" };

        private readonly HashSet<int> pressed = new HashSet<int>(), held = new HashSet<int>();
        private readonly float[] axes = new float[4];

        public Joystick(string name, string hardwareName, params string[] buttons)
        {
            this.name = name;
            this.hardwareName = hardwareName;
            Buttons = (buttons.Length > 0 ? buttons : Standard)
                .Select(b => new Button { elementIdentifier = new ControllerElementIdentifier { name = b } }).ToList();
        }

        public string name { get; }
        public string hardwareName { get; }
        public IList<Button> Buttons { get; }
        public int buttonCount => Buttons.Count;

        public bool GetButton(int index) => pressed.Contains(index) || held.Contains(index);
        public bool GetButtonDown(int index) => pressed.Contains(index);
        // Axes 0 and 1 are the left stick, 2 and 3 the right.
        public float GetAxisRaw(int index) => axes[index];

        // Set by the start and the tests. A button is named as it is on the pad, spaces aside:
        // a press lasts the coming frame, a hold until it is let go; a stick stays where it is put.
        public void Press(string button) => pressed.Add(Index(button));

        public void Hold(string button, bool down)
        {
            if (down) held.Add(Index(button)); else held.Remove(Index(button));
        }

        public void SetAxis(int index, float value) => axes[index] = value;

        private int Index(string button)
        {
            string key = button.Replace(" ", "");
            for (int i = 0; i < Buttons.Count; i++)
                if (Buttons[i].elementIdentifier.name.Replace(" ", "").Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
            throw new ArgumentException($"no button '{button}' on {name}");
        }

        internal void EndFrame() => pressed.Clear();
    }
}
