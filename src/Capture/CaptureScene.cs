using Microsoft.Xna.Framework;

namespace Cross_platform.Game.Capture;

/// <summary>
/// A single visual scenario. Its <see cref="Stage"/> action sets up the
/// state to be captured through the <see cref="ICaptureContext"/> it is handed.
/// </summary>
public sealed class CaptureScene
{
    /// <summary>Stable identifier used for filenames and <c>--scenes</c> filtering.</summary>
    public string Id { get; }

    /// <summary>Human-readable description, recorded in <c>metrics.json</c>.</summary>
    public string Description { get; }

    /// <summary>
    /// Extra frames to allow after staging before measurement starts. Lets a
    /// scene that triggers an animation show the settled state rather than the
    /// first frame of the transition.
    /// </summary>
    public int ExtraSettleFrames { get; }

    /// <summary>
    /// Invoked once on the staging frame. If it throws, the director logs the error and still
    /// settles, measures and shoots the scene.
    /// </summary>
    public Action<ICaptureContext> Stage { get; }

    public CaptureScene(string id, string description, Action<ICaptureContext> stage,
        int settleFrames = 0)
    {
        Id = id;
        Description = description;
        Stage = stage;
        // Added to the global settle frame count for this scene only. A negative value would
        // shorten the settle window.
        ExtraSettleFrames = settleFrames;
    }
}
