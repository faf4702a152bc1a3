namespace Milerex.Launcher.Update;

/// <summary>Where the game client stands against the server's manifest.</summary>
public enum ClientState
{
    /// <summary>The manifest could not be had.</summary>
    Unavailable,
    /// <summary>The launcher is not installed here, or the game executable is missing.</summary>
    NotInstalled,
    UpdateAvailable,
    Ready,
    /// <summary>What a clean scan answers: the same state as <see cref="Ready"/>.</summary>
    UpToDate = Ready,
}
