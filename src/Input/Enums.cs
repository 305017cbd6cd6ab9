namespace Cross_platform.Game.Input;

/// <summary>Everything a key or button can be bound to.</summary>
public enum GameAction
{
    Jump,
    Stop,
    Attack,
    Ability1,
    Ability2,
    Ability3,
    Ability4,
    Blink,
    CastOrMove,
    CycleTarget,
    CycleTargetBack,
    ClearTarget,
    CancelAim,
    ShowRanges,
    ToggleDebug,
    ToggleHelp,
    TogglePvp,
    Quit,
    HealthPotion,
    ManaPotion,
    ToggleInventory,
    ToggleQuestLog,
    ToggleCharacterSheet,
    ToggleGuild,
    ToggleCrafting,
    TogglePvpBoard,
    Loot,
    ToggleMap,
    MoveForward,
    MoveBack,
    MoveLeft,
    MoveRight,
}

/// <summary>The device the player last used.</summary>
public enum InputDevice
{
    KeyboardMouse,
    Gamepad,
}
