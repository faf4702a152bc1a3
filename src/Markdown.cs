using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using InlineSpan = Avalonia.Controls.Documents.Span;

namespace Milerex.Launcher;

/// <summary>
/// A small, dependency-free Markdown renderer covering the subset GitHub release notes and the community
/// board actually use. It exists because the launcher's text surfaces (the news preview, the notification
/// cards, and the full post page) are Avalonia <see cref="TextBlock"/> trees, and rendering Markdown as
/// text inside them needs a tokeniser for each surface - there is no attached HTML-style control for it.
///
/// HTML is deliberately not interpreted: the input comes off the internet, and the only thing it could do
/// in a renderer with no browser engine is hurt whoever ran it. Angle brackets stay text unless they wrap
/// a link, links keep their scheme check, and nothing is fetched.
///
/// The two surfaces want different shapes from the same tokens, so they share a front end and split at
/// emission: <see cref="Render"/> returns a panel of stacked blocks for the post page, while
/// <see cref="RenderLine"/> returns one line for the flat preview card, where a block model makes no sense
/// and the old single <see cref="TextBlock"/> can keep its wrapping and two-line trim.
/// </summary>
internal static class Markdown
{
    /// <summary>
    /// The surface's own type size maps onto <c>h1</c>: a notification line that is literally
    /// <c># foo</c> was already rendered at the body size by the old stripper, and should not grow
    /// when the renderer learns that the marker means something.
    /// </summary>
    private const int HeadingOffset = 1;

    /// <summary>
    /// Render a Markdown document to a panel of stacked blocks.
    /// </summary>
    public static Control Render(string markdown, Palette palette)
    {
        var panel = new StackPanel();
        var refs = new Dictionary<string, LinkRef>(System.StringComparer.OrdinalIgnoreCase);
        EmitBlocks(ParseBlocks(SplitLines(markdown ?? string.Empty), refs), panel, palette, refs);
        return panel;
    }

    /// <summary>
    /// Render one line of Markdown to a single wrapping line, for the flat preview card.
    /// </summary>
    /// <returns><c>true</c> if the line was a heading, so the caller can keep it to one line still.</returns>
    public static (bool IsHeading, Control Line) RenderLine(string line, Palette palette)
    {
        var refs = new Dictionary<string, LinkRef>(System.StringComparer.OrdinalIgnoreCase);
        var text = line ?? string.Empty;
        // The line is not trimmed first, so a heading marker indented by more than three spaces is
        // not a heading and renders as body text.
        var heading = AtxHeading.Match(text);
        if (heading.Success)
        {
            // Levels shift down by HeadingOffset and cap at 6, so "# x" renders as level 2 and
            // "###### x" stays at level 6.
            var level = System.Math.Min(6, heading.Groups[1].Value.Length + HeadingOffset);
            // The heading text is passed on untrimmed; the lazy group in AtxHeading has already
            // dropped the trailing spaces and closing hashes.
            return (true, Heading(level, heading.Groups[2].Value, palette, refs));
        }

        var body = BodyText(palette);
        Inline(text, body.Inlines, palette, refs);
        return (false, body);
    }

    /// <summary>
    /// Reduce Markdown to plain running text for the one surface that cannot host a control tree: a
    /// <c>ToolTip</c>, which accepts a string and only a string. This is the old stripper's job, kept
    /// as a fallback so every surface still has something to read when it did not get a control.
    /// </summary>
    public static string ToPlainText(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return string.Empty;
        }

        // Group 1 is the label of an inline link or image and group 2 the label of a reference
        // link. Every other alternative is a marker with no captured group, so the match is
        // deleted.
        // A badge image inside a link label is its alt text first, so the link keeps it as its label.
        var stripped = PlainStrip.Replace(LabelImage.Replace(markdown, "$1"), match =>
            match.Groups[1].Success ? match.Groups[1].Value :
            match.Groups[2].Success ? match.Groups[2].Value : string.Empty);
        // Splitting on a null separator array splits on every whitespace character, and removing
        // the empty entries collapses newlines and runs of spaces into single spaces, so the
        // tooltip reads as one line.
        return string.Join(" ", stripped.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries));
    }

    // -------------------------------------------------------------------
    // Block parsing
    // -------------------------------------------------------------------

    /// <summary>
    /// Both <c>\n</c> and <c>\r\n</c> (plus a lone <c>\r</c>) are a line break in source text, so the
    /// input is normalised once here. GitHub bodies are CRLF, and every block rule below depends on
    /// being able to slice a line at a fixed column without worrying that a stray <c>\r</c> is part
    /// of the content rather than of the line ending.
    /// </summary>
    private static List<string> SplitLines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();

    private static List<Block> ParseBlocks(List<string> lines, Dictionary<string, LinkRef> refs)
    {
        var blocks = new List<Block>();
        var i = 0;

        while (i < lines.Count)
        {
            var line = lines[i];

            if (line.Trim().Length == 0)
            {
                i++;
                continue;
            }

            // Reference definitions consume their line and produce no output. They define labels for
            // [id] links anywhere in the document, so they are recorded here and filtered out of the
            // rendered tree - a `[id]: url` line ending up as visible text under a heading would be a
            // giveaway that the two renderers disagree.
            var reference = RefDefinition.Match(line);
            // A bullet line such as "- [x]: done" also matches RefDefinition, so it is kept for
            // the list rule rather than taken as a definition.
            if (reference.Success && !BulletItem.IsMatch(line))
            {
                // An empty quoted title is stored as null, the same as having no title.
                var title = reference.Groups[3].Success ? reference.Groups[3].Value : string.Empty;
                // Labels are trimmed and the dictionary ignores case, so "[Foo]" and "[ foo ]"
                // resolve to the same entry. When a label is defined twice, the later definition
                // wins.
                refs[reference.Groups[1].Value.Trim()] = new LinkRef(
                    reference.Groups[2].Value.Trim(), title.Length > 0 ? title : null);
                i++;
                continue;
            }

            var fence = Fence.Match(line);
            if (fence.Success)
            {
                var marker = fence.Groups[2].Value;
                var indent = fence.Groups[1].Value.Length;
                var code = new List<string>();
                i++;

                // An unclosed fence is closed by the end of the document, which is what every Markdown
                // implementation does - the old stripper simply surfaced the opening `` ``` `` as text.
                while (i < lines.Count && (!lines[i].TrimStart().StartsWith(marker[0].ToString(), System.StringComparison.Ordinal)
                    || !lines[i].Trim().All(c => c == marker[0]) || lines[i].Trim().Length < marker.Length))
                {
                    // Content lines lose up to as many leading spaces as the opening fence was
                    // indented, and no more.
                    code.Add(StripIndent(lines[i], indent));
                    i++;
                }

                // The closing fence line is skipped only if one was found. At the end of the
                // document there is nothing to skip.
                if (i < lines.Count)
                {
                    i++;
                }

                // Group 3 is the info string after the marker. Fence refuses it when it contains a
                // backtick, so a line like ```a`b is not a fence.
                blocks.Add(new CodeBlock(string.Join("\n", code), fence.Groups[3].Value.Trim()));
                continue;
            }

            // A thematic break.  Checked *before* the heading and paragraph rules so a run of dashes that
            // starts a block reads as a break.
            if (ThematicBreak.IsMatch(line))
            {
                blocks.Add(new HrBlock());
                i++;
                continue;
            }

            // A "---" line never gets here because ThematicBreak catches it first. As a result, a
            // dash underline only becomes a setext heading inside the paragraph loop.
            var atx = AtxHeading.Match(line);
            if (atx.Success)
            {
                blocks.Add(new HeadingBlock(atx.Groups[1].Value.Length, atx.Groups[2].Value.Trim()));
                i++;
                continue;
            }

            if (BlockQuote.IsMatch(line))
            {
                var quoted = new List<string>();
                while (i < lines.Count)
                {
                    var quote = BlockQuote.Match(lines[i]);
                    if (quote.Success)
                    {
                        // Group 1 drops the ">" and at most one following space, so a quote nested
                        // as "> > x" leaves "> x", which the recursive parse reads as a quote
                        // again.
                        quoted.Add(quote.Groups[1].Value);
                        i++;
                        continue;
                    }

                    // Lazy continuation: GitHub lets a following paragraph line sit inside a
                    // quote without the `>` repeated.
                    if (lines[i].Trim().Length > 0 && !IsBlockStart(lines[i]))
                    {
                        quoted.Add(lines[i]);
                        i++;
                        continue;
                    }

                    break;
                }

                // Quoted lines are parsed recursively with the same reference table, so a
                // definition inside a quote still applies to links elsewhere.
                blocks.Add(new QuoteBlock(ParseBlocks(quoted, refs)));
                continue;
            }

            // An indented code block is tested after quotes but before lists, so a
            // four-space-indented "- x" at block level is code, not a list.
            if (line.StartsWith("    ", System.StringComparison.Ordinal))
            {
                var code = new List<string>();
                // Blank lines are absorbed into the block so code can hold empty lines; the
                // trailing ones are trimmed just below.
                while (i < lines.Count && (lines[i].StartsWith("    ", System.StringComparison.Ordinal)
                    || lines[i].Trim().Length == 0))
                {
                    code.Add(StripIndent(lines[i], 4));
                    i++;
                }

                while (code.Count > 0 && code[^1].Trim().Length == 0)
                {
                    code.RemoveAt(code.Count - 1);
                }

                blocks.Add(new CodeBlock(string.Join("\n", code), string.Empty));
                continue;
            }

            if (BulletItem.IsMatch(line) || OrderedItem.IsMatch(line))
            {
                blocks.Add(ParseList(lines, ref i, refs));
                continue;
            }

            // A table needs a pipe on the header line and a divider on the next line. Without the
            // divider, the line falls through to a paragraph.
            if (line.Contains('|') && i + 1 < lines.Count && TableDivider.IsMatch(lines[i + 1]))
            {
                blocks.Add(ParseTable(lines, ref i));
                continue;
            }

            // A paragraph, which also owns the two setext spellings because both depend on the
            // paragraph content already having been gathered.
            var para = new List<string>();
            while (i < lines.Count && lines[i].Trim().Length > 0)
            {
                var setext = SetextRule.Match(lines[i]);
                // A setext underline only counts after at least one paragraph line. An "===" line
                // on its own is gathered as paragraph text.
                if (setext.Success && para.Count > 0)
                {
                    // "=" gives level 1 and "-" gives level 2. The gathered lines are joined with
                    // spaces, so a multi-line setext heading becomes one line.
                    blocks.Add(new HeadingBlock(setext.Groups[1].Value[0] == '=' ? 1 : 2,
                        string.Join(" ", para).Trim()));
                    para.Clear();
                    i++;
                    break;
                }

                // The first line is always taken, which keeps the outer loop moving forward. A
                // later line that starts a block ends the paragraph.
                if (para.Count > 0 && IsBlockStart(lines[i]))
                {
                    break;
                }

                para.Add(lines[i]);
                i++;
            }

            if (para.Count > 0)
            {
                blocks.Add(new ParaBlock(para));
            }
        }

        return blocks;
    }

    /// <summary>
    /// Tables, indented code and reference definitions are left out on purpose: a lazy quote line
    /// or a paragraph line that looks like them still continues the current block.
    /// </summary>
    private static bool IsBlockStart(string line) =>
        AtxHeading.IsMatch(line) || ThematicBreak.IsMatch(line) || Fence.IsMatch(line)
            || BlockQuote.IsMatch(line) || BulletItem.IsMatch(line) || OrderedItem.IsMatch(line);

    private static string StripIndent(string line, int count)
    {
        var i = 0;
        // Only literal spaces are removed, up to count of them. Tabs and any further spaces stay
        // in the content.
        while (i < count && i < line.Length && line[i] == ' ')
        {
            i++;
        }

        return line.Substring(i);
    }

    private static ListBlock ParseList(List<string> lines, ref int i, Dictionary<string, LinkRef> refs)
    {
        // The caller has already matched a bullet or ordered item. If the line is not a bullet, it
        // must be an ordered item.
        var ordered = !BulletItem.Match(lines[i]).Success;
        var start = 1;
        if (ordered)
        {
            // OrderedItem allows at most nine digits, so the parse cannot overflow an int.
            start = int.Parse(OrderedItem.Match(lines[i]).Groups[2].Value, CultureInfo.InvariantCulture);
        }

        var items = new List<ListItem>();
        var loose = false;
        // pending records a blank line seen since the last item or continuation. A blank line
        // before the first item does not make the list loose.
        var pending = false;

        while (i < lines.Count)
        {
            if (lines[i].Trim().Length == 0)
            {
                pending = true;
                i++;
                continue;
            }

            var bullet = BulletItem.Match(lines[i]);
            var number = OrderedItem.Match(lines[i]);
            // A bullet in an ordered list, or the reverse, does not match and so ends this list.
            // The outer parser then starts a new list.
            var matches = ordered ? number.Success : bullet.Success;

            // A continuation line (indented under the item it belongs to) is handled here rather
            // than dropped, because `- a\n  b` is one item with two paragraphs in it and every
            // renderer except the old stripper treats it that way.
            if (!matches)
            {
                // A continuation line needs at least two leading spaces. Up to two are stripped,
                // and the lines are parsed as blocks appended to the previous item.
                if (items.Count > 0 && lines[i].StartsWith("  ", System.StringComparison.Ordinal))
                {
                    if (pending)
                    {
                        loose = true;
                    }

                    pending = false;
                    var last = items[^1];
                    var body = new List<string> { StripIndent(lines[i], 2) };
                    i++;
                    while (i < lines.Count && lines[i].Trim().Length > 0
                        && !BulletItem.IsMatch(lines[i]) && !OrderedItem.IsMatch(lines[i]))
                    {
                        body.Add(StripIndent(lines[i], 2));
                        i++;
                    }

                    last.Blocks.AddRange(ParseBlocks(body, refs));
                    continue;
                }

                break;
            }

            // A blank line between two items makes the whole list loose, which changes spacing for
            // every item.
            if (pending && items.Count > 0)
            {
                loose = true;
            }

            pending = false;
            // Group numbers differ between the two regexes: text is group 5 for ordered items and
            // group 4 for bullets.
            var text = ordered ? number.Groups[5].Value : bullet.Groups[4].Value;
            // textIndent is the column where item text begins, assuming one space after the
            // marker. For "  12. x" that is 2 + 2 + 1 + 1 = 6.
            var textIndent = (ordered
                ? number.Groups[1].Value.Length + number.Groups[2].Value.Length + 1
                : bullet.Groups[1].Value.Length + 1) + 1;

            i++;
            var content = new List<string> { text };
            while (i < lines.Count)
            {
                if (lines[i].Trim().Length == 0)
                {
                    // A blank line belongs to the item only when the next line still sits inside it.
                    if (i + 1 < lines.Count && lines[i + 1].StartsWith(new string(' ',
                        System.Math.Min(textIndent, 4)), System.StringComparison.Ordinal))
                    {
                        content.Add(string.Empty);
                        i++;
                        continue;
                    }

                    break;
                }

                if (BulletItem.IsMatch(lines[i]) || OrderedItem.IsMatch(lines[i]))
                {
                    // A nested list keeps its own indentation and is re-parsed as one; anything at
                    // the item's own level starts a new sibling item instead.
                    var currentIndent = lines[i].Length - lines[i].TrimStart().Length;
                    // A nested marker must be indented at least to the item's text column. For "-
                    // a", textIndent is 2, so "  - b" nests and " - b" starts a sibling.
                    if (currentIndent >= textIndent)
                    {
                        content.Add(StripIndent(lines[i], textIndent));
                        i++;
                        continue;
                    }

                    break;
                }

                // Any line indented by two or more spaces continues the item, even when that is
                // less than textIndent. StripIndent then removes only the spaces that are actually
                // there.
                if (lines[i].StartsWith("  ", System.StringComparison.Ordinal))
                {
                    content.Add(StripIndent(lines[i], textIndent));
                    i++;
                    continue;
                }

                break;
            }

            bool? task = null;
            var marker = TaskMarker.Match(content[0]);
            if (marker.Success)
            {
                // Only x or X counts as checked, and a space is unchecked. The marker must be
                // followed by whitespace and text, so a bare "[x]" stays literal text.
                task = marker.Groups[1].Value is "x" or "X";
                content[0] = marker.Groups[2].Value;
            }

            // The item's lines are parsed recursively, which is how nested lists, code and quotes
            // inside an item become blocks.
            items.Add(new ListItem(task, ParseBlocks(content, refs)));
        }

        return new ListBlock(ordered, start, loose, items);
    }

    private static TableBlock ParseTable(List<string> lines, ref int i)
    {
        static List<string> Cells(string row)
        {
            var trimmed = row.Trim();
            // One leading and one trailing pipe are optional. Removing them first keeps them from
            // producing empty cells at the edges.
            if (trimmed.StartsWith('|'))
            {
                trimmed = trimmed[1..];
            }

            if (trimmed.EndsWith('|'))
            {
                trimmed = trimmed[..^1];
            }

            // A pipe inside a cell is always a separator, even inside backticks, because the split
            // does not know about inline syntax.
            return trimmed.Split('|').Select(p => p.Trim()).ToList();
        }

        var head = Cells(lines[i]);
        // A divider cell maps ":-:" to center, "-:" to right, ":-" to left and "-" to null, which
        // renders as left.
        var alignments = Cells(lines[i + 1]).Select(spec =>
        {
            var left = spec.StartsWith(':');
            var right = spec.EndsWith(':');
            return left && right ? "center" : right ? "right" : left ? "left" : null;
        }).ToList();

        i += 2;
        var rows = new List<List<string>>();
        // Body rows continue until a blank line or a line with no pipe.
        while (i < lines.Count && lines[i].Trim().Length > 0 && lines[i].Contains('|'))
        {
            rows.Add(Cells(lines[i]));
            i++;
        }

        return new TableBlock(head, alignments, rows);
    }

    // -------------------------------------------------------------------
    // Emission
    // -------------------------------------------------------------------

    private static void EmitBlocks(List<Block> blocks, Panel host, Palette palette, Dictionary<string, LinkRef> refs)
    {
        foreach (var block in blocks)
        {
            var control = Emit(block, palette, refs);
            if (control is not null)
            {
                host.Children.Add(control);
            }
        }

        // The post's first and last blocks would otherwise carry the same bottom/top margin as every
        // interior block, which read as a gap around the whole body rather than between blocks.
        if (host.Children.Count > 0)
        {
            // Only the outermost children lose their outer margin. Interior margins still provide
            // the spacing between blocks.
            if (host.Children[0] is { } first)
            {
                first.Margin = WithTop(first.Margin, 0);
            }

            if (host.Children[^1] is { } last)
            {
                last.Margin = WithBottom(last.Margin, 0);
            }
        }
    }

    private static Control? Emit(Block block, Palette palette, Dictionary<string, LinkRef> refs)
    {
        switch (block)
        {
            case ParaBlock para:
            {
                var body = BodyText(palette);
                body.Margin = new Thickness(0, 0, 0, 12);
                Inline(string.Join("\n", para.Lines), body.Inlines, palette, refs);
                return body;
            }
            case HeadingBlock heading:
                // Same level shift as RenderLine, so the post page and the preview card size a
                // heading alike.
                return Heading(System.Math.Min(6, heading.Level + HeadingOffset), heading.Text, palette, refs);
            case CodeBlock code:
                return CodeSlab(code, palette);
            case HrBlock:
                return new Border
                {
                    BorderBrush = palette.Rule,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Margin = new Thickness(0, 20, 0, 20),
                };
            case QuoteBlock quote:
            {
                var inner = new StackPanel();
                // Quoted blocks render in the muted colour. The record copy replaces only Text, so
                // the accent and code colours stay the same.
                EmitBlocks(quote.Blocks, inner, palette with { Text = palette.Muted }, refs);
                return new Border
                {
                    BorderBrush = palette.Accent,
                    BorderThickness = new Thickness(2, 0, 0, 0),
                    Padding = new Thickness(14, 2, 0, 2),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = inner,
                };
            }
            case ListBlock list:
                return ListPanel(list, palette, refs);
            case TableBlock table:
                return TablePanel(table, palette, refs);
            default:
                return null;
        }
    }

    private static Thickness WithTop(Thickness t, double top) => new(t.Left, top, t.Right, t.Bottom);
    private static Thickness WithBottom(Thickness t, double bottom) => new(t.Left, t.Top, t.Right, bottom);

    private static TextBlock BodyText(Palette palette) => new()
    {
        FontSize = 12,
        LineHeight = 19,
        TextWrapping = TextWrapping.Wrap,
        Foreground = palette.Text,
    };

    /// <summary>
    /// A heading is a bold accent run, sized down as the level drops. The old stripper rendered every
    /// heading at body size, which is what made a `## ` line read as an ordinary sentence: nothing
    /// marked it as different, because the marker never left the text.
    /// </summary>
    private static Control Heading(int level, string text, Palette palette, Dictionary<string, LinkRef> refs)
    {
        var heading = new TextBlock
        {
            Foreground = palette.Accent,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 18, 0, 8),
        };
        // After the offset, level 1 never reaches this switch, so the sizes run 15, 12, then 10
        // for level 4 and deeper.
        heading.FontSize = level switch
        {
            2 => 15,
            3 => 12,
            _ => 10,
        };
        heading.LineHeight = level switch
        {
            2 => 19,
            3 => 16,
            _ => 14,
        };
        if (level >= 4)
        {
            // The deepest levels are labels, not sections, so they get the surface's caption treatment
            // rather than the body grey the preview card uses for its own small text.
            heading.LetterSpacing = 0.8;
        }

        Inline(text, heading.Inlines, palette, refs);
        if (level >= 4)
        {
            // Upper-casing happens after inline parsing, so link labels and code chips in a deep
            // heading are upper-cased too, while link URLs stay as written.
            UpperCase(heading.Inlines);
        }

        return heading;
    }

    private static void UpperCase(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case Run run:
                    run.Text = run.Text?.ToUpperInvariant();
                    break;
                case Span span:
                    UpperCase(span.Inlines);
                    break;
                case InlineUIContainer { Child: TextBlock link }:
                    link.Text = link.Text?.ToUpperInvariant();
                    break;
                case InlineUIContainer { Child: Border { Child: TextBlock chip } }:
                    chip.Text = chip.Text?.ToUpperInvariant();
                    break;
            }
        }
    }

    private static Control CodeSlab(CodeBlock code, Palette palette)
    {
        var line = new TextBlock
        {
            Text = code.Code,
            FontFamily = MonoFont,
            FontSize = 11,
            LineHeight = 17.6,
            Foreground = palette.Text,
            TextWrapping = TextWrapping.NoWrap,
        };
        return new Border
        {
            Background = palette.CodeBackground,
            BorderBrush = palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 12),
            // The pane already scrolls vertically, and wrapping a long code line would hide its shape.
            // It scrolls sideways instead, which is what a code dump is supposed to do.
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = line,
            },
        };
    }

    /// <summary>
    /// A list is a two-column grid per item - a fixed marker column and a wrapping body column - which is
    /// the same structure the release-notes page already uses for its state tags. The alternative, a run
    /// of `• ` strings, had no hanging indent, so a wrapped bullet's second line started back under the
    /// bullet and the whole list read as one ragged paragraph.
    /// </summary>
    private static Control ListPanel(ListBlock list, Palette palette, Dictionary<string, LinkRef> refs)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var number = list.Start;

        foreach (var item in list.Items)
        {
            // The marker column is fixed at 22 pixels, which fits numbers of about three digits at
            // size 12.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("22,*") };

            Control marker;
            if (item.Task is { } done)
            {
                // A checkbox rather than the literal text `[x]`: the old renderer left the bracket
                // spelling in the output, which is the single most visible Markdown sin a changelog
                // about *rendering* can commit.
                marker = new CheckBox
                {
                    IsChecked = done,
                    IsEnabled = false,
                    IsHitTestVisible = false,
                    Margin = new Thickness(0, -2, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
            }
            else if (list.Ordered)
            {
                marker = new TextBlock
                {
                    Text = number.ToString(CultureInfo.InvariantCulture) + ".",
                    Foreground = palette.Accent,
                    FontSize = 12,
                    LineHeight = 19,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
            }
            else
            {
                // A drawn bullet rather than an unicode dot: the character sits on the text baseline
                // and ends up floating above it, while the dot reads as a punctuation mark rather
                // than as a list marker.
                marker = new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 4,
                    Height = 4,
                    Fill = palette.Accent,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(6, 7, 0, 0),
                };
            }

            Grid.SetColumn(marker, 0);

            var content = new StackPanel();
            if (list.Loose)
            {
                EmitBlocks(item.Blocks, content, palette, refs);
            }
            else
            {
                // An item with a single paragraph (the common case) is emitted without wrapping it in
                // block margins, so a tight list keeps its compact spacing between bullets.
                foreach (var block in item.Blocks)
                {
                    if (block is ParaBlock para)
                    {
                        var body = BodyText(palette);
                        Inline(string.Join("\n", para.Lines), body.Inlines, palette, refs);
                        content.Children.Add(body);
                        continue;
                    }

                    if (Emit(block, palette, refs) is { } control)
                    {
                        // Inside a tight item, non-paragraph blocks lose their bottom margin so
                        // the item stays compact.
                        control.Margin = WithBottom(control.Margin, 0);
                        content.Children.Add(control);
                    }
                }
            }

            Grid.SetColumn(content, 1);
            row.Children.Add(marker);
            row.Children.Add(content);
            // Loose rows are spaced by 10 and tight rows by 4. The last row's margin is cleared
            // below so the list's own 12 stands alone.
            row.Margin = new Thickness(0, 0, 0, list.Loose ? 10 : 4);
            panel.Children.Add(row);
            number++;
        }

        if (panel.Children.Count > 0 && panel.Children[^1] is { } last)
        {
            last.Margin = WithBottom(last.Margin, 0);
        }

        return panel;
    }

    private static Control TablePanel(TableBlock table, Palette palette, Dictionary<string, LinkRef> refs)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };

        // Alignment specs beyond the divider's column count fall back to left.
        HorizontalAlignment Align(int column) => column < table.Align.Count
            ? table.Align[column] switch { "center" => HorizontalAlignment.Center, "right" => HorizontalAlignment.Right, _ => HorizontalAlignment.Left }
            : HorizontalAlignment.Left;

        void Cell(string content, int row, int column, bool header)
        {
            var cell = BodyText(palette);
            if (header)
            {
                cell.Foreground = palette.Accent;
                cell.FontWeight = FontWeight.SemiBold;
            }

            cell.HorizontalAlignment = Align(column);
            Inline(content, cell.Inlines, palette, refs);

            var box = new Border
            {
                Padding = new Thickness(10, 6, 10, 6),
                BorderBrush = palette.Border,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = cell,
            };
            Grid.SetRow(box, row);
            Grid.SetColumn(box, column);
            grid.Children.Add(box);
        }

        // The header row fixes the column count. Extra cells in a body row are dropped, and short
        // rows are padded with empty cells.
        for (var column = 0; column < table.Head.Count; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }

        // The loop runs to Rows.Count inclusive, giving one grid row for the header plus one per
        // body row.
        for (var row = 0; row <= table.Rows.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (var column = 0; column < table.Head.Count; column++)
        {
            Cell(table.Head[column], 0, column, header: true);
        }

        for (var row = 0; row < table.Rows.Count; row++)
        {
            for (var column = 0; column < table.Head.Count; column++)
            {
                Cell(column < table.Rows[row].Count ? table.Rows[row][column] : string.Empty,
                    row + 1, column, header: false);
            }
        }

        // A body `width` is capped by the pane, so a wide table scrolls sideways instead of wrapping
        // its cells into unreadable slivers. The column definitions size to their content.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 0, 0, 12),
            Content = grid,
        };
    }

    // -------------------------------------------------------------------
    // Inline parsing
    // -------------------------------------------------------------------

    private static readonly FontFamily MonoFont = new("Consolas, Cascadia Mono, Menlo, monospace");

    /// <summary>
    /// An autolink in angle brackets, limited to the schemes this renderer is willing to open.
    /// </summary>
    private static readonly Regex Autolink = new(@"^<((?:https?|mailto):[^ >]+)>", RegexOptions.Compiled);

    /// <summary>
    /// A bare URL in running text, which linkifies even without angle brackets. Deliberately requires a
    /// scheme: guessing at "www.host" would mean rendering every sentence that happens to contain a
    /// dot as a live link, and a changelog is full of those.
    /// </summary>
    private static readonly Regex BareLink = new(@"^(https?://[^\s<>""')\]]+)", RegexOptions.Compiled);

    private static void Inline(string text, InlineCollection sink, Palette palette, Dictionary<string, LinkRef> refs)
    {
        var buffer = new StringBuilder();

        void Flush()
        {
            if (buffer.Length > 0)
            {
                sink.Add(new Run(buffer.ToString()));
                buffer.Clear();
            }
        }

        var i = 0;
        while (i < text.Length)
        {
            // A backslash escape only exists on punctuation. `C:\Users\m` is ordinary text in this
            // corpus, and eating the backslashes before it would leave `C:Usersm` - wrong output has
            // to lose to visibly-correct output.
            if (text[i] == '\\' && i + 1 < text.Length && !char.IsLetterOrDigit(text[i + 1]))
            {
                buffer.Append(text[i + 1]);
                i += 2;
                continue;
            }

            // A hard line break is two trailing spaces; any other line break inside a paragraph is a
            // soft one and reads as a space.
            if (text[i] == '\n')
            {
                // Two trailing spaces in the buffer before a newline make a hard break. The spaces
                // are removed so they do not show at the end of the line.
                if (buffer.Length >= 2 && buffer[^1] == ' ' && buffer[^2] == ' ')
                {
                    buffer.Length -= 2;
                    Flush();
                    sink.Add(new LineBreak());
                }
                else
                {
                    buffer.Append(' ');
                }

                i++;
                continue;
            }

            if (text[i] == '`')
            {
                var runLength = 0;
                while (i + runLength < text.Length && text[i + runLength] == '`')
                {
                    runLength++;
                }

                var delimiter = new string('`', runLength);
                // The closing run must have the same number of backticks. The search takes the
                // first such sequence, even if it is part of a longer run.
                var close = text.IndexOf(delimiter, i + runLength, System.StringComparison.Ordinal);
                if (close > i)
                {
                    Flush();
                    // Code content is trimmed and kept literal; no inline syntax is parsed inside
                    // the chip.
                    sink.Add(CodeChip(text[(i + runLength)..close].Trim(), palette));
                    i = close + runLength;
                    continue;
                }

                // An unclosed backtick is left in the output rather than dropped - the author wrote
                // it, and hiding it would be the renderer inventing content.
            }

            if (text[i] == '<')
            {
                var auto = Autolink.Match(text.Substring(i));
                if (auto.Success)
                {
                    Flush();
                    AddLink(sink, auto.Groups[1].Value, auto.Groups[1].Value, palette, refs);
                    i += auto.Length;
                    continue;
                }
            }

            if (text[i] == 'h' && (i == 0 || !char.IsLetterOrDigit(text[i - 1])))
            {
                var bare = BareLink.Match(text[i..]);
                if (bare.Success)
                {
                    Flush();
                    AddLink(sink, bare.Groups[1].Value, bare.Groups[1].Value, palette, refs);
                    i += bare.Length;
                    continue;
                }
            }

            // An image is its alt text, never a picture: the corpus uses them for badges, and a board
            // post should not be able to decide what the launcher fetches and renders.
            if (text[i] == '!' && i + 1 < text.Length && text[i + 1] == '[' && ReadLink(text, i + 1, refs) is (var alt, _, var altEnd))
            {
                Flush();
                if (alt.Length > 0)
                {
                    sink.Add(new Run(alt) { Foreground = palette.Muted });
                }

                i = altEnd;
                continue;
            }

            if (text[i] == '[' && ReadLink(text, i, refs) is (var label, var url, var end))
            {
                Flush();
                AddLink(sink, label, url, palette, refs);
                i = end;
                continue;
            }

            if (text[i] is '*' or '_' or '~')
            {
                var runLength = 0;
                while (i + runLength < text.Length && text[i + runLength] == text[i])
                {
                    runLength++;
                }

                // Tilde always needs two characters. For "*" and "_", a run of three or more is
                // treated as bold.
                var strength = text[i] == '~' ? 2 : System.Math.Min(runLength, 2);

                // GitHub only honours `~` strikethrough in the doubled form, so a lone tilde is
                // ordinary text rather than an emphasis opener.
                if (text[i] == '~' && runLength < 2)
                {
                    buffer.Append(text[i]);
                    i++;
                    continue;
                }

                // A run followed by whitespace, as in "2 * 3", or an underscore run inside a word, as
                // in "max_player_count", opens nothing and stays literal text, whole.
                if (i + runLength >= text.Length || char.IsWhiteSpace(text[i + runLength])
                    || text[i] == '_' && i > 0 && char.IsLetterOrDigit(text[i - 1]))
                {
                    buffer.Append(text, i, runLength);
                    i += runLength;
                    continue;
                }

                // The closer is searched with the same character and strength, starting after the
                // whole opening run. For "***a***" this finds "**" at offset 4. A closer after
                // whitespace, or an underscore closer followed by a letter or digit, is skipped.
                var delimiter = new string(text[i], strength);
                var close = text.IndexOf(delimiter, i + runLength, System.StringComparison.Ordinal);
                while (close > 0 && (char.IsWhiteSpace(text[close - 1]) || text[i] == '_'
                    && close + strength < text.Length && char.IsLetterOrDigit(text[close + strength])))
                {
                    close = text.IndexOf(delimiter, close + 1, System.StringComparison.Ordinal);
                }
                if (close > i + runLength - 1 && close > 0)
                {
                    // inner starts after strength characters, so extra opening characters in a
                    // longer run stay in the inner text and are parsed again.
                    var inner = text[(i + strength)..close];
                    // Whitespace-only emphasis such as "* *" is left as literal text.
                    if (inner.Trim().Length > 0)
                    {
                        Flush();
                        var span = text[i] == '~' ? new InlineSpan { TextDecorations = TextDecorations.Strikethrough }
                            : strength == 2 ? new Bold() as InlineSpan : new Italic();
                        // The inner text is parsed recursively into the span, so emphasis can nest
                        // and can hold links and code.
                        Inline(inner, span.Inlines, palette, refs);
                        sink.Add(span);
                        i = close + strength;
                        continue;
                    }
                }
            }

            buffer.Append(text[i]);
            i++;
        }

        Flush();
    }

    /// <summary>
    /// Read a <c>[label](url)</c>, <c>[label][id]</c> or <c>[label]</c> starting at the opening bracket,
    /// matching nested brackets in the label so <c>[![badge](url)](link)</c> reads as one link.
    /// </summary>
    private static (string Label, string Url, int End)? ReadLink(string text, int start,
        Dictionary<string, LinkRef> refs)
    {
        var depth = 0;
        var j = start;
        for (; j < text.Length; j++)
        {
            // A backslash skips the next character, so an escaped bracket does not change the
            // nesting depth.
            if (text[j] == '\\')
            {
                j++;
                continue;
            }

            if (text[j] == '[')
            {
                depth++;
            }
            else if (text[j] == ']' && --depth == 0)
            {
                break;
            }
        }

        if (j >= text.Length)
        {
            return null;
        }

        var label = text[(start + 1)..j];
        var after = j + 1;

        if (after < text.Length && text[after] == '(')
        {
            // The URL ends at the first ")", so a destination that itself contains a parenthesis
            // is cut short there.
            var close = text.IndexOf(')', after);
            if (close < 0)
            {
                return null;
            }

            var inner = text[(after + 1)..close].Trim();
            // Only the part before the first space is kept as the URL, which drops an inline title
            // such as "(url "t")".
            var split = inner.IndexOf(' ');
            if (split > 0)
            {
                inner = inner[..split].Trim();
            }

            return (label, inner, close + 1);
        }

        if (after < text.Length && text[after] == '[')
        {
            var close = text.IndexOf(']', after);
            if (close < 0)
            {
                return null;
            }

            var id = text[(after + 1)..close].Trim();
            // "[label][]" falls back to the label as the reference id, the same as the shortcut
            // form.
            if (id.Length == 0)
            {
                id = label.Trim();
            }

            // An unknown reference makes the whole construct fail, and the caller then keeps the
            // bracket as plain text.
            return refs.TryGetValue(id, out var found) ? (label, found.Url, close + 1) : null;
        }

        // A shortcut "[label]" is a link only when the label is defined. Otherwise, ordinary
        // bracketed text is left as it is.
        return refs.TryGetValue(label.Trim(), out var shortcut) ? (label, shortcut.Url, after) : null;
    }

    private static Inline CodeChip(string code, Palette palette)
    {
        var chip = new TextBlock
        {
            Text = code,
            FontFamily = MonoFont,
            FontSize = 11,
            Foreground = palette.Text,
        };
        return new InlineUIContainer(new Border
        {
            Background = palette.CodeBackground,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(1, 0, 1, -3),
            Child = chip,
        });
    }

    private static void AddLink(InlineCollection sink, string label, string url, Palette palette,
        Dictionary<string, LinkRef> refs)
    {
        if (!IsSafeUrl(url))
        {
            // A link with any other scheme renders as its label only: the alternative - a link that
            // silently does nothing when clicked - would be lying about what the text is.
            Inline(label, sink, palette, refs);
            return;
        }

        // The label is set as plain text, so Markdown inside an accepted link label shows
        // literally, except a badge image, which shows as its alt text.
        var text = new TextBlock
        {
            Text = LabelImage.Replace(label, "$1"),
            FontSize = 12,
            Foreground = palette.Accent,
            TextDecorations = TextDecorations.Underline,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The handler captures the URL that was checked by IsSafeUrl, so only http, https and
        // mailto reach OpenUrl.
        text.PointerPressed += (_, _) => OpenUrl(url);
        sink.Add(new InlineUIContainer(text)
        {
            // Align the link's block with the bottom of the surrounding text, so the underlined link
            // does not sit visibly below the prose around it.
            BaselineAlignment = BaselineAlignment.TextBottom,
        });
    }

    // -------------------------------------------------------------------
    // Links
    // -------------------------------------------------------------------

    /// <summary>
    /// Only hand safe schemes to the platform. Opening an unvalidated string with
    /// <c>UseShellExecute = true</c> launches anything an OS scheme handler can be reached with, so only
    /// <c>http</c>, <c>https</c> and <c>mailto</c> links become clickable; anything else renders as its
    /// label only.
    /// </summary>
    private static bool IsSafeUrl(string url)
    {
        var trimmed = url.Trim();
        return trimmed.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("mailto:", System.StringComparison.OrdinalIgnoreCase);
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // Opening through the shell hands the URL to whatever the OS registers for that
            // scheme, which is why the scheme check happens first.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            // A missing handler is not an error worth surfacing: the text is still readable, and
            // failing to launch a browser should not take the launcher page down with it.
            Logging.Log.Warn("could not open a link from a post body: " + ex.GetType().Name);
        }
    }

    // -------------------------------------------------------------------
    // Block model
    // -------------------------------------------------------------------

    private abstract record Block;

    private sealed record ParaBlock(List<string> Lines) : Block;
    private sealed record HeadingBlock(int Level, string Text) : Block;
    private sealed record CodeBlock(string Code, string Info) : Block;
    private sealed record HrBlock : Block;
    private sealed record QuoteBlock(List<Block> Blocks) : Block;

    /// <summary>
    /// <paramref name="Task"/> is non-null only for a GitHub checkbox item, and <paramref name="Blocks"/>
    /// is a list because an item can hold more than one paragraph while the source is loose (blank lines
    /// really do separate them - that is what loose lists are for) and should still render as separate
    /// paragraphs rather than one joined block.
    /// </summary>
    private sealed record ListItem(bool? Task, List<Block> Blocks);

    private sealed record ListBlock(bool Ordered, int Start, bool Loose, List<ListItem> Items) : Block;

    private sealed record TableBlock(List<string> Head, List<string> Align, List<List<string>> Rows) : Block;

    private sealed record LinkRef(string Url, string? Title);

    // -------------------------------------------------------------------
    // Regexes
    // -------------------------------------------------------------------

    /// <summary>
    /// The Markdown syntax that plain text drops: links and images keep only their label, while heading,
    /// quote and list markers and the emphasis and code characters go, except an underscore inside a
    /// word and an asterisk between spaces, which are text.
    /// </summary>
    private static readonly Regex PlainStrip = new(
        @"!?\[([^\]]*)\]\([^)]*\)|!?\[([^\]]*)\]\[[^\]]*\]|^ {0,3}#{1,6}\s+|^ {0,3}>\s?|^ {0,3}[-*+]\s+|^ {0,3}\d{1,9}[.)]\s+|[~`]|\*(?!\s)|(?<!\s)\*|(?<![\p{L}\p{N}])_|_(?![\p{L}\p{N}])",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>An image inside a link label, <c>![alt](url)</c> or <c>![alt][id]</c>; group 1 is its alt text.</summary>
    private static readonly Regex LabelImage = new(@"!\[([^\]]*)\](?:\([^)]*\)|\[[^\]]*\])", RegexOptions.Compiled);

    /// <summary>
    /// Closing hashes at the end of the line, after a space, are allowed and left out of the heading text.
    /// </summary>
    private static readonly Regex AtxHeading = new(@"^ {0,3}(#{1,6})(?:\s+(.*?))??(?:\s+#+)?\s*$", RegexOptions.Compiled);

    private static readonly Regex SetextRule = new(@"^ {0,3}(=+|-+)\s*$", RegexOptions.Compiled);

    private static readonly Regex ThematicBreak = new(@"^ {0,3}(?:(?:\*\s*){3,}|(?:-\s*){3,}|(?:_\s*){3,})$", RegexOptions.Compiled);

    private static readonly Regex Fence = new(@"^( {0,3})(`{3,}|~{3,})\s*([^`]*)$", RegexOptions.Compiled);

    /// <summary>
    /// A bare marker with nothing after it still matches through "$", so "-" alone is an empty
    /// item. That is also why ThematicBreak must run first for "---".
    /// </summary>
    private static readonly Regex BulletItem = new(@"^( {0,3})([-*+])(\s+|$)(.*)$", RegexOptions.Compiled);

    private static readonly Regex OrderedItem = new(@"^( {0,3})(\d{1,9})([.)])(\s+|$)(.*)$", RegexOptions.Compiled);

    private static readonly Regex TaskMarker = new(@"^\[([ xX])\]\s+(.*)$", RegexOptions.Compiled);

    private static readonly Regex BlockQuote = new(@"^ {0,3}>\s?(.*)$", RegexOptions.Compiled);

    /// <summary>
    /// The divider needs at least one dash per cell, with optional colons and outer pipes, so
    /// "|---|:-:|" and "---" both match.
    /// </summary>
    private static readonly Regex TableDivider = new(@"^\s*\|?\s*:?-{1,}:?\s*(\|\s*:?-{1,}:?\s*)*\|?\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the label, group 2 the URL, and group 3 an optional title in quotes or
    /// parentheses. The title is parsed but never rendered.
    /// </summary>
    private static readonly Regex RefDefinition = new(@"^ {0,3}\[([^\]]+)\]:\s*(\S+)(?:\s+[""'(](.*)[""')])?\s*$", RegexOptions.Compiled);

    /// <summary>
    /// The colours a renderer needs, resolved once per panel build rather than once per token - every
    /// path in this file needs three or four of them and they are all the same lookup.
    /// </summary>
    internal sealed record Palette(IBrush Text, IBrush Muted, IBrush Accent, IBrush CodeBackground,
        IBrush Border, IBrush Rule);
}
