/*
 * Runs the quick menu end to end on the stub engine. Each case calls Start, which can take
 * settings text, leave out the hook mod or name a pad. It then feeds keys, pad buttons, stick
 * axes, mouse positions and frames, and checks four things: whether the menu is open, the wedge
 * and tab labels, the game's input and player flags, and the log. The first group covers one job a
 * test. The second pins the rules those jobs rest on: which game screens hold the pad, the aim
 * threshold and the timing windows. Game singletons and Session state are static, so every case
 * calls Start again before changing a flag.
 */
using System;
using System.IO;
using System.Linq;
using Rewired;
using SoDQuickMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static QuickMenuTests.Session;

namespace QuickMenuTests
{
    public class MenuTests
    {
        // --- one test a job ------------------------------------------------------------ //

        [Fact]
        public void LoadingBindsTheSettingsAndPutsTheMenuInTheFrameLoop()
        {
            // hooks: false leaves the hook mod out, so only the defaults that Bind writes are in
            // play.
            Start(hooks: false);
            string cfg = File.ReadAllText(Cfg);
            // Bind writes each missing setting into the file as the plug-in loads, with its
            // description as a "##" line.
            foreach (var line in new[] { "OpenKey = G", "DPadDown = true", "XYOnCaseBoard = true", "Style = Red",
                         "Pages = Auto", "MaxPerRing = 12", "TestEntries = 0", "## Opens and closes the quick menu." })
                Assert.Contains(line, cfg);
            var menu = Assert.Single(UnityEngine.Object.FindObjectsOfType<Menu>());
            Assert.True(menu.gameObject.activeInHierarchy);
            // The X+Y button notice is only checked after one frame has run.
            Step();
            Assert.Contains("[QUICK] X+Y on the case board uses buttons 2 and 3", Log);
            Assert.DoesNotContain("[Warning", Log);
        }

        [Fact]
        public void EntriesComeFromAnotherModsHookAndHideWhileTheirLabelIsEmpty()
        {
            Start();
            Key(KeyCode.G);
            Assert.Contains("[QUICK] 4 entries from Hook Mod (page 'Hooked')", Log);
            // Only three wedges show, because the hook's fourth entry asks for a page of its own,
            // the second tab.
            Assert.Equal(new[] { "Count 0", "Boom", "Shy" }, Wedges());
            Assert.Equal(new[] { "Hooked", "Own page" }, Tabs());

            // An empty label and a label that throws both hide Shy; each round closes and reopens
            // the menu, so the changed label is read on opening.
            foreach (var shy in new Func<string>[] { () => "", () => throw new InvalidOperationException() })
            {
                Key(KeyCode.G);
                QuickMenuHook.Shy = shy;
                Key(KeyCode.G);
                Assert.Equal(new[] { "Count 0", "Boom" }, Wedges());
            }
            Key(KeyCode.G);
            QuickMenuHook.Shy = () => "Shy again";
            // The Count label follows the hook's value at the next opening, here 5.
            QuickMenuHook.Count = 5;
            Key(KeyCode.G);
            Assert.Equal(new[] { "Count 5", "Boom", "Shy again" }, Wedges());
        }

        [Fact]
        public void TheOpenKeyOpensAndClosesOnlyWhilePlaying()
        {
            Start(hooks: false);
            Key(KeyCode.G);
            Assert.True(IsOpen);
            Key(KeyCode.G);
            Assert.False(IsOpen);

            // Each state below stops the key, and every case starts a fresh session so only one
            // holds at a time.
            var inWay = new Action[]
            {
                () => MainMenuController.Instance.mainMenuActive = true,
                () => SessionData.Instance.isCityEdit = true,
                () => SessionData.Instance.isFloorEdit = true,
                () => UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(Field<TMP_InputField>()),
                () => UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(Field<InputField>()),
                () => Player.Instance.computerInteractable = new Interactable(),
                () => Player.Instance.isCrunchingDatabase = true,
            };
            foreach (var block in inWay)
            {
                Start(hooks: false);
                block();
                Key(KeyCode.G);
                Assert.False(IsOpen);
            }

            // With OpenKey set to H in the settings text, G does nothing.
            Start("[Controls]; OpenKey = H", hooks: false);
            Key(KeyCode.G);
            Assert.False(IsOpen);
            Key(KeyCode.H);
            Assert.True(IsOpen);
        }

        [Fact]
        public void ThePadOpensWithDPadDownOrWithXAndYOnTheCaseBoard()
        {
            Start(hooks: false);
            Button("D-Pad Down");
            Assert.True(IsOpen);
            Button("D-Pad Down");
            Assert.False(IsOpen);
            // Off the case board, X then Y does not open.
            Pad.Press("X");
            Button("Y");
            Assert.False(IsOpen);

            Start(hooks: false);
            // Any selected UI object, not only a text field, stops D-Pad Down.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(new GameObject("Toolbar"));
            Button("D-Pad Down");
            Assert.False(IsOpen);

            Start(hooks: false);
            InterfaceController.Instance.desktopMode = true;
            Button("D-Pad Down");
            Assert.False(IsOpen);
            Pad.Press("X");
            Button("Y");
            Assert.True(IsOpen);
            // With the menu open, X pressed and held then Y closes it again.
            Pad.Hold("X", true);
            Pad.Press("X");
            Button("Y");
            Assert.False(IsOpen);
            // A second Y while X is still held does not pair with X's old press.
            Button("Y");
            Pad.Hold("X", false);
            Assert.False(IsOpen);

            // Both must be held, and pressed within a quarter of a second.
            Pad.Press("X");
            Step();
            Button("Y");
            Assert.False(IsOpen);
            Pad.Press("X");
            Pad.Hold("X", true);
            // The held X was pressed before Step(2), outside the window, so Y alone does not open.
            Step(2);
            Button("Y");
            Pad.Hold("X", false);
            Assert.False(IsOpen);
        }

        [Fact]
        public void TheStickOrMouseAimsAndUseRunsTheEntry()
        {
            Start();
            Key(KeyCode.G);
            // Axis 1 at full deflection aims at the top wedge, Count 0.
            Pad.SetAxis(1, 1);
            Step();
            Assert.Equal("Count 0", Picked());
            Button("A");
            Assert.False(IsOpen);
            // Use ran the hook once, taking Count from 0 to 1, and closed the menu.
            Assert.Equal(1, QuickMenuHook.Count);
            Assert.Contains("[QUICK] ran 'hook.count'", Log);

            // Clockwise from the top: Boom at the lower right, Shy at the lower left.
            Pad.SetAxis(1, 0);
            Key(KeyCode.G);
            MouseTo(-300, -170);
            Step();
            Assert.Equal("Shy", Picked());
            // Boom throws; the failure is logged and the menu still closes.
            MouseTo(300, -170);
            Key(KeyCode.Mouse0);
            Assert.False(IsOpen);
            Assert.Contains("[QUICK] 'hook.boom' failed: boom", Log);
            // Input comes back one frame after the close.
            Step();
            Assert.True(InputController.Instance.enableInput);

            Pad.SetAxis(1, 1);
            // B, Escape and a right click each close without running anything, so Count stays 1.
            foreach (var close in new Action[] { () => Button("B"), () => Key(KeyCode.Escape), () => Key(KeyCode.Mouse1) })
            {
                Key(KeyCode.G);
                close();
                Assert.False(IsOpen);
            }
            Assert.Equal(1, QuickMenuHook.Count);
            Key(KeyCode.G);
            // Return uses the pick still held by axis 1, Count 0, so Count goes to 2.
            Key(KeyCode.Return);
            Assert.Equal(2, QuickMenuHook.Count);
        }

        [Fact]
        public void AutoOffAndOnePerModLayTheEntriesOutOnPages()
        {
            // Paginate's worked example: with 10 a ring, a mod of 3 stays on the main page and a
            // mod of 21 gets three pages of its own.
            Start("[Pages]; MaxPerRing = 10; [Debug]; TestEntries = 21");
            QuickMenuHook.Page = null;
            Key(KeyCode.G);
            // 28 is the hook's 3 + 1, the 21 test entries and the Test Page's 3; 21 over rings of
            // 10 splits as 10, 10 and 1.
            Assert.Contains("opened with 28 entries on 6 pages: Main (3), Own page (1), Test Mod 1 (10), Test Mod 2 (10), Test Mod 3 (1), Test Page (3)", Log);

            // The ring holds at least 6, whatever the setting says, and a mod of more than half
            // of that leaves a crowded main page.
            Start("[Pages]; MaxPerRing = 2; [Debug]; TestEntries = 5");
            QuickMenuHook.Page = null;
            Key(KeyCode.G);
            // MaxPerRing 2 is raised to 6, and the test mod's 5 is more than 3, so it takes a page
            // and Main keeps the hook's 3.
            Assert.Contains("on 4 pages: Main (3), Own page (1), Test Mod (5), Test Page (3)", Log);

            Start("[Pages]; Pages = Off; [Debug]; TestEntries = 2");
            Key(KeyCode.G);
            // 9 is the hook's 4, 2 test entries and the Test Page's 3; with pages off the log line
            // ends after the count, with no page list.
            Assert.Contains("opened with 9 entries" + Environment.NewLine, Log);
            Assert.Equal(9, Wedges().Length);
            Assert.Empty(Tabs());

            Start("[Pages]; Pages = OnePerMod; [Debug]; TestEntries = 2");
            QuickMenuHook.Page = null;
            Key(KeyCode.G);
            // One page a mod: with Page null the hook's entries go under "Hook Mod", and no Main
            // tab is left.
            Assert.Equal(new[] { "Hook Mod", "Own page", "Test Mod", "Test Page" }, Tabs());
        }

        [Fact]
        public void BumpersKeysWheelAndTabsTurnThePageAndTheLastComesBack()
        {
            Start("[Debug]; TestEntries = 2");
            Key(KeyCode.G);
            Assert.Equal(new[] { "Main", "Hooked", "Own page", "Test Page" }, Tabs());
            // Each turn is checked by the first wedge of the page it lands on: Q, LB and a scroll
            // up go back, and E, RB and a scroll down go forward.
            var turns = new (Action turn, string first)[]
            {
                (() => Key(KeyCode.Q), "Own page 1"),
                (() => Key(KeyCode.E), "Test 1"),
                (() => Button("RB"), "Count 0"),
                (() => Button("LB"), "Test 1"),
                (() => { Input.mouseScrollDelta = new Vector2(0, -1); Step(); }, "Count 0"),
                (() => { Input.mouseScrollDelta = new Vector2(0, 1); Step(); }, "Test 1"),
            };
            foreach (var (turn, first) in turns)
            {
                turn();
                Assert.Equal(first, Wedges()[0]);
            }

            // The mouse is set at an offset from the Tab2 box's anchored position, and the click
            // turns to that tab's page without closing.
            var tab = (RectTransform)Shown().Single(s => s.box == "Tab2").text.transform.parent;
            MouseTo(tab.anchoredPosition.x + 100, tab.anchoredPosition.y + 20);
            Key(KeyCode.Mouse0);
            Assert.Equal("Own", Wedges()[0]);
            Assert.True(IsOpen);

            // Closing and reopening comes back on the last page shown.
            Key(KeyCode.G);
            Key(KeyCode.G);
            Assert.Equal("Own", Wedges()[0]);
        }

        [Fact]
        public void TheControlsAreHeldWhileOpenAndComeBackOnceTheButtonIsLetGo()
        {
            Start(hooks: false);
            var events = UnityEngine.EventSystems.EventSystem.current;
            Key(KeyCode.G);
            Assert.False(InputController.Instance.enableInput);
            Assert.False(Player.Instance.canMove || Player.Instance.canLook || events.sendNavigationEvents);
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // B pressed and held over three steps closes the menu, but input stays off while B is
            // down, so the press does not reach the game.
            Pad.Press("B");
            Pad.Hold("B", true);
            Step(3);
            Assert.False(IsOpen);
            Assert.False(InputController.Instance.enableInput || Player.Instance.canMove);
            // After the release, one frame brings back input, movement, look and navigation, and
            // hides and locks the cursor again.
            Pad.Hold("B", false);
            Step();
            Assert.True(InputController.Instance.enableInput && Player.Instance.canMove && Player.Instance.canLook);
            Assert.True(events.sendNavigationEvents);
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            // On the case board the player is left as is; only input is held.
            Start(hooks: false);
            InterfaceController.Instance.desktopMode = true;
            Key(KeyCode.G);
            Assert.False(InputController.Instance.enableInput);
            Assert.True(Player.Instance.canMove && Player.Instance.canLook);
            // The cursor is also left as the game had it on the case board.
            Assert.False(Cursor.visible);
            Key(KeyCode.Escape);
            Step();
            Assert.True(InputController.Instance.enableInput);
        }

        [Fact]
        public void TheLookFollowsTheStyleAndThePad()
        {
            Start("[Look]; Style = Game");
            var game = GameButton();
            Key(KeyCode.G);
            var wedge = Shown().First(s => s.box == "Entry0").text;
            var panel = wedge.transform.parent.GetComponent<Image>();
            // The Game style takes the sprite and font of the game's own button.
            Assert.Same(game.background.sprite, panel.sprite);
            Assert.Equal(new Color(0.10f, 0.07f, 0.22f, 0.94f), panel.color);
            Assert.Same(game.text.font, wedge.font);

            Start();
            game = GameButton();
            Key(KeyCode.G);
            wedge = Shown().First(s => s.box == "Entry0").text;
            panel = wedge.transform.parent.GetComponent<Image>();
            // The default style (Red) keeps the game's font but no sprite, with its own panel and
            // title colours.
            Assert.Equal(new Color(0.08f, 0.06f, 0.10f, 0.92f), panel.color);
            Assert.Equal(new Color(1f, 0.55f, 0.65f, 1f), Shown().Single(s => s.box == "Title").text.color);
            Assert.Same(game.text.font, wedge.font);
            Assert.Null(panel.sprite);
            Assert.Contains("A or click to use, B to close", Text("Hint"));

            // A DualSense pad names its buttons Cross, Circle, L1 and R1 in the hint and the tab
            // labels.
            Start(pad: new Joystick("DualSense Wireless Controller", "Sony DualSense"));
            Key(KeyCode.G);
            Assert.Contains("Cross or click to use, Circle to close", Text("Hint"));
            Assert.Contains("L1 / R1", Text("Hint"));
            Assert.Equal(("L1", "R1"), (Text("TabLeft"), Text("TabRight")));
        }

        [Fact]
        public void TestEntriesAddUpToFortyAndAPageOfTheirOwn()
        {
            Start("[Debug]; TestEntries = 50", hooks: false);
            Key(KeyCode.G);
            // 50 is capped at 40, and the Test Page's 3 make 43.
            Assert.Contains("[QUICK] added 43 test entries", Log);
            Assert.Contains("opened with 43 entries", Log);
            Assert.Contains("Test Page", Tabs());

            // With the defaults and no hooks, nothing is added and the hint says so.
            Start(hooks: false);
            Key(KeyCode.G);
            Assert.Contains("opened with 0 entries", Log);
            Assert.DoesNotContain("test entries", Log);
            Assert.Equal("Nothing to do here right now", Text("Hint"));
        }

        // --- the rules the jobs rest on -------------------------------------------------- //

        [Fact]
        public void ThePadWaitsForTheGamesOwnScreensWhereTheKeyDoesNot()
        {
            var padOnly = new Action[]
            {
                () => Player.Instance.searchInteractable = new Interactable(),
                () => Player.Instance.phoneInteractable = new Interactable(),
                () => Player.Instance.genericActionInteractable = new Interactable(),
                () => Player.Instance.isLockpicking = true,
                () => Player.Instance.transitionActive = true,
                () => Player.Instance.setAlarmMode = true,
                () => BioScreenController.Instance.isOpen = true,
                () => InteractionController.Instance.dialogMode = true,
                () => Look(new EvidenceMultiPage()),
            };
            // In each of these states the pad is held, but G still opens.
            foreach (var block in padOnly)
            {
                Start(hooks: false);
                block();
                Button("D-Pad Down");
                Assert.False(IsOpen);
                Key(KeyCode.G);
                Assert.True(IsOpen);
            }

            // Plain evidence does not hold the pad, and on the case board the key opens even at a computer.
            Start(hooks: false);
            Look(new Evidence());
            Button("D-Pad Down");
            Assert.True(IsOpen);
            Start(hooks: false);
            InterfaceController.Instance.desktopMode = true;
            Player.Instance.computerInteractable = new Interactable();
            Key(KeyCode.G);
            Assert.True(IsOpen);
        }

        [Fact]
        public void AimAndUseRules()
        {
            Start();
            Key(KeyCode.G);
            // A stick pushed less than half way, or a mouse near the middle, picks nothing.
            Pad.SetAxis(0, 0.4f);
            MouseTo(40, 60);
            Step();
            Assert.Null(Picked());
            // The right stick counts when it is pushed further; letting go keeps the pick.
            Pad.SetAxis(3, -0.9f);
            Pad.SetAxis(2, 0.6f);
            Step();
            Pad.SetAxis(0, 0);
            Pad.SetAxis(2, 0);
            Pad.SetAxis(3, 0);
            Step();
            Assert.Equal("Boom", Picked());
            // Close wins over use in the same frame.
            Pad.Press("A");
            Button("B");
            Assert.False(IsOpen);
            Assert.DoesNotContain("hook.boom", Log);

            // A press within 0.15 s of opening is not taken.
            Key(KeyCode.G);
            // Straight up would pick Count 0, but the Return in a 0.1 s frame comes too soon, so
            // the count stays 0.
            MouseTo(0, 300);
            Input.Press(KeyCode.Return);
            Frame.Step(0.1f);
            Assert.True(IsOpen);
            Assert.Equal(0, QuickMenuHook.Count);
        }

        [Fact]
        public void ReopeningBeforeTheRestoreKeepsWhatTheGameHad()
        {
            Start(hooks: false);
            InterfaceController.Instance.desktopMode = true;
            Key(KeyCode.G);
            // Return stays held through the close and the reopening, so the restore waits; the
            // second opening must not take input being off as the game's own state.
            Input.Hold(KeyCode.Return, true);
            Key(KeyCode.Escape);
            Key(KeyCode.G);
            Key(KeyCode.Escape);
            Input.Hold(KeyCode.Return, false);
            Step();
            Assert.True(InputController.Instance.enableInput && UnityEngine.EventSystems.EventSystem.current.sendNavigationEvents);

            // A switch that turns input off again soon after is told of in the log.
            InputController.Instance.enableInput = false;
            Step();
            Assert.Contains("[QUICK] input is now off", Log);
        }

        [Fact]
        public void LeavingPlayClosesTheMenuAndTheRestoreWaitsForPlay()
        {
            Start(hooks: false);
            Key(KeyCode.G);
            // Leaving play closes the menu, but the restore waits until startedGame is true again.
            SessionData.Instance.startedGame = false;
            Step();
            Assert.False(IsOpen);
            Assert.False(InputController.Instance.enableInput);
            SessionData.Instance.startedGame = true;
            Step();
            Assert.True(InputController.Instance.enableInput && Player.Instance.canMove);
        }

        [Fact]
        public void PadButtonsAreFoundByTheirNames()
        {
            Start("[Debug]; TestEntries = 2", pad: new Joystick("Pad", "Generic", "Cross", "Circle", "L1", "R1", "D-Pad Down"));
            Button("D-Pad Down");
            // Neither X nor Y is among the names, so the X+Y pair cannot be used, and every button
            // name is logged.
            Assert.Contains("[QUICK] X or Y not found on the controller, buttons: Cross, Circle, L1, R1, D-Pad Down", Log);
            Button("R1");
            Assert.Equal("Count 0", Wedges()[0]);
            // L1 and R1 sit at positions 2 and 3 in the list Cross, Circle, L1, R1, D-Pad Down,
            // counted from 0.
            Assert.Contains("[QUICK] page buttons 2 and 3", Log);
        }

        /// <summary>
        /// An object with a text field component, for the event system to select.
        /// </summary>
        private static GameObject Field<T>() where T : Component
        {
            var go = new GameObject("Field");
            go.AddComponent<T>();
            return go;
        }

        /// <summary>
        /// Makes the player look at an object holding the given evidence.
        /// </summary>
        private static void Look(Evidence evidence) =>
            InteractionController.Instance.currentLookingAtInteractable =
                new InteractableController { interactable = new Interactable { evidence = evidence } };
    }
}
