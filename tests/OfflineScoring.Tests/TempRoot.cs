using ClubManagerWindows;

// Store.Root is one static folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfflineScoring.Tests;

/// <summary>
/// Points Store.Root at a fresh temporary folder for each test, and removes it afterwards.
/// </summary>
public abstract class TempRoot : IDisposable
{
    protected TempRoot() => Store.Root = Path.Combine(Path.GetTempPath(), "offline-scoring-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(Store.Root)) Directory.Delete(Store.Root, true); }

    /// <summary>A downloaded competition as Api.Download builds it: two sections, Gold once each.</summary>
    protected static Workspace Sample(int scoreMax)
    {
        var snapshot = new Snapshot
        {
            Competition = new() { Id = 1, Name = "Open", ScoreMax = scoreMax },
            Sections = { new() { Id = 10, Name = "Projected" }, new() { Id = 20, Name = "Prints", JudgingFormat = "prints" } },
            Awards = { new() { Name = "Gold", Limit = 1 } },
            Entries = { new() { Id = 1, SectionId = 10 }, new() { Id = 2, SectionId = 10 }, new() { Id = 3, SectionId = 20 } },
        };
        return new() { Base = snapshot, Entries = Store.Clone(snapshot.Entries), Order = Store.RunningOrder(snapshot.Entries) };
    }
}
