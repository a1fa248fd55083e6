/*
 * Checks the printable running order and the barcode key buffer. RunningOrderReport.Html escapes
 * the club, section and entry text, numbers rows by list position and prints a label for each
 * entry. PrintBarcodeInput collects typed keys until Submit matches an eight-digit label against
 * the entry list, or TakeSingleScoreKey releases a lone digit.
 */
using ClubManagerWindows;

namespace OfflineScoring.Tests;

public class ReportTests
{
    [Fact]
    public void RunningOrderListsRowsInTheGivenOrderWithEscapedTextAndLabels()
    {
        var html = RunningOrderReport.Html("A & B Club", "Open", "Prints <1>", new() { new() { Id = 42, Title = "Fish & <Chips>", Author = "Jo O'Neill" }, new() { Id = 7, Title = "Second" } });
        Assert.Contains("<h1>A &amp; B Club</h1>", html);
        Assert.Contains("Prints &lt;1&gt;", html);
        Assert.Contains("<tr><td>1</td><td>42</td><td>Fish &amp; &lt;Chips&gt;</td><td>Jo O&#39;Neill</td>", html);
        // An entry's label is 10000000 plus its id, shown as eight digits: id 42 gives 10000042.
        Assert.Contains("<span>10000042</span>", html);
        Assert.True(html.IndexOf("<td>42</td>") < html.IndexOf("<tr><td>2</td><td>7</td>"));
        Assert.Equal("This section has no entries to report.", Assert.Throws<InvalidOperationException>(() => RunningOrderReport.Html("Club", "Open", "Empty", new())).Message);
    }

    [Fact]
    public void ScannedLabelSelectsItsEntryAndALoneDigitIsAScoreKey()
    {
        var entries = new List<Entry> { new() { Id = 5 }, new() { Id = 42 } };
        var input = new PrintBarcodeInput();
        foreach (var key in "10000042") input.Append(key.ToString());
        // Submit returns the matching entry's index in the list (1 for id 42), not its id.
        // 10000043 matches no entry and the seven-digit 1000042 is not a label, so both give null.
        Assert.Equal(1, input.Submit(entries));
        foreach (var label in new[] { "10000043", "1000042" })
        {
            foreach (var key in label) input.Append(key.ToString());
            Assert.Null(input.Submit(entries));
        }
        input.Append("7");
        Assert.Equal("7", input.TakeSingleScoreKey());
        input.Append("7");
        input.Append("8");
        // Returns null because more than one key is buffered.
        Assert.Null(input.TakeSingleScoreKey());
    }
}
