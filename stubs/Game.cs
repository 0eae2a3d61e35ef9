// Stand-ins for the game's own classes that the menu reads: plain holders of those fields, each
// with an Instance that the start and the tests set.
using System;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds game state as plain public fields, with most classes reached through a static Instance
/// that stays null until assigned; the player's enable methods set a single flag each.
/// </summary>
public sealed class SessionData
{
    public static SessionData Instance;
    public bool startedGame, isCityEdit, isFloorEdit;
}

public sealed class MainMenuController
{
    public static MainMenuController Instance;
    public bool mainMenuActive;
}

public sealed class InterfaceController
{
    public static InterfaceController Instance;
    // The case board.
    public bool desktopMode;
}

public sealed class InputController
{
    public static InputController Instance;
    public bool enableInput = true;
}

public sealed class BioScreenController
{
    public static BioScreenController Instance;
    public bool isOpen;
}

public sealed class Player
{
    public static Player Instance;
    public Interactable computerInteractable, searchInteractable, phoneInteractable, genericActionInteractable;
    public bool isCrunchingDatabase, isLockpicking, transitionActive, setAlarmMode;
    public bool canMove = true, canLook = true;

    // The second argument changes nothing here.
    public void EnablePlayerMovement(bool enable, bool second) => canMove = enable;
    public void EnablePlayerMouseLook(bool enable, bool second) => canLook = enable;
}

public sealed class InteractionController
{
    public static InteractionController Instance;
    public bool dialogMode;
    public InteractableController currentLookingAtInteractable;
}

public sealed class InteractableController
{
    public Interactable interactable;
}

public sealed class Interactable
{
    public Evidence evidence;
}

public class Evidence : Il2CppObjectBase
{
    public Evidence() : base(IntPtr.Zero) { }
}

public sealed class EvidenceMultiPage : Evidence { }

public sealed class ButtonController : MonoBehaviour
{
    public Image background;
    public TextMeshProUGUI text;
}
