namespace Cross_platform.Game.UI.Kit;

public enum Align
{
    Left,
    Center,
    Right,
}

public enum ButtonStyle
{
    Normal,
    Primary,
    Danger,
    Tab,
}

public enum FrameStyle
{
    Panel,
    Button,
    Inset,
    Thin,
}

/// <summary>A direction for moving focus between controls.</summary>
public enum NavDir
{
    None,
    Up,
    Down,
    Left,
    Right,
}
