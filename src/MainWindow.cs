/*
 * Sets up the window and the patch-notes feed. The constructor loads the language and options and
 * marks the installed presence. It then starts the content and manifest polls on _pollCts along
 * with a first feed load. Its Closed handler cancels the polls and every pending play, disposes
 * the API client and shuts the application down. LoadFeedAsync and RefreshFeedAsync share
 * _refreshGate so only one runs at a time. They keep the raw feed for later relocalizing, the
 * localized feed, and a signature used to skip rebuilds. PopulateFeedSection rebuilds the rows as
 * FeedRow records whose closures hold each row's open flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;
using Milerex.Launcher.Update;
using Projektanker.Icons.Avalonia;

namespace Milerex.Launcher;

public partial class MainWindow : Window
{
    // Readable minimum.
    private const double FontMicro = 10.0;   // kickers, tags, dates
    private const double FontMeta = 11.0;    // meta rows, the band's supporting lines
    private const double FontLead = 13.0;    // entry titles

    /// <summary>
    /// At 33 ms per frame and 6 degrees per frame, a full turn takes 60 frames, about two seconds.
    /// </summary>
    private const double SpinFrameMs = 33.0;
    private const double SpinDegreesPerFrame = 6.0;

    // The fallback for a content colour the theme does not define.
    private static readonly IBrush NeutralBrush = new SolidColorBrush(Color.Parse("#8C8C92"));

    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);

    /// <summary>
    /// The localized feed as painted; null until a load returns a feed.
    /// </summary>
    private ContentFeed? _patchFeed;
    /// <summary>
    /// The feed as received, before localization, so a language change can repaint without the
    /// network.
    /// </summary>
    private ContentFeed? _rawPatchFeed;

    /// <summary>
    /// Starts on the default environment; both polls and every play read the environment through
    /// it.
    /// </summary>
    private readonly HbApiClient _api = new(HbEnvironment.Default);
    private readonly CancellationTokenSource _pollCts = new();
    /// <summary>
    /// Filled lazily by StateFor, keyed by environment id.
    /// </summary>
    private readonly Dictionary<string, PlayState> _playStates = new();
    /// <summary>
    /// Read once at construction. It decides whether options are shown, saved and passed to the
    /// game.
    /// </summary>
    private readonly bool _installedHere = Installer.IsInstalledHere();

    public MainWindow()
    {
        InitializeComponent();
        ToolTip.SetTip(VersionText, Program.VersionDetail);
        // The language is set before BuildLanguageMenu and ApplyStaticText read Strings.
        Strings.Set(LauncherSettings.InitialLanguage(HbEnvironment.Default));
        BuildLanguageMenu();
        ApplyStaticText();
        LoadOptions();
        // Gives every card a state from local files before either poll answers.
        RefreshClientPresence();
        Installer.EnsureStartMenuShortcut();
        FileTypeIcon.Ensure();
        FolderIcons.Ensure();
        StartContentPolling();
        StartManifestPolling();
        _ = LoadFeedAsync();
        Log.Info(_api.Environment, "window ready");

        Opened += (_, _) =>
        {
            LauncherUpdate.ConfirmStart();
            InstallTidy.MoveOldLayout();
        };

        // Posted at Background priority, so the constructor finishes and the window can open
        // before the play flow starts.
        if (Program.ContinueInstall)
        {
            Log.Info(_api.Environment, "continuing install - fetching the client");
            Dispatcher.UIThread.Post(() => _ = OnPlayAsync(), DispatcherPriority.Background);
        }

        Closed += (_, _) =>
        {
            Log.Info("window closed, stopping polls");
            // Cancelling stops both poll loops and any check or download still running.
            _pollCts.Cancel();
            foreach (var state in _playStates.Values)
                state.Cancellation?.Cancel();
            _api.Dispose();
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.Shutdown();
        };
    }

    private static TextBlock Text(string text, double size, IBrush brush,
        FontWeight weight = FontWeight.Normal, HorizontalAlignment align = HorizontalAlignment.Left) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = brush,
        FontWeight = weight,
        HorizontalAlignment = align,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    // Maps a content brush key to the theme's brush, falling back to the neutral grey when the
    // theme has none.
    private IBrush ContentBrush(string key)
    {
        // Keys outside the mapping are looked up as they stand, as HbaContentRuleBrush is.
        var name = key switch
        {
            "HbaContentTextBrush" => "HbaBrasaTextBrush",
            "HbaContentMutedBrush" => "HbaBrasaDimBrush",
            "HbaContentAccentBrush" => "HbaBrasaKickerBrush",
            "HbaContentBrush" => "HbaBrasaBackgroundBrush",
            "HbaContentBorderBrush" => "HbaBrasaLineBrush",
            _ => key,
        };
        // Falls back to grey when the resource is missing or is not a brush.
        return this.TryFindResource(name, ActualThemeVariant, out var value)
            && value is IBrush brush ? brush : NeutralBrush;
    }

    // The theme's colours for document content.
    private Markdown.Palette ContentMarkdownPalette() => new(
        ContentBrush("HbaContentTextBrush"),
        ContentBrush("HbaContentMutedBrush"),
        ContentBrush("HbaContentAccentBrush"),
        ContentBrush("HbaContentBrush"),
        ContentBrush("HbaContentBorderBrush"),
        ContentBrush("HbaContentRuleBrush"));

    /// <summary>
    /// Sets the grid column and returns the same control, so it can be built inline inside
    /// Children.Add.
    /// </summary>
    private static T Cell<T>(T control, int column, bool right = false) where T : Control
    {
        Grid.SetColumn(control, column);
        if (right) control.HorizontalAlignment = HorizontalAlignment.Right;
        return control;
    }

    private static Border Row(Control content, Thickness? padding = null)
    {
        var row = new Border
        {
            Classes = { "row" },
            Child = content,
        };
        if (padding is { } value) row.Padding = value;
        return row;
    }

    /// <summary>
    /// Adds the "last" class to the final child only when that child is a Border; a welcome
    /// TextBlock gets nothing.
    /// </summary>
    private static void SealList(Panel list)
    {
        if (list.Children.LastOrDefault() is Border last)
            last.Classes.Add("last");
    }

    private static TextBlock Empty(string message) => new()
    {
        Text = message,
        Classes = { "empty", "placeholder" },
    };

    /// <summary>
    /// The timer runs only while the icon is attached, so a spinner removed from the list stops
    /// ticking. The angle wraps at 360.
    /// </summary>
    private static Control Spinner(IBrush brush, double size = 18)
    {
        var rotate = new RotateTransform();
        var icon = new Icon
        {
            Value = "mdi-loading",
            FontSize = size,
            Foreground = brush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = rotate,
            RenderTransformOrigin = RelativePoint.Center,
        };
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(SpinFrameMs),
        };
        timer.Tick += (_, _) => rotate.Angle = (rotate.Angle + SpinDegreesPerFrame) % 360;
        icon.AttachedToVisualTree += (_, _) => timer.Start();
        icon.DetachedFromVisualTree += (_, _) => timer.Stop();
        return icon;
    }

    /// <summary>
    /// An empty list also counts, so loading and failure messages only ever replace placeholders,
    /// never real rows or the welcome text.
    /// </summary>
    private static bool IsPlaceholderOnly(Panel list) =>
        list.Children.Count == 0 || list.Children.All(c => c.Classes.Contains("placeholder"));

    private void ShowLoading(Panel list)
    {
        if (!IsPlaceholderOnly(list)) return;
        list.Children.Clear();
        list.Children.Add(new Border
        {
            Classes = { "placeholder" },
            Padding = new Thickness(12, 22),
            Child = Spinner(ContentBrush("HbaContentMutedBrush")),
        });
    }

    private static void ShowLoadFailed(Panel list)
    {
        if (!IsPlaceholderOnly(list)) return;
        list.Children.Clear();
        list.Children.Add(Empty(Strings.T("load_failed")));
    }

    /// <summary>
    /// The first load waits on the gate with no cancellation. A failure is logged and shows the
    /// failure message; a null feed goes on to PopulateFeedSection, which shows the welcome text.
    /// </summary>
    private async Task LoadFeedAsync()
    {
        await _refreshGate.WaitAsync();
        try
        {
            ShowLoading(PatchFeedList);
            ContentFeed? feed;
            try
            {
                feed = await _api.GetPatchNotesAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Exception(_api.Environment, "patch notes feed", ex, false);
                ShowLoadFailed(PatchFeedList);
                return;
            }
            _rawPatchFeed = feed;
            // The signature is taken from the localized feed, so later polls compare like with
            // like.
            _patchFeed = feed?.Localized(Strings.Current);
            _patchSignature = FeedSignature(_patchFeed);
            PopulateFeedSection();
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private void StartContentPolling() => _ = PollContentAsync(_pollCts.Token);

    /// <summary>
    /// Waits before each read, since LoadFeedAsync has already done the first one.
    /// </summary>
    private async Task PollContentAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(RefreshInterval, ct); }
            catch (OperationCanceledException) { return; }

            try
            {
                await RefreshFeedAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Warn(_api.Environment, "content refresh incomplete: " + ex.GetType().Name);
            }
        }
    }

    // Rebuild only when the poll saw something different, and when it did keep whatever was open.
    // Without this the feed would collapse to its first row under the reader every minute.
    private async Task RefreshFeedAsync(CancellationToken ct)
    {
        await _refreshGate.WaitAsync(ct);
        try
        {
            ShowLoading(PatchFeedList);
            ContentFeed? feed;
            try
            {
                feed = await _api.GetPatchNotesAsync(ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // The failure message only replaces placeholders, and the exception is rethrown so
                // the poll loop logs it. On cancellation this step is skipped.
                ShowLoadFailed(PatchFeedList);
                throw;
            }
            if (feed is null)
            {
                // Nothing published: the welcome message, as the first load paints it, unless a
                // feed is already shown.
                if (IsPlaceholderOnly(PatchFeedList)) PopulateFeedSection();
                return;
            }
            _rawPatchFeed = feed;
            feed = feed.Localized(Strings.Current);
            var signature = FeedSignature(feed);
            // With an unchanged signature and a feed already shown, nothing is repainted, though
            // _rawPatchFeed has still been updated.
            if (signature == _patchSignature && _patchFeed is not null) return;
            // If the first load found no feed, this first paint opens the newest row rather than
            // keeping an open set.
            var firstPaint = _patchFeed is null;
            _patchFeed = feed;
            _patchSignature = signature;
            PopulateFeedSection(!firstPaint);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    // How often the open window re-reads the feed.
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Admits one feed load or refresh at a time, so two rebuilds never interleave.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private string _patchSignature = "";
    /// <summary>
    /// The rows as last built, in display order; ExpandedKeys and RelocalizeFeed read their open
    /// flags.
    /// </summary>
    private List<FeedRow> _patchRows = [];

    // Sums up what a poll read, so the list is rebuilt only when something in it changed: the
    // feed version and, per entry, its date, title, tag, version, body length and item count.
    private static string FeedSignature(ContentFeed? feed)
    {
        // For example, feed version "3" with one entry gives "3|D~T~G~V~120~4": date, title, tag,
        // version, body length, item count.
        if (feed is null) return "";
        var key = new StringBuilder(feed.Version);
        foreach (var entry in feed.Entries)
        {
            key.Append('|').Append(entry.Date).Append('~').Append(entry.Title)
                .Append('~').Append(entry.Tag).Append('~').Append(entry.Version)
                .Append('~').Append(entry.Body?.Length ?? 0).Append('~').Append(entry.Items.Length);
        }
        return key.ToString();
    }

    // A notice is identified by what it says. Order can change when a date is corrected, so
    // position does not name the same notice on the next read.
    private static string EntryKey(ContentEntry entry) => entry.Date + "~" + entry.Title;

    /// <summary>
    /// An ordinal set of the open rows' keys. Two notices with the same date and title share a key,
    /// so they reopen together.
    /// </summary>
    private HashSet<string> ExpandedKeys() => _patchRows
        .Where(row => row.IsExpanded())
        .Select(row => EntryKey(row.Entry))
        .ToHashSet(StringComparer.Ordinal);

    private static Icon Glyph(string value, double size, IBrush brush) => new()
    {
        Value = value,
        FontSize = size,
        Foreground = brush,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Four columns: tag chip, an empty star column that pushes the rest right, the right-aligned
    /// date, then the chevron.
    /// </summary>
    private Grid EntryHead(ContentEntry entry, Icon chevron)
    {
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
        };
        head.Children.Add(Cell(TagChip(entry), 0));
        head.Children.Add(Cell(Text(entry.Date ?? "", FontMicro, ContentBrush("HbaContentMutedBrush")), 2, right: true));
        chevron.Margin = new Thickness(8, 0, 0, 0);
        head.Children.Add(Cell(chevron, 3));
        return head;
    }

    private Border TagChip(ContentEntry entry)
    {
        // A missing tag falls back to the localized default; a non-blank version is appended after
        // a space.
        var tag = entry.Tag ?? Strings.T("tag_patch");
        if (!string.IsNullOrWhiteSpace(entry.Version)) tag += " " + entry.Version;
        return new Border
        {
            Classes = { "tag" },
            Child = Text(tag, FontMicro, ContentBrush("HbaContentAccentBrush"),
                align: HorizontalAlignment.Center),
        };
    }

    private TextBlock EntryTitle(ContentEntry entry) => new()
    {
        Text = entry.Title ?? "",
        FontSize = FontLead,
        FontWeight = FontWeight.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Foreground = ContentBrush("HbaContentTextBrush"),
    };

    private TextBlock SummaryText(string text, int maxLines) => new()
    {
        Text = text,
        FontSize = FontMeta,
        LineHeight = 17,
        TextWrapping = TextWrapping.Wrap,
        MaxLines = maxLines,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Foreground = ContentBrush("HbaContentMutedBrush"),
    };

    // Bodies are Markdown, coloured to the theme in use.
    private void PopulateFeedSection(bool preserveExpanded = false)
    {
        // A reload replaces every row, and with it the record of what was open. Keeping it keyed
        // by notice lets the poll refresh a feed somebody is reading instead of closing it under
        // them; otherwise the first row opens.
        var expanded = preserveExpanded ? ExpandedKeys() : null;

        PatchFeedList.Children.Clear();
        _patchRows = [];

        var entries = _patchFeed?.Entries ?? [];
        // Newest first, by ordinal comparison of the date text. An entry without a date sorts as
        // empty and so comes last.
        var ordered = entries.OrderByDescending(e => e.Date ?? "", StringComparer.Ordinal).ToArray();
        // Shows "v" plus the feed version when there is one, else a post count, else nothing.
        PatchFeedMeta.Text = _patchFeed?.Version is { Length: > 0 } v
            ? "v" + v
            : ordered.Length > 0 ? Strings.F("posts", ordered.Length) : "";
        PaintNotesHeader();

        if (ordered.Length == 0)
        {
            // The welcome text has no placeholder class, so later refreshes and loading spinners
            // leave it in place.
            PatchFeedList.Children.Add(WelcomeMessage());
            return;
        }

        foreach (var entry in ordered)
        {
            var row = BuildFeedRow(entry);
            _patchRows.Add(row);
            PatchFeedList.Children.Add(row.Root);
        }

        // A fresh build opens the newest notice. A preserving rebuild opens only rows whose key
        // survived, which may be none.
        if (expanded is null) _patchRows[0].SetExpanded(true);
        else
        {
            foreach (var row in _patchRows)
            {
                if (expanded.Contains(EntryKey(row.Entry)))
                    row.SetExpanded(true);
            }
        }

        SealList(PatchFeedList);
    }

    private void PaintNotesHeader()
    {
        // A missing feed and an empty feed both switch the header to the welcome wording.
        var empty = (_patchFeed?.Entries.Length ?? 0) == 0;
        NotesLink.Content = Strings.T(empty ? "welcome_link" : "notes_link");
        NotesTitle.Text = Strings.T(empty ? "welcome_title" : "notes_title");
    }

    // Nothing published yet still needs to greet whoever reads this.
    private TextBlock WelcomeMessage() => new TextBlock
    {
        Text = Strings.T("welcome_text"),
        FontSize = 12,
        LineHeight = 19,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(8, 4, 8, 0),
        Foreground = ContentBrush("HbaContentTextBrush"),
    };
    /// <summary>
    /// Each row keeps its own open flag in a closure. Collapsed, it shows the two-line summary;
    /// open, it shows the Markdown detail instead.
    /// </summary>
    private FeedRow BuildFeedRow(ContentEntry entry)
    {
        var chevron = Glyph("mdi-chevron-down", FontMeta, ContentBrush("HbaContentMutedBrush"));
        var panel = new StackPanel { Spacing = 7 };
        panel.Children.Add(EntryHead(entry, chevron));
        panel.Children.Add(EntryTitle(entry));
        var summaryText = PostContent.Summary(entry);
        var summary = SummaryText(summaryText, 2);
        summary.IsVisible = summaryText.Length > 0;
        panel.Children.Add(summary);
        var detail = PostContent.Build(entry, ContentMarkdownPalette());
        detail.IsVisible = false;
        detail.Margin = new Thickness(0, 3, 0, 2);
        panel.Children.Add(detail);

        // The vertical padding reuses FontMeta, giving 11.
        var row = Row(panel, new Thickness(12, FontMeta));
        row.Cursor = HandCursor;
        var expanded = false;
        void SetExpanded(bool open)
        {
            expanded = open;
            detail.IsVisible = open;
            summary.IsVisible = !open && summaryText.Length > 0;
            chevron.Value = open ? "mdi-chevron-up" : "mdi-chevron-down";
        }
        // A tap anywhere on the row toggles it.
        row.Tapped += (_, _) => SetExpanded(!expanded);
        return new FeedRow { Entry = entry, Root = row, SetExpanded = SetExpanded, IsExpanded = () => expanded };
    }

    private void BuildLanguageMenu()
    {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        // Codes and NativeNames are read as parallel arrays with the same index.
        for (var i = 0; i < Strings.Codes.Length; i++)
        {
            var item = new MenuItem { Header = Strings.NativeNames[i], Tag = Strings.Codes[i] };
            item.Click += OnLanguagePicked;
            menu.Items.Add(item);
        }
        LangButton.Flyout = menu;
    }

    // Choosing a language applies it everywhere: the launcher's own texts and the game's
    // language setting.
    private void OnLanguagePicked(object? sender, RoutedEventArgs e)
    {
        // The language code travels in the item's Tag; picking the current language does nothing.
        if (sender is not MenuItem { Tag: string code }) return;
        if (code == Strings.Current) return;
        Log.Info(_api.Environment, "language: " + code);
        Strings.Set(code);
        LauncherSettings.SaveLanguage(code);
        // The game's setting is written for _api's current environment only.
        LauncherSettings.WriteGameLanguage(_api.Environment, code);
        ApplyStaticText();
        ApplyPlayPanel();
        // Everything painted from the feed was built in the previous language.
        RelocalizeFeed();
    }

    private void ApplyStaticText()
    {
        // The control shows the language itself ("日本語", "한국어") rather than its code.
        var index = System.Array.IndexOf(Strings.Codes, Strings.Current);
        LangLabel.Text = Strings.NativeNames[index];

        ToolTip.SetTip(LangButton, Strings.T("language"));
        ToolTip.SetTip(MinimizeButton, Strings.T("minimise"));
        ToolTip.SetTip(CloseButton, Strings.T("close"));
        ToolTip.SetTip(NotesCloseButton, Strings.T("close"));
        VersionText.Text = Strings.F("version", Program.DisplayVersion);
        PaintNotesHeader();
        DisplayLabel.Text = Strings.T("display");
        DisplayFullButton.Content = Strings.T("fullscreen");
        DisplayWindowButton.Content = Strings.T("windowed");
        DoubleSizeText.Text = Strings.T("double_size");
        ToolTip.SetTip(DoubleSizeToggle, Strings.T("double_tip"));
        LockMouseText.Text = Strings.T("lock_mouse");
        ToolTip.SetTip(LockMouseToggle, Strings.T("lock_tip"));
        ErrorKicker.Text = Strings.T("error");
        InstallTitle.Text = Strings.T("install_title");
        InstallIntro.Text = Strings.T("install_intro");
        InstallFolderLabel.Text = Strings.T("install_folder");
        BrowseButton.Content = Strings.T("browse");
        InstallCancel.Content = Strings.T("cancel");
        InstallSubfolder.Text = InstallSubfolderText();
        // A pending redirect keeps its "here" label, now in the new language.
        InstallConfirm.Content = Strings.T(_installHere ? "install_here" : "install");
    }

    // Repaints document content from the feed as last received, in the language in force, keeping
    // whichever notices the reader had open. Nothing reaches for the network.
    private void RelocalizeFeed()
    {
        // With no feed fetched there is nothing to relocalize. A failure message, which is a
        // TextBlock placeholder, is redrawn; a spinner, which is a Border, is left running; the
        // welcome text is redrawn through PopulateFeedSection.
        if (_rawPatchFeed is null)
        {
            // Nothing fetched yet: a failure message shown earlier is redrawn in the new language,
            // and so is the welcome message of a read that found no feed.
            if (PatchFeedList.Children.Count > 0
                && IsPlaceholderOnly(PatchFeedList)
                && PatchFeedList.Children[0] is TextBlock)
            {
                PatchFeedList.Children.Clear();
                ShowLoadFailed(PatchFeedList);
            }
            else if (!IsPlaceholderOnly(PatchFeedList))
            {
                PopulateFeedSection();
            }
            return;
        }
        // Open rows are remembered by position, not by key, because localizing can change titles
        // and with them the keys.
        var opened = _patchRows
            .Select((row, index) => (row, index))
            .Where(x => x.row.IsExpanded())
            .Select(x => x.index)
            .ToList();
        _patchFeed = _rawPatchFeed.Localized(Strings.Current);
        _patchSignature = FeedSignature(_patchFeed);
        PopulateFeedSection();
        // Restores each row by position, replacing PopulateFeedSection's default of opening the
        // newest row.
        for (var i = 0; i < _patchRows.Count; i++)
            _patchRows[i].SetExpanded(opened.Contains(i));
    }

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnMinimize(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnNotesToggle(object? sender, RoutedEventArgs e) => ShowNotes(!NotesOverlay.IsVisible);

    /// <summary>
    /// The notes cannot open while the shown environment is busy.
    /// </summary>
    private void ShowNotes(bool show) => NotesOverlay.IsVisible = show && !CurrentPlay.Busy;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The base handler runs first; Escape is then taken only when the notes are open.
        if (e.Key == Key.Escape && NotesOverlay.IsVisible)
        {
            ShowNotes(false);
            e.Handled = true;
        }
    }

    /// <summary>
    /// One built row of the notes list, with closures over that row's open flag.
    /// </summary>
    private sealed class FeedRow
    {
        public required ContentEntry Entry { get; init; }
        public required Border Root { get; init; }
        public required Action<bool> SetExpanded { get; init; }
        public required Func<bool> IsExpanded { get; init; }
    }

    /// <summary>
    /// The state of one environment. OnPlayAsync sets Busy and Cancellation together and clears
    /// them together.
    /// </summary>
    private sealed class PlayState
    {
        public ClientState Client;
        /// <summary>
        /// True while a press is checking, downloading or launching; polls and presence refreshes
        /// skip a busy state.
        /// </summary>
        public bool Busy;
        public CancellationTokenSource? Cancellation;
        /// <summary>
        /// False until the first manifest answer, whether from a poll or a press.
        /// </summary>
        public bool ManifestKnown;
        public UpdateProgress Progress;
        public bool Error;
        public string Status = "";
        public string LatestVersion = "";
        // Smoothed download rate for the progress display. Resets whenever the stream restarts, so a
        // resumed download's first sample does not average against a previous attempt.
        public DateTime RateAt;
        public long RateDone;
        public double RateBps;
    }

    /// <summary>
    /// The four band modes ApplyPlayPanel chooses between.
    /// </summary>
    private enum BandMode
    {
        Progress,
        Ready,
        Error,
        Install,
    }
}
