namespace Cross_platform.Game.Audio;

/// <summary>The volume channel a sound plays on.</summary>
public enum AudioCategory
{
    Sfx,
    Ui,
    Music,
}
