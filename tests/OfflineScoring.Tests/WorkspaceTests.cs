/*
 * Exercises the local workspace kept by Store and the lightbox filter. Sample is given the maximum
 * score of the scale. SaveEntry checks an edit against the scale, the judges' marks and the club
 * awards before changing the entry, and a refused edit leaves both the in-memory workspace and
 * workspace.json as they were. Load reads competition folders back, ignoring folders without a
 * workspace, and reports Dirty when saved results have not been uploaded.
 */
using ClubManagerWindows;

namespace OfflineScoring.Tests;

public class WorkspaceTests : TempRoot
{
    [Fact]
    public void RunningOrderPutsPositionedEntriesFirstAndEveryOtherOnce()
    {
        // Two entries share position 2. They follow position 1 ordered by id, so 3 comes before 5.
        var entries = new List<Entry> { new() { Id = 5, JudgingPosition = 2 }, new() { Id = 9, JudgingPosition = 1 }, new() { Id = 3, JudgingPosition = 2 } };
        // These unpositioned entries must each appear once after the positioned ones; their order
        // among themselves is not checked.
        for (var id = 10; id < 20; id++) entries.Add(new() { Id = id, UserId = id % 3 });
        var order = Store.RunningOrder(entries);
        Assert.Equal(new[] { 9, 3, 5 }, order.Take(3));
        Assert.Equal(Enumerable.Range(10, 10), order.Skip(3).Order());
    }

    [Fact]
    public void OpenedCompetitionShowsWhetherResultsWaitForUpload()
    {
        var w = Sample(20);
        Store.Save(w);
        // A folder without a workspace and the .logos folder must both be ignored, leaving a
        // single competition.
        Directory.CreateDirectory(Path.Combine(Store.Root, "broken-download"));
        Directory.CreateDirectory(Path.Combine(Store.Root, ".logos"));
        Assert.False(Assert.Single(Store.Load()).Dirty);
        Store.SaveEntry(w, new() { Id = 2, SectionId = 10, Score = 20 });
        var opened = Assert.Single(Store.Load());
        // The saved running order survives the reload unchanged.
        Assert.Equal(w.Order, opened.Order);
        Assert.Equal(20, opened.Entries.Single(e => e.Id == 2).Score);
        Assert.True(opened.Dirty);
    }

    [Fact]
    public void FifteenPointScaleTakesThreeMarksOfTwoToFiveAndTheirTotal()
    {
        var w = Sample(15);
        // On the 15-point scale each of the three marks must be 2 to 5, and the score must equal
        // their sum: 4+5+3 = 12 is accepted.
        Store.SaveEntry(w, new() { Id = 1, SectionId = 10, Judge1Score = 4, Judge2Score = 5, Judge3Score = 3, Score = 12 });
        Assert.Equal(12, w.Entries[0].Score);
        // Refused because the third mark is missing. The next two are refused because 6 is above 5
        // and because 13 is not the sum 12.
        Assert.Throws<Exception>(() => Store.SaveEntry(w, new() { Id = 1, SectionId = 10, Judge1Score = 4, Judge2Score = 5, Score = 9 }));
        Assert.Throws<Exception>(() => Store.SaveEntry(w, new() { Id = 1, SectionId = 10, Judge1Score = 6, Judge2Score = 5, Judge3Score = 3, Score = 14 }));
        Assert.Throws<Exception>(() => Store.SaveEntry(w, new() { Id = 1, SectionId = 10, Judge1Score = 4, Judge2Score = 5, Judge3Score = 3, Score = 13 }));
        // Saving with no marks and no score clears the score back to null.
        Store.SaveEntry(w, new() { Id = 1, SectionId = 10 });
        Assert.Null(w.Entries[0].Score);
    }

    [Fact]
    public void ScoreStaysWithinTheScale()
    {
        var w = Sample(20);
        // The maximum itself is accepted; 21 and -1 fall outside the scale.
        Store.SaveEntry(w, new() { Id = 1, SectionId = 10, Score = 20 });
        Assert.Equal("Score is outside this competition's scale.", Assert.Throws<Exception>(() => Store.SaveEntry(w, new() { Id = 1, SectionId = 10, Score = 21 })).Message);
        Assert.Throws<Exception>(() => Store.SaveEntry(w, new() { Id = 1, SectionId = 10, Score = -1 }));
    }

    [Fact]
    public void AwardMustBeTheClubsAndWithinItsSectionLimit()
    {
        var w = Sample(20);
        // An award needs no score, and saving entry 1 again with the same award does not count
        // against the limit. Section 20 keeps its own count.
        Store.SaveEntry(w, new() { Id = 1, SectionId = 10, AwardName = "Gold" });
        Store.SaveEntry(w, new() { Id = 1, SectionId = 10, AwardName = "Gold", Score = 18 });
        Store.SaveEntry(w, new() { Id = 3, SectionId = 20, AwardName = "Gold" });
        // Entry 1 already holds the only Gold allowed in section 10, so entry 2 is refused.
        Assert.Equal("The section limit for this award has been reached.", Assert.Throws<Exception>(() => Store.SaveEntry(w, new() { Id = 2, SectionId = 10, AwardName = "Gold" })).Message);
        Assert.Equal("Choose a club award.", Assert.Throws<Exception>(() => Store.SaveEntry(w, new() { Id = 2, SectionId = 10, AwardName = "Platinum" })).Message);
    }

    [Fact]
    public void FailedSaveLeavesTheWorkspaceAndItsFileUnchanged()
    {
        var w = Sample(20);
        Store.SaveEntry(w, new() { Id = 1, SectionId = 10, Score = 12 });
        // The file bytes and the entries list reference are captured before a save that fails.
        var file = Path.Combine(Store.Folder(w), "workspace.json");
        var saved = File.ReadAllBytes(file);
        var entries = w.Entries;
        Assert.Throws<Exception>(() => Store.SaveEntry(w, new() { Id = 1, SectionId = 10, Score = 30 }));
        // The very same list instance is kept, so the failed save did not swap in a new one.
        Assert.Same(entries, w.Entries);
        Assert.Equal(12, w.Entries[0].Score);
        Assert.Equal(saved, File.ReadAllBytes(file));
    }

    [Fact]
    public void LightboxSelectsScoredUnscoredOrAllHighestFirst()
    {
        var entries = new List<Entry> { new() { Id = 4, Score = 12 }, new() { Id = 2 }, new() { Id = 3, Score = 18 }, new() { Id = 1, Score = 12 }, new() { Id = 5, Score = 9 } };
        // Mode 0 keeps only scored entries, highest first, with equal scores ordered by id (1
        // before 4). Mode 1 keeps only unscored entries. Mode 2 keeps all, with scored entries
        // first and unscored ones last.
        Assert.Equal(new[] { 3, 1, 4 }, LightboxEntries.Select(entries, 0, 10).Select(e => e.Id));
        Assert.Equal(new[] { 2 }, LightboxEntries.Select(entries, 1, 10).Select(e => e.Id));
        Assert.Equal(new[] { 3, 1, 4, 5, 2 }, LightboxEntries.Select(entries, 2, 10).Select(e => e.Id));
    }
}
