/*
 * A TextBlock that rebuilds its inlines from RawText whenever RawText, UseLightMentionForeground
 * or, while loaded, the inherited Foreground changes. Deep links found by BrameLorDeepLinkHelper
 * are collected first, and @mentions overlapping them are dropped. The remaining matches are
 * sorted and emitted in order as hyperlinks or bold coloured runs, with plain body runs between
 * them. Long unbroken runs get zero-width spaces so wrapping can split them. Hyperlink clicks go
 * to the main window's MainViewModel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.ViewModels;

namespace BrameLor.Wpf.Views.Communication;

/// <summary>
/// Renders chat message text with @mentions highlighted and deep links shown as clickable hyperlinks;
/// colors differ when the message belongs to the current user.
/// </summary>
public class MentionHighlightTextBlock : TextBlock
{
    private static readonly Regex MentionRegex = new(@"@([a-zA-Z0-9_.]+)", RegexOptions.Compiled);
    /// <summary>Zero-width space — не виден, но даёт WPF точку для переноса строки.</summary>
    private const string ZeroWidthBreak = "\u200B";
    /// <summary>
    /// Segments shorter than this are returned unchanged. Longer ones get a break after every 36
    /// consecutive non-whitespace characters.
    /// </summary>
    private const int MaxNonWhitespaceRunBeforeBreak = 36;

    /// <summary>
    /// Both properties share OnRawTextChanged, so a change to either one rebuilds the inlines.
    /// </summary>
    public static readonly DependencyProperty RawTextProperty =
        DependencyProperty.Register(nameof(RawText), typeof(string), typeof(MentionHighlightTextBlock),
            new PropertyMetadata(string.Empty, OnRawTextChanged));

    /// <summary>True for bubbles that belong to the current user (uses the light highlight colors).</summary>
    public static readonly DependencyProperty UseLightMentionForegroundProperty =
        DependencyProperty.Register(nameof(UseLightMentionForeground), typeof(bool), typeof(MentionHighlightTextBlock),
            new PropertyMetadata(false, OnRawTextChanged));

    public string RawText
    {
        get => (string)GetValue(RawTextProperty);
        set => SetValue(RawTextProperty, value);
    }

    public bool UseLightMentionForeground
    {
        get => (bool)GetValue(UseLightMentionForegroundProperty);
        set => SetValue(UseLightMentionForegroundProperty, value);
    }

    static MentionHighlightTextBlock()
    {
        // Wrapping is on by default so the inserted break points take effect.
        TextWrappingProperty.OverrideMetadata(typeof(MentionHighlightTextBlock),
            new FrameworkPropertyMetadata(TextWrapping.Wrap));
    }

    /// <summary>
    /// Stored once so the same delegate instance can be removed later. A new lambda would not match
    /// the registered one.
    /// </summary>
    private readonly EventHandler _foregroundChangedHandler;

    public MentionHighlightTextBlock()
    {
        // Foreground is inherited and is not one of the registered properties, so a value-changed
        // hook is needed while loaded to recolour the runs when it changes.
        _foregroundChangedHandler = (_, _) => RebuildInlines();
        Loaded += (_, _) =>
        {
            var descriptor = DependencyPropertyDescriptor
                .FromProperty(ForegroundProperty, typeof(MentionHighlightTextBlock));
            // Removing before adding keeps a repeated Loaded event from registering the handler
            // twice.
            descriptor.RemoveValueChanged(this, _foregroundChangedHandler);
            descriptor.AddValueChanged(this, _foregroundChangedHandler);
            RebuildInlines();
        };
        // Unregistering here stops the descriptor from calling the handler after the control
        // leaves the tree.
        Unloaded += (_, _) => DependencyPropertyDescriptor
            .FromProperty(ForegroundProperty, typeof(MentionHighlightTextBlock))
            .RemoveValueChanged(this, _foregroundChangedHandler);
    }

    private static void OnRawTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MentionHighlightTextBlock tb)
            tb.RebuildInlines();
    }

    private void RebuildInlines()
    {
        // Cleared first, so empty text leaves no inlines.
        Inlines.Clear();
        var text = RawText ?? string.Empty;
        if (text.Length == 0) return;

        var bodyBrush = Foreground
            ?? (UseLightMentionForeground ? Brushes.White : Brushes.Black);
        Brush mentionBrush;
        Brush linkBrush;
        if (UseLightMentionForeground)
        {
            // When the resource exists, mentions and links share one brush. The two fallback
            // colours apply only when it is missing.
            mentionBrush = TryFindResource("PrimaryHueLightForegroundBrush") as Brush
                           ?? new SolidColorBrush(Color.FromRgb(0xFF, 0xF5, 0x9C));
            linkBrush = TryFindResource("PrimaryHueLightForegroundBrush") as Brush
                        ?? new SolidColorBrush(Color.FromRgb(0xBB, 0xDE, 0xFB));
        }
        else
        {
            mentionBrush = TryFindResource("PrimaryHueMidBrush") as Brush
                           ?? new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5));
            linkBrush = TryFindResource("PrimaryHueMidBrush") as Brush
                        ?? new SolidColorBrush(Color.FromRgb(0x15, 0x65, 0xC0));
        }

        // Сначала deep-link матчи (приоритетнее @mentions, если они пересекаются).
        var specialMatches = new List<(int Index, int Length, bool IsLink, Guid? TaskId, Guid? FileId, string FileName, string TaskTitle, string Raw)>();
        // Links are added first so that the overlap test below checks each mention against them.
        foreach (var m in BrameLorDeepLinkHelper.FindMatches(text))
        {
            specialMatches.Add((m.Index, m.Length, true, m.TaskId, m.FileId, m.FileName, m.TaskTitle, m.Raw));
        }

        foreach (Match m in MentionRegex.Matches(text))
        {
            // Half-open ranges intersect when each starts before the other ends. For example, a
            // link at index 10 with length 20 covers 10–29, so a mention at 25 overlaps it and is
            // skipped.
            if (!specialMatches.Any(sm => m.Index < sm.Index + sm.Length && m.Index + m.Length > sm.Index))
            {
                specialMatches.Add((m.Index, m.Length, false, null, null, null, null, string.Empty));
            }
        }

        // Упорядочиваем по индексу.
        specialMatches.Sort((a, b) => a.Index.CompareTo(b.Index));

        var lastIndex = 0;
        foreach (var sm in specialMatches)
        {
            // A match starting inside the previously emitted one is dropped.
            if (sm.Index < lastIndex) continue;

            if (sm.Index > lastIndex)
                Inlines.Add(MakeBodyRun(InsertBreakOpportunities(text[lastIndex..sm.Index]), bodyBrush));

            var segment = text.Substring(sm.Index, sm.Length);
            
            if (sm.IsLink)
            {
                // The link shows formatted display text rather than the matched text. The raw text
                // appears only in the tooltip.
                var linkRun = new Run(InsertBreakOpportunities(BrameLorDeepLinkHelper.FormatLinkDisplayText(sm.FileId, sm.FileName, sm.TaskTitle)))
                {
                    Foreground = linkBrush,
                    TextDecorations = System.Windows.TextDecorations.Underline
                };
                var hyperlink = new Hyperlink(linkRun)
                {
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = sm.FileId.HasValue
                        ? $"Открыть в проводнике ({sm.Raw})"
                        : $"Открыть задачу ({sm.Raw})"
                };
                // A file id takes precedence over a task id. If neither is set, or the main
                // window's DataContext is not a MainViewModel, the click does nothing.
                hyperlink.Click += (_, e) =>
                {
                    e.Handled = true;
                    if (System.Windows.Application.Current?.MainWindow?.DataContext is MainViewModel mainVm)
                    {
                        if (sm.FileId.HasValue)
                            mainVm.StartOpenFileInExplorerFromDeepLink(sm.FileId.Value);
                        else if (sm.TaskId.HasValue)
                            mainVm.StartOpenTaskFromDeepLink(sm.TaskId.Value);
                    }
                };
                Inlines.Add(hyperlink);
            }
            else
            {
                var mentionRun = new Run(InsertBreakOpportunities(segment))
                {
                    Foreground = mentionBrush,
                    FontWeight = FontWeights.SemiBold
                };
                Inlines.Add(mentionRun);
            }

            // Точка разрыва после спец-токена, чтобы дальше слово корректно переносилось.
            Inlines.Add(MakeBodyRun(ZeroWidthBreak, bodyBrush));

            // Text before lastIndex has been emitted. Any text after the last match is appended
            // below.
            lastIndex = sm.Index + sm.Length;
        }

        if (lastIndex < text.Length)
            Inlines.Add(MakeBodyRun(InsertBreakOpportunities(text[lastIndex..]), bodyBrush));
    }

    /// <summary>
    /// Длинный токен без пробелов: вставляет ZWSP — невидимую точку разрыва строки.
    /// </summary>
    private static string InsertBreakOpportunities(string segment)
    {
        if (string.IsNullOrEmpty(segment) || segment.Length < MaxNonWhitespaceRunBeforeBreak)
            return segment;

        // Capacity allows roughly one extra character per 36.
        var sb = new StringBuilder(segment.Length + segment.Length / MaxNonWhitespaceRunBeforeBreak);
        var run = 0;
        foreach (var ch in segment)
        {
            sb.Append(ch);
            // Whitespace or an existing zero-width space resets the count, so no extra break is
            // added there.
            if (char.IsWhiteSpace(ch) || ch == '\u200B')
            {
                run = 0;
                continue;
            }

            run++;
            // For example, 80 letters in a row get a break after the 36th and the 72nd, giving a
            // length of 82.
            if (run >= MaxNonWhitespaceRunBeforeBreak)
            {
                sb.Append(ZeroWidthBreak);
                run = 0;
            }
        }

        return sb.ToString();
    }

    private static Run MakeBodyRun(string segment, Brush? bodyBrush)
    {
        var run = new Run(segment);
        // A null brush leaves Foreground unset on the run, so it inherits from the block.
        if (bodyBrush != null)
            run.Foreground = bodyBrush;
        return run;
    }
}
