using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;
using Milerex.Launcher.Update;

namespace Milerex.Launcher;

// Display choice, scaling the window, and trapping the mouse to its edges.
public partial class MainWindow
{
    private bool _displayChosen;   // false = the client's own saved choice and window size are left alone
    private bool _windowed;
    private bool _doubleSize;
    private bool _lockMouse;

    // The display options are kept in the install record.
    private void LoadOptions() =>
        (_displayChosen, _windowed, _doubleSize, _lockMouse) = InstallRecord.LoadOptions();
    // The windowed-only options are greyed rather than hidden while fullscreen is chosen.
    private void ApplyOptions()
    {
        var state = CurrentPlay;
        OptionsPanel.IsVisible = _installedHere;
        OptionsPanel.IsEnabled = !state.Busy;
        // With no choice made, neither toggle is checked, and the client keeps its own setting.
        DisplayFullButton.IsChecked = _displayChosen && !_windowed;
        DisplayWindowButton.IsChecked = _displayChosen && _windowed;
        // Double size and lock mouse apply only in windowed mode; their stored values survive
        // while fullscreen is chosen.
        DoubleSizeToggle.IsEnabled = _windowed;
        LockMouseToggle.IsEnabled = _windowed;
        PaintBox(DoubleSizeBox, _doubleSize && _windowed, _windowed);
        PaintBox(LockMouseBox, _lockMouse && _windowed, _windowed);
    }

    private static void PaintBox(Border box, bool on, bool enabled)
    {
        // Each call allocates fresh brushes.
        box.Background = on ? new SolidColorBrush(Color.Parse("#D9531B"))
            : new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00));
        box.BorderBrush = new SolidColorBrush(Color.Parse(on ? "#FFA060" : enabled ? "#4A3426" : "#33261C"));
    }

    // A choice saves on the spot.
    private void OnDisplayChoice(object? sender, RoutedEventArgs e)
    {
        _displayChosen = true;
        // Any sender other than the windowed button means fullscreen.
        _windowed = sender == DisplayWindowButton;
        SaveOptions();
    }
    private void OnOptionToggle(object? sender, RoutedEventArgs e)
    {
        if (sender == DoubleSizeToggle) _doubleSize = DoubleSizeToggle.IsChecked == true;
        else _lockMouse = LockMouseToggle.IsChecked == true;
        SaveOptions();
    }

    private void SaveOptions()
    {
        // A copy not running from the install folder changes the options only for this session.
        if (_installedHere) InstallRecord.RecordOptions(_displayChosen, _windowed, _doubleSize, _lockMouse);
        var environment = _api.Environment;
        Log.Info(environment, $"launch options: {(!_displayChosen ? "client default" : _windowed ? "windowed" : "fullscreen")}, double size {_doubleSize}, lock mouse {_lockMouse}");
        // The toggles show the stored values again.
        DoubleSizeToggle.IsChecked = _doubleSize;
        LockMouseToggle.IsChecked = _lockMouse;
        ApplyOptions();
    }

    private string LaunchArguments(HbEnvironment environment)
    {
        return BuildLaunchArguments(
            environment.GameServerAddress, _installedHere,
            _displayChosen, _windowed, _doubleSize, _lockMouse);
    }

    // The client reads these from its command line. A copy not run from the install folder gets
    // only the server.
    internal static string BuildLaunchArguments(string server, bool installedHere, bool displayChosen,
        bool windowed, bool doubleSize, bool lockMouse)
    {
        // The server is always sent; the display flags only when running installed and a display
        // has been chosen.
        var arguments = "noupd -ip=" + server;
        if (!installedHere) return arguments;
        if (displayChosen) arguments += windowed ? " window" : " -display Fullscreen";
        // -dsz and -lockmouse are sent only in windowed mode, matching the greyed toggles.
        if (displayChosen && windowed && doubleSize) arguments += " -dsz";
        if (displayChosen && windowed && lockMouse) arguments += " -lockmouse";
        return arguments;
    }
}
