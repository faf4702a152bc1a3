using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Milerex.Launcher.Api;

namespace Milerex.Launcher;

/// <summary>
/// Turns one patch notes entry into a small Avalonia tree, in either theme.
///
/// Everything goes through <see cref="Markdown"/>, the same as the news page,
/// so a patch note reads like the prose around it.
/// </summary>
internal static class PostContent
{
    /// <summary>
    /// Builds a stack that always has at least one child: the body, the item list, or a muted
    /// "no_detail" line. The item list is only used when the body is blank, so the two never appear
    /// together.
    /// </summary>
    public static Control Build(ContentEntry entry, Markdown.Palette palette)
    {
        var muted = palette.Muted;
        var accent = palette.Accent;

        var stack = new StackPanel { Spacing = 12 };

        // The body goes through the same renderer the news page uses, so a
        // note reads as formatted text rather than as raw markup.
        if (!string.IsNullOrWhiteSpace(entry.Body))
            stack.Children.Add(Markdown.Render(entry.Body, palette));

        // Without a body, the entry's items are shown one line each: a
        // heading on its own, anything else as a bullet.
        if (entry.Items.Length > 0 && string.IsNullOrWhiteSpace(entry.Body))
        {
            var list = new StackPanel { Spacing = 6 };
            // Every line is rendered with the muted colour as its text colour.
            var bullet = palette with { Text = muted };
            foreach (var raw in entry.Items)
            {
                var (isHeading, widget) = Markdown.RenderLine(raw, bullet);
                if (isHeading)
                {
                    // A heading gets 6 of top margin only when something already sits above it in
                    // the list, so the first line starts flush with the top.
                    widget.Margin = new Thickness(0, list.Children.Count > 0 ? 6 : 0, 0, 0);
                    list.Children.Add(widget);
                    continue;
                }

                // The 14 wide first column holds the 4 wide dot, centred, and the text takes the
                // rest of the row.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };
                // The top margin of 7 lines the dot up with the first text line, and top alignment
                // keeps it there when the text wraps.
                var dot = new Ellipse { Width = 4, Height = 4, Fill = accent, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 7, 0, 0), VerticalAlignment = VerticalAlignment.Top };
                Grid.SetColumn(dot, 0);
                Grid.SetColumn(widget, 1);
                row.Children.Add(dot);
                row.Children.Add(widget);
                list.Children.Add(row);
            }
            stack.Children.Add(list);
        }

        // Reached when the body is blank and there are no items.
        if (stack.Children.Count == 0)
            stack.Children.Add(new TextBlock { Text = Strings.T("no_detail"), FontSize = 11, Foreground = muted });

        return stack;
    }

    /// <summary>
    /// A one line preview. Strips the markup the same way the renderer does.
    /// </summary>
    public static string Summary(ContentEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.Body))
            return Markdown.ToPlainText(entry.Body);
        if (entry.Items.Length == 0)
            return "";
        // Each item is stripped on its own and the items are joined with a dash, so a list of
        // headings and bullets reads as one line.
        return string.Join("  -  ", entry.Items.Select(Markdown.ToPlainText));
    }
}
