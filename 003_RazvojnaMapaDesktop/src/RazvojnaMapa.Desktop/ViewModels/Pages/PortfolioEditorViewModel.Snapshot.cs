/*
 * Holds the editor's shared constants and a Snapshot record that stores one page's JSON, selection
 * and page index, and derives an approximate memory size and the distinct media hashes the JSON
 * references.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.Portfolio.Export;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>Open portfolio: owns the document, the page stack with its undo,
/// the selection, and the save/undo/redo/export command row.</summary>
public sealed partial class PortfolioEditorViewModel : ViewModelBase
{
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// Static, so copied elements are shared by every editor instance in the process.
    /// </summary>
    private static List<PageElement> _clipboard = [];

    public static readonly string[] FontFamilies =
        ["Segoe UI", "Segoe Print", "Calibri", "Georgia", "Cambria", "Comic Sans MS", "Verdana", "Arial"];

    private static readonly string[] GeometryProperties =
        [nameof(ElementX), nameof(ElementY), nameof(ElementWidth), nameof(ElementHeight), nameof(ElementRotation)];

    private static readonly string[] Tokens =
        ["@primary", "@secondary", "@accent", "@text", "@muted", "@soft", "@highlight", "@line", "@paper"];

    private static readonly string[] ResourceOrder =
        ["decoration", "illustration", "frame", "border", "icon", "background"];

    private sealed partial record Snapshot(Guid? PageId, string Json, Guid[] Selection, int PageIndex)
    {
        /// <summary>
        /// Counts two bytes per UTF-16 char; 2L keeps the product a long, so 1,500 chars give
        /// 3,000.
        /// </summary>
        public long Bytes => Json.Length * 2L;

        /// <summary>
        /// Computed once at construction: each matched hash, with ordinal duplicates dropped and
        /// first-seen order kept.
        /// </summary>
        public string[] Media { get; } = HashPattern().Matches(Json)
            .Select(match => match.Groups[1].Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        /// <summary>
        /// Only lowercase 64-hex values in a compact "hash":"…" pair match; whitespace around the
        /// colon or uppercase digits are missed.
        /// </summary>
        [GeneratedRegex("\"hash\":\"([0-9a-f]{64})\"")]
        private static partial Regex HashPattern();
    }
}
