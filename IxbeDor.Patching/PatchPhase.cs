namespace IxbeDor.Patching;

/// <summary>
/// The step that a PatchProgress report comes from.
/// </summary>
public enum PatchPhase
{
    Checking,
    Downloading,
    Installing,
    RollingBack,
    Complete
}
