/*
 * Renders Markdown into Avalonia controls on the headless platform and checks block order, inline
 * spans and the plain-text form. HeadlessApp starts the launcher's App for the AvaloniaFact tests,
 * and the Text helper flattens a rendered inline tree back into its visible text, so the
 * assertions compare plain strings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Milerex.Launcher.Api;

[assembly: AvaloniaTestApplication(typeof(Milerex.Launcher.Tests.HeadlessApp))]

namespace Milerex.Launcher.Tests;

/// <summary>The launcher's own App on Avalonia's headless platform, for tests that build controls.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class MarkdownTests
{
    private static readonly Markdown.Palette Palette = new(Brushes.White, Brushes.Gray, Brushes.Orange,
        Brushes.Black, Brushes.DarkGray, Brushes.DimGray);

    /// <summary>
    /// Recurses into spans; a TextBlock inside a Border is read as a chip and a bare TextBlock in a
    /// container as a link, a LineBreak counts as a newline, and any other inline adds nothing.
    /// </summary>
    private static string Text(InlineCollection inlines) => string.Concat(inlines.Select(inline => inline switch
    {
        Run run => run.Text,
        Span span => Text(span.Inlines),
        InlineUIContainer { Child: Border { Child: TextBlock chip } } => chip.Text,
        InlineUIContainer { Child: TextBlock link } => link.Text,
        LineBreak => "\n",
        _ => "",
    }));

    [AvaloniaFact]
    public void BlocksRenderInOrder()
    {
        var panel = (Panel)Markdown.Render("""
            # Patch 1.2
            Better **things**
            and more
            ===

            - one
            - two

            > quoted

            ---

            ```
            code
            ```
            [id]: https://game.example/notes
            """, Palette);

        var children = panel.Children.ToList();
        // The reference definition at the end yields no block, so the six children are the two
        // headings, the list, the quote, the rule and the code.
        Assert.Equal(6, children.Count);
        var heading = Assert.IsType<TextBlock>(children[0]);
        Assert.Equal("Patch 1.2", heading.Text ?? Text(heading.Inlines!));
        Assert.Equal(Brushes.Orange, heading.Foreground);
        var setext = Assert.IsType<TextBlock>(children[1]);
        // The setext heading's two lines join with a single space and its bold markers are
        // dropped.
        Assert.Equal("Better things and more", setext.Text ?? Text(setext.Inlines!));
        // The first block's top margin and the last block's bottom margin are zero, so the panel
        // has no outer gap.
        Assert.Equal(0, children[0].Margin.Top);
        Assert.IsType<Border>(children[3]);
        Assert.Equal(0, children[^1].Margin.Bottom);
        Assert.DoesNotContain(children, c => c is TextBlock t && (t.Text ?? Text(t.Inlines!)).Contains("[id]"));
    }

    [AvaloniaFact]
    public void InlineMarkupBecomesSpans()
    {
        // Escaped asterisks come out literal, while a backslash before a letter, as in the Windows
        // path, is kept.
        var (isHeading, line) = Markdown.RenderLine(@"Use **bold _and italic_**, `a*b`, ~~gone~~, \*stars\*, C:\Users and [the notes](https://game.example/n) [not](javascript:x)", Palette);
        Assert.False(isHeading);
        var inlines = ((TextBlock)line).Inlines!;
        Assert.Equal("Use bold and italic, a*b, gone, *stars*, C:\\Users and the notes not", Text(inlines));
        // The https link becomes a container third from the end, while the javascript: link is
        // left as plain text in the final Run.
        Assert.IsType<InlineUIContainer>(inlines[^3]);
        Assert.IsType<Run>(inlines[^1]);
        // Index 0 holds the leading "Use " text; inside the bold span the italic follows its own
        // leading run.
        var bold = Assert.IsType<Bold>(inlines[1]);
        Assert.IsType<Italic>(bold.Inlines[1]);
        Assert.Contains(inlines, i => i is Span { TextDecorations: not null });

        Assert.True(Markdown.RenderLine("## Heading ##", Palette).IsHeading);
        // Four leading spaces stop a heading, and closing hashes are stripped from one.
        Assert.False(Markdown.RenderLine("    # not a heading", Palette).IsHeading);
        Assert.Equal("unclosed `tick and * star", Text(((TextBlock)Markdown.RenderLine("unclosed `tick and * star", Palette).Line).Inlines!));
        // Underscores inside a word and asterisks with spaces around them are not emphasis, so the
        // whole line stays plain runs.
        var literal = ((TextBlock)Markdown.RenderLine("Set max_player_count to 2 * 3 * 4", Palette).Line).Inlines!;
        Assert.Equal("Set max_player_count to 2 * 3 * 4", Text(literal));
        Assert.All(literal, inline => Assert.IsType<Run>(inline));
    }

    [Fact]
    public void PlainTextDropsTheMarkup()
    {
        // Block and inline markers are dropped and blocks join with single spaces; input that is
        // only whitespace gives an empty string.
        Assert.Equal("Title bold link item quoted x", Markdown.ToPlainText("# Title\n**bold** [link](https://a.example)\n- item\n> quoted\n`x`"));
        Assert.Equal("max_player_count is 2 * 3", Markdown.ToPlainText("*max_player_count* is 2 * 3"));
        Assert.Equal("", Markdown.ToPlainText("  \n "));
        // Each item's heading or list marker is dropped before the items are joined into the
        // summary.
        Assert.Equal("a  -  b", PostContent.Summary(new ContentEntry { Items = ["# a", "- b"] }));
    }
}
