/*
 * Builds a standalone HTML page that lists a section's entries in running order, each with an
 * Interleaved 2 of 5 barcode drawn as inline SVG. Html turns each entry into a table row numbered
 * by its list position and calls Barcode for it. Barcode lays out rectangles from the module
 * widths that BarcodeWidths returns. Each entry ID is offset by 10,000,000 into an eight-digit
 * code, which is both encoded in the bars and printed beneath them. Caller text is HTML-encoded
 * through E, and the embedded stylesheet sizes the page and barcodes for A4 printing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace ClubManagerWindows;

/// <summary>Running-order HTML report for a single competition section. The output is
/// print-ready (@page A4 portrait) and carries native barcodes, so a
/// browser's PDF printer can produce the pack with no external software.</summary>
public static class RunningOrderReport
{
    /// <summary>
    /// Every caller-supplied string (club, competition, section, title, author) passes through this
    /// before it enters the markup.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);

    /// <summary>
    /// The thead rule repeats the header on each printed page, rows never split across pages, and
    /// the SVG gets a fixed millimetre size so the bar widths print the same way every time.
    /// </summary>
    const string ReportStyle = "@page { size: A4 portrait; margin: 0; }\n" +
        "* { box-sizing: border-box; }\n" +
        "body { margin: 0; color: #000; background: #fff; font: 10pt/1.25 Arial, sans-serif; }\n" +
        "main { max-width: 186mm; margin: 0 auto; }\n" +
        "h1 { font-size: 16pt; margin: 0 0 2mm; }\n" +
        "h2 { font-size: 12pt; margin: 0 0 2mm; }\n" +
        "p { margin: 0 0 3mm; }\n" +
        ".toolbar { padding: 12px; background: #ededed; margin-bottom: 16px; font: 16px/1.4 system-ui,sans-serif; }\n" +
        "button { font: inherit; padding: 6px 16px; cursor: pointer; }\n" +
        "table { width: 100%; table-layout: fixed; border-collapse: collapse; }\n" +
        "col.order { width: 10mm; } col.id { width: 16mm; } col.title { width: auto; } col.author { width: 30%; } col.code { width: 32mm; }\n" +
        "thead { display: table-header-group; }\n" +
        "th { text-align: left; padding: 2mm 1mm; border-bottom: .3mm solid #808080; }\n" +
        "td { padding: 1.2mm 1mm; vertical-align: middle; border-bottom: .2mm solid #ccc; overflow-wrap: anywhere; }\n" +
        "tr { break-inside: avoid; page-break-inside: avoid; }\n" +
        ".barcode { text-align: center; background: white; padding-left: 0; padding-right: 0; }\n" +
        ".barcode svg { display: block; width: 25.654mm; height: 10.2mm; margin: 0 auto; }\n" +
        ".barcode span { display: block; font: 8pt/1.2 monospace; margin-top: .5mm; }\n" +
        ".note { font-size: 9pt; }\n" +
        "/* Keep a safe inset even when the print dialogue selects no margins.\n" +
        "           Clone the inset across page breaks; barcode dimensions stay unchanged. */\n" +
        "        @media print { .toolbar { display: none; } main { max-width: none; padding: 12mm; -webkit-box-decoration-break: clone; box-decoration-break: clone; } }\n" +
        "@media screen { main { padding: 10px 0; } }\n";

    /// <summary>Interleaved 2 of 5 bar and space widths for the eight-digit label code.</summary>
    public static int[] BarcodeWidths(int entryId)
    {
        // Adding 10,000,000 to IDs in this range always gives exactly eight digits, which the
        // pairwise loop needs.
        if (entryId < 1 || entryId > 89_999_999) throw new ArgumentOutOfRangeException(nameof(entryId),
            "This ID cannot be represented by an eight-digit print label.");
        // For example, ID 42 gives "10000042".
        string digits = (10_000_000 + entryId).ToString(CultureInfo.InvariantCulture);
        // Indexed by digit; a '1' marks a wide element (width 3) and a '0' a narrow one (width 1).
        string[] patterns = { "00110", "10001", "01001", "11000", "00101", "10100", "01100", "00011", "10010", "01010" };
        // Start pattern: four narrow elements, alternating bar and space and beginning with a bar.
        var widths = new List<int> { 1, 1, 1, 1 };
        // Digits are taken in pairs, with the first digit's pattern interleaved into the bars and
        // the second's into the spaces, so the list keeps alternating bar and space.
        for (int i = 0; i < 8; i += 2)
            for (int j = 0; j < 5; j++) { widths.Add(patterns[digits[i] - '0'][j] == '1' ? 3 : 1); widths.Add(patterns[digits[i + 1] - '0'][j] == '1' ? 3 : 1); }
        // Stop pattern. The result is 4 + 40 + 3 = 47 widths.
        widths.AddRange(new[] { 3, 1, 1 });
        return widths.ToArray();
    }

    /// <summary>
    /// The widths come to 81 units: 4 for the start, 9 for each of the 8 digits, and 5 for the
    /// stop.
    /// </summary>
    public static string Barcode(int entryId)
    {
        int x = 10; var bars = new StringBuilder(); int[] widths = BarcodeWidths(entryId);
        // Even indices are bars and get a rect; odd indices are spaces and only advance x. The
        // leading x of 10 is the left quiet zone.
        for (int i = 0; i < widths.Length; i++) { if (i % 2 == 0) bars.Append($"<rect x=\"{x}\" y=\"0\" width=\"{widths[i]}\" height=\"40\"/>"); x += widths[i]; }
        // The extra 10 mirrors the left margin, so a total of 91 gives a viewBox width of 101.
        // Setting preserveAspectRatio to none lets the CSS millimetre size stretch the drawing.
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {x + 10} 40\" role=\"img\" aria-label=\"Barcode {10_000_000 + entryId}\" preserveAspectRatio=\"none\"><rect width=\"100%\" height=\"100%\" fill=\"white\"/><g fill=\"black\">{bars}</g></svg>";
    }

    public static string Html(string club, string competition, string section, List<Entry> entries)
    {
        // An empty section is rejected, so the page never has an empty table.
        if (entries.Count == 0) throw new InvalidOperationException("This section has no entries to report.");
        string rows = string.Join("\n", entries.Select((entry, offset) => $"<tr><td>{offset + 1}</td><td>{entry.Id}</td><td>{E(entry.Title)}</td><td>{E(entry.Author)}</td><td class=\"barcode\">{Barcode(entry.Id)}<span>{10_000_000 + entry.Id}</span></td></tr>"));
        // The toolbar button opens the browser's print dialogue, and the print CSS hides the
        // toolbar.
        return $"<!doctype html><html lang=\"en-GB\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n<title>Running order — {E(section)}</title>\n" +
            $"<style>\n{ReportStyle}</style></head><body><div class=\"toolbar\"><button type=\"button\" onclick=\"window.print()\">Print / Save PDF</button></div>\n" +
            $"<main><h1>{E(club)}</h1><h2>{E(competition)} — {E(section)}</h2>\n" +
            "<table><colgroup><col class=\"order\"><col class=\"id\"><col class=\"title\"><col class=\"author\"><col class=\"code\"></colgroup>\n" +
            $"<thead><tr><th>No.</th><th>ID</th><th>Title</th><th>Author</th><th>Barcode</th></tr></thead><tbody>{rows}</tbody></table></main></body></html>";
    }
}
