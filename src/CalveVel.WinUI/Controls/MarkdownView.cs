/*
 * A StackPanel that rebuilds its children from Text whenever Text or IsMarkdown changes. In plain
 * mode the text goes into one wrapped TextBlock. In Markdown mode the text is parsed by Markdig
 * with pipe tables and extra emphasis, and raw HTML is not parsed as HTML. Each top-level block
 * then becomes a XAML element. RenderBlock chooses the element by block type and recurses through
 * RenderContainer for nested content such as list items, quotes and table cells. AddInlines turns
 * inline content into runs and spans. Links are shown as styled text followed by their URL and are
 * not clickable.
 */
#nullable enable
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using Windows.UI;
using Block = Markdig.Syntax.Block;

namespace CalveVel.WinUI.Controls;

/// <summary>Small native Markdown renderer.</summary>
public sealed class MarkdownView : StackPanel
{
    /// <summary>
    /// Built once and shared by every instance.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables().UseEmphasisExtras().DisableHtml().Build();

    /// <summary>
    /// Both properties share the Changed callback, so changing either one triggers a full
    /// re-render; setting both renders twice.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(MarkdownView), new PropertyMetadata(string.Empty, Changed));
    public static readonly DependencyProperty IsMarkdownProperty = DependencyProperty.Register(nameof(IsMarkdown), typeof(bool), typeof(MarkdownView), new PropertyMetadata(false, Changed));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool IsMarkdown { get => (bool)GetValue(IsMarkdownProperty); set => SetValue(IsMarkdownProperty, value); }

    public MarkdownView() { Spacing = 10; HorizontalAlignment = HorizontalAlignment.Stretch; }
    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((MarkdownView)sender).Render();

    private static SolidColorBrush Brush(byte r, byte g, byte b) => new(Color.FromArgb(255, r, g, b));
    private static TextBlock Plain(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 15, Foreground = Brush(245, 245, 247) };

    private void Render()
    {
        // The old elements are cleared first, so empty text leaves the panel empty.
        Children.Clear();
        if (string.IsNullOrEmpty(Text)) return;
        if (!IsMarkdown) { Children.Add(Plain(Text)); return; }
        foreach (var block in Markdig.Markdown.Parse(Text, Pipeline))
            Children.Add(RenderBlock(block));
    }

    private static UIElement RenderBlock(Block block)
    {
        // CodeBlock derives from LeafBlock, so it must be tested before the LeafBlock branch or
        // code would be rendered as a paragraph.
        if (block is CodeBlock code)
        {
            var stack = new StackPanel { Spacing = 6 };
            // The fence's info string, such as a language word, appears as a small caption above
            // the code. Indented code blocks have no caption.
            if (code is FencedCodeBlock { Info: not null } fenced) stack.Children.Add(new TextBlock { Text = fenced.Info, FontSize = 11, Foreground = Brush(155, 184, 239) });
            stack.Children.Add(new TextBlock { Text = code.Lines.ToString(), FontFamily = new FontFamily("Consolas"), FontSize = 13, TextWrapping = TextWrapping.NoWrap });
            return new Border { Background = Brush(24, 26, 33), BorderBrush = Brush(61, 67, 82), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10), Child = stack };
        }
        if (block is Table table)
        {
            var grid = new Grid();
            // The column count is the widest row, so rows of 3, 2 and 3 cells give three equal
            // star columns, and the short row leaves its last column empty. The table always has
            // at least one column, even when it has no rows.
            int columns = Math.Max(1, table.OfType<TableRow>().Select(row => row.Count).DefaultIfEmpty(1).Max());
            for (int c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int rowIndex = 0;
            foreach (var row in table.OfType<TableRow>())
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (int c = 0; c < row.Count; c++)
                {
                    var cell = RenderContainer((ContainerBlock)row[c]);
                    // Only RichTextBlocks placed directly in the cell's panel are bolded; text
                    // nested deeper in header cells keeps normal weight.
                    if (row.IsHeader) foreach (var text in cell.Children.OfType<RichTextBlock>()) text.FontWeight = FontWeights.SemiBold;
                    // Each cell draws only its right and bottom edges, so neighbouring cells share
                    // one line and the table has no top or left outer edge.
                    var border = new Border { Child = cell, Padding = new Thickness(7), BorderBrush = Brush(68, 72, 84), BorderThickness = new Thickness(0, 0, 1, 1), Background = row.IsHeader ? Brush(43, 48, 61) : null! };
                    Grid.SetRow(border, rowIndex); Grid.SetColumn(border, c); grid.Children.Add(border);
                }
                rowIndex++;
            }
            return grid;
        }
        if (block is ListBlock list)
        {
            var panel = new StackPanel { Spacing = 5 };
            // OrderedStart "3" numbers the items 3., 4., 5. A missing or unparsable start, as in
            // bullet lists, begins at 1.
            var number = int.TryParse(list.OrderedStart, out var parsed) ? parsed : 1;
            foreach (var item in list.OfType<ListItemBlock>())
            {
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The marker sits in an auto-width column and the content in the star column, so
                // wrapped item text stays aligned after the marker.
                var marker = Plain(list.IsOrdered ? $"{number++}." : "•"); marker.Margin = new Thickness(0, 0, 8, 0); row.Children.Add(marker);
                var content = RenderContainer(item); Grid.SetColumn(content, 1); row.Children.Add(content);
                panel.Children.Add(row);
            }
            return panel;
        }
        if (block is QuoteBlock quote)
            return new Border { BorderBrush = Brush(111, 160, 213), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 2, 0, 2), Child = RenderContainer(quote) };
        if (block is ThematicBreakBlock) return new Border { Height = 1, Background = Brush(68, 72, 84) };
        if (block is LeafBlock leaf)
        {
            var text = new RichTextBlock { FontSize = 15, Foreground = Brush(245, 245, 247), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = false };
            // Level 1 headings use size 24, level 2 uses 21, and all deeper levels use 18.
            if (block is HeadingBlock heading) { text.FontSize = heading.Level == 1 ? 24 : heading.Level == 2 ? 21 : 18; text.FontWeight = FontWeights.SemiBold; }
            // When the block has no parsed inlines, its raw source lines are shown as a single
            // run.
            var paragraph = new Paragraph(); if (leaf.Inline is { } inlines) AddInlines(paragraph.Inlines, inlines); else paragraph.Inlines.Add(new Run { Text = leaf.Lines.ToString() });
            text.Blocks.Add(paragraph); return text;
        }
        // Any other container is rendered as a stack of its children.
        if (block is ContainerBlock container) return RenderContainer(container);
        return Plain(block.ToString() ?? string.Empty);
    }

    private static StackPanel RenderContainer(ContainerBlock container)
    {
        var panel = new StackPanel { Spacing = 6 }; foreach (var child in container) panel.Children.Add(RenderBlock(child)); return panel;
    }

    /// <summary>
    /// Appends inline content to the target recursively. Nested emphasis and links get their own
    /// Span, and other containers flatten into the current collection.
    /// </summary>
    private static void AddInlines(InlineCollection target, ContainerInline container)
    {
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal: target.Add(new Run { Text = literal.Content.ToString() }); break;
                case CodeInline code: target.Add(new Run { Text = code.Content, FontFamily = new FontFamily("Consolas"), Foreground = Brush(153, 221, 255) }); break;
                // A soft break becomes a space so a paragraph flows as one line; only a hard break
                // starts a new line.
                case LineBreakInline br: target.Add(br.IsHard ? new LineBreak() : new Run { Text = " " }); break;
                case EmphasisInline emphasis:
                    // A "~" delimiter gives strikethrough, a count of two or more gives bold as
                    // with **x**, and a single delimiter gives italic.
                    Span span = emphasis.DelimiterChar == '~' ? new Span { TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough } : emphasis.DelimiterCount >= 2 ? new Bold() : new Italic();
                    AddInlines(span.Inlines, emphasis); target.Add(span); break;
                case LinkInline link:
                    var linkSpan = new Span { Foreground = Brush(129, 222, 255), TextDecorations = Windows.UI.Text.TextDecorations.Underline };
                    AddInlines(linkSpan.Inlines, link); target.Add(linkSpan);
                    if (!link.IsImage && !string.IsNullOrEmpty(link.Url)) target.Add(new Run { Text = $" ({link.Url})", FontSize = 12 });
                    break;
                case AutolinkInline auto: target.Add(new Run { Text = auto.Url, Foreground = Brush(129, 222, 255) }); break;
                case ContainerInline nested: AddInlines(target, nested); break;
                default: target.Add(new Run { Text = inline.ToString() ?? string.Empty }); break;
            }
        }
    }
}
