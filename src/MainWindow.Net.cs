/*
 * Keeps one PlayState per environment id and paints the PLAY band from the state of the
 * environment shown. A background loop calls RefreshManifestStateAsync every 60 seconds until
 * _pollCts is cancelled, skipping any environment whose Busy flag is set. That refresh turns the
 * manifest, the install location and the recorded version into Unavailable, NotInstalled, Ready or
 * UpdateAvailable. Report is the single path from progress and status into PlayState: it posts to
 * the UI thread, smooths the download rate and repaints only for the environment shown.
 * ApplyPlayPanel picks one of four band modes and hands off to PaintProgress or PaintReady.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;
using Milerex.Launcher.Update;

namespace Milerex.Launcher;

// Manifest polling, per-environment client state and the PLAY band.
public partial class MainWindow
{
    /// <summary>
    /// Serves both as the status text and as the error band's title when the manifest cannot be
    /// fetched.
    /// </summary>
    private const string UnavailableMessage = "The server is unavailable";

    private static readonly TimeSpan ManifestPollInterval = TimeSpan.FromSeconds(60);

    // Each environment's state lives in its own PlayState, so a download started for one keeps
    // its progress apart from the others.
    private PlayState StateFor(HbEnvironment environment)
    {
        // Created on first use and keyed by environment id, so environment instances with the same
        // id share one state.
        if (!_playStates.TryGetValue(environment.Id, out var state))
            _playStates[environment.Id] = state = new PlayState();
        return state;
    }

    /// <summary>
    /// Always the state of the environment _api points at, which is the only one the panel paints.
    /// </summary>
    private PlayState CurrentPlay => StateFor(_api.Environment);

    private void StartManifestPolling() => _ = PollManifestAsync(_pollCts.Token);

    private async Task PollManifestAsync(CancellationToken ct)
    {
        // Keeps the PLAY panel truthful when the client is removed, replaced or finishes downloading
        // while the launcher window is open, and surfaces an outage without waiting for a press.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Only _api's current environment is refreshed; the others keep their last state.
                await RefreshManifestStateAsync(_api, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Other failures are logged by exception type only and the loop keeps going, so
                // the next try comes a minute later.
                Log.Warn(_api.Environment, "manifest poll: " + ex.GetType().Name);
            }

            // The delay comes after the refresh, so the first check runs as soon as polling
            // starts.
            try { await Task.Delay(ManifestPollInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task RefreshManifestStateAsync(HbApiClient client, CancellationToken ct)
    {
        var environment = client.Environment;
        var state = StateFor(environment);
        if (state.Busy) return; // a check or download is already deciding this card

        var plan = await new UpdateService(client).TryFetchManifestAsync(ct);
        if (state.Busy) return; // a press started while the fetch was in flight - its result supersedes this one

        if (plan is not null)
            state.LatestVersion = ReleaseVersion.TryParse(plan.Version)?.Core ?? plan.Version;

        // Unavailable when there is no manifest. NotInstalled when not running from the install
        // folder or the game executable is missing. Ready when the recorded version equals the
        // manifest version as an exact string. UpdateAvailable otherwise.
        var next = plan is null
            ? ClientState.Unavailable
            : !Installer.IsInstalledHere() || !File.Exists(InstallPaths.GameExecutable(environment))
                ? ClientState.NotInstalled
                : InstallRecord.Load().VersionFor(environment.Id) == plan.Version
                    ? ClientState.Ready
                    : ClientState.UpdateAvailable;

        // The first answer always repaints, even when the result equals the state
        // RefreshClientPresence set.
        var neverChecked = !state.ManifestKnown;
        state.ManifestKnown = true;

        if (!neverChecked && next == state.Client) return; // nothing changed; avoid repainting every 60s

        if (next != state.Client)
            Log.Info(environment, $"manifest poll: {state.Client} -> {next}");

        state.Client = next;
        // A state change clears any earlier status and error, except Unavailable, which sets both.
        state.Status = next == ClientState.Unavailable ? UnavailableMessage : "";
        state.Error = next == ClientState.Unavailable;
        ApplyPlayPanel();
    }
    // Presence only, without the network: fills every card before the first manifest check answers.
    private void RefreshClientPresence()
    {
        // Covers every environment, not just the shown one, but leaves busy ones alone, since a
        // check or download owns those.
        foreach (var environment in HbEnvironment.All)
        {
            var state = StateFor(environment);
            if (!state.Busy)
                state.Client = Installer.IsInstalledHere() && File.Exists(InstallPaths.GameExecutable(environment))
                    ? ClientState.Ready
                    : ClientState.NotInstalled;
        }
        ApplyPlayPanel();
    }
    /// <summary>
    /// Also repaints the options through ApplyOptions, so it has to run after anything that changes
    /// Busy.
    /// </summary>
    private void ApplyPlayPanel()
    {
        var state = CurrentPlay;
        ApplyOptions();

        // PLAY rests until the first check has answered, so it never reads PLAY and then turns
        // into UPDATE a moment later.
        var awaitingCheck = !state.Busy && !state.ManifestKnown;

        if (state.Busy)
        {
            PlayButton.IsEnabled = false;
        }
        else if (awaitingCheck)
        {
            PlayButton.Content = Strings.T("play");
            PlayButton.IsEnabled = false;
            // The placeholder is written into the state so PaintProgress shows it. A status
            // already set is kept.
            if (state.Status.Length == 0) state.Status = "Checking for updates";
        }
        else
        {
            // Unavailable, and any state not listed, fall back to a disabled PLAY.
            var (button, enabled) = state.Client switch
            {
                ClientState.NotInstalled => (Strings.T("download_install"), true),
                ClientState.UpdateAvailable => (Strings.T("update"), true),
                ClientState.Ready => (Strings.T("play"), true),
                ClientState.Unavailable => (Strings.T("play"), false),
                _ => (Strings.T("play"), false),
            };
            PlayButton.Content = button;
            PlayButton.IsEnabled = enabled;
        }

        // Order of precedence: the open install strip, then busy or waiting, then error, then
        // ready. For example, an error reported while the strip is open still shows the strip.
        var mode = _installOpen ? BandMode.Install
            : state.Busy || awaitingCheck ? BandMode.Progress
            : state.Error ? BandMode.Error
            : BandMode.Ready;
        // The button is hidden in Install mode and while busy, so the progress band has the space.
        PlayButton.IsVisible = mode != BandMode.Install && !state.Busy;
        InstallConfirm.IsVisible = mode == BandMode.Install;
        InstallCancel.IsVisible = mode == BandMode.Install;
        BandProgress.IsVisible = mode == BandMode.Progress;
        BandReady.IsVisible = mode == BandMode.Ready;
        BandError.IsVisible = mode == BandMode.Error;
        BandInstall.IsVisible = mode == BandMode.Install;
        // The notes close while a check or download runs.
        if (mode == BandMode.Progress) ShowNotes(false);

        switch (mode)
        {
            case BandMode.Progress:
                PaintProgress(state);
                break;
            case BandMode.Error:
                ErrorTitle.Text = Strings.Status(state.Status);
                break;
            case BandMode.Ready:
                PaintReady(state);
                break;
        }
    }

    private void PaintReady(PlayState state)
    {
        ReadyTitle.Text = state.Status.Length > 0
            ? Strings.Status(state.Status)
            : state.Client switch
            {
                ClientState.NotInstalled => Strings.T("st_not_installed"),
                ClientState.UpdateAvailable => state.LatestVersion.Length > 0
                    ? Strings.F("st_update_ver", state.LatestVersion)
                    : Strings.T("st_update_avail"),
                _ => Strings.T("st_ready"),
            };
        ReadySub.Text = "";
        ReadySub.IsVisible = false;
    }

    // The transfer figures, a smoothed rate and an estimate sit on one quiet line under the
    // headline. Every status that reaches it is translated first.
    private void PaintProgress(PlayState state)
    {
        // A download status carries its file count after two spaces; it is split off so the
        // headline is translated on its own.
        var status = state.Status;
        var note = "";
        // Example: "Downloading  12 files" splits at index 11. The note becomes "12 files", is
        // reformatted through files_n with "12", and the headline becomes "Downloading".
        var split = status.IndexOf("  ", StringComparison.Ordinal);
        if (status.StartsWith("Downloading", StringComparison.Ordinal) && split > 0)
        {
            note = status[(split + 2)..].Trim();
            if (note.EndsWith(" files", StringComparison.Ordinal))
                note = Strings.F("files_n", note[..^" files".Length]);
            status = status[..split];
        }

        PatchStatus.Text = Strings.Status(status);
        // Figures appear only while busy with a known total; otherwise the bar runs indeterminate
        // and the lines are blanked.
        if (state.Busy && state.Progress.Total > 0)
        {
            PatchProgress.IsIndeterminate = false;
            PatchProgress.Value = state.Progress.Fraction * 100;
            // The kicker truncates: a fraction of 0.456 shows 45%.
            PatchKicker.Text = $"{(int)(state.Progress.Fraction * 100)}%";
            // Downloading counts bytes. Installing counts files.
            var figures = status.StartsWith("Installing", StringComparison.Ordinal)
                ? Strings.F("files_n", $"{state.Progress.Done} / {state.Progress.Total}")
                : Sizes.Format(state.Progress.Done) + " / " + Sizes.Format(state.Progress.Total);
            PatchDetail.Text = note.Length > 0 ? note + "     " + figures : figures;
            var rate = "";
            // An estimate appears only for a plain "Downloading" headline and a rate above 1 byte
            // per second.
            if (state.RateBps > 1 && status == "Downloading")
            {
                // Remaining bytes divided by the rate, rounded up. For example, 50 MB left at 2
                // MB/s gives 25 s (eta_s), and 150 s gives eta_min with 2 and 30.
                var seconds = (int)Math.Ceiling((state.Progress.Total - state.Progress.Done) / state.RateBps);
                var eta = seconds >= 60
                    ? Strings.F("eta_min", seconds / 60, seconds % 60)
                    : Strings.F("eta_s", seconds);
                rate = Strings.F("rate_left", Sizes.Format((long)state.RateBps), eta);
            }
            PatchRate.Text = rate;
        }
        else
        {
            PatchProgress.IsIndeterminate = true;
            PatchKicker.Text = "";
            PatchDetail.Text = "";
            PatchRate.Text = "";
        }
    }

    /// <summary>
    /// Callable from any thread. Every state write happens inside the posted lambda, on the UI
    /// thread.
    /// </summary>
    private void Report(HbEnvironment environment, UpdateProgress progress, bool error = false)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var state = StateFor(environment);
            var now = DateTime.UtcNow;
            if (progress.Message.StartsWith("Downloading", StringComparison.Ordinal) && progress.Total > 0)
            {
                var elapsed = (now - state.RateAt).TotalSeconds;
                // The rate restarts from scratch on the first download report, or when Done falls
                // back, as it does when a stream restarts.
                if (state.RateAt == default || progress.Done < state.RateDone)
                {
                    state.RateAt = now;
                    state.RateDone = progress.Done;
                    state.RateBps = 0;
                }
                else if (elapsed >= 0.25)
                {
                    // Samples are taken over at least a quarter second and blended at 0.2. For
                    // example, a rate of 1000 B/s with a sample of 2000 becomes 1200.
                    var sample = (progress.Done - state.RateDone) / elapsed;
                    state.RateBps = state.RateBps <= 0 ? sample : state.RateBps * 0.8 + sample * 0.2;
                    state.RateAt = now;
                    state.RateDone = progress.Done;
                }
            }
            else
            {
                // Any message that is not a download clears the baseline, so the next download
                // starts a fresh rate.
                state.RateAt = default;
                state.RateBps = 0;
            }

            state.Progress = progress;
            state.Status = progress.Message;
            state.Error = error;
            // The states of other environments are updated but not painted.
            if (environment == _api.Environment) ApplyPlayPanel();
        });
    }

    /// <summary>
    /// The status goes out as progress with zero totals, so PaintProgress shows no figures for it.
    /// </summary>
    private void SetStatus(HbEnvironment environment, string status, bool error = false) =>
        Report(environment, new UpdateProgress(status, 0L, 0L), error);
}
