namespace Milerex.Launcher.Update;

/// <summary>Progress description streamed to the UI while an update
/// plan executes. <see cref="Fraction"/> is <see cref="Done"/> over
/// <see cref="Total"/>, clamped to the range 0..1.
/// </summary>
public readonly record struct UpdateProgress(string Message, long Done, long Total)
{
    /// <summary>
    /// Total of zero or less yields 0 instead of dividing by zero, e.g. Done 50, Total 0 gives 0.
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Done / Total, 0, 1);
}
