/*
 * Runs the competition server in process and drives Api against it over HTTPS. The tests list
 * competitions, download a competition into local files through Store, and upload edited results.
 * InitializeAsync starts the server before each test and DisposeAsync disposes it afterwards, so
 * each test class instance gets its own server. The upload test shows that the server tracks a
 * revision and refuses results sent against an older one.
 */
using ClubManagerWindows;
using Microsoft.AspNetCore.Builder;

namespace OfflineScoring.Tests;

/// <summary>
/// The server jobs against the stand-in, started in process on a free loopback port with the
/// ASP.NET development certificate.
/// </summary>
public class ServerTests : TempRoot, IAsyncLifetime
{
    /// <summary>
    /// The club code the server accepts. Connect uses it unless a test passes another.
    /// </summary>
    const string Code = "cm_8a236cb7e3897d30a11744523269f26423934db7b161bf3292c0c1f5a2b51a88";
    /// <summary>
    /// Port 0 lets the operating system pick a free port, and Warning-level logging keeps test
    /// output short.
    /// </summary>
    readonly WebApplication server = CompetitionServer.Server.Create("--urls", "https://127.0.0.1:0", "--Logging:LogLevel:Default=Warning");
    /// <summary>
    /// The real port is read from the started server's single bound URL, so Connect works only
    /// after InitializeAsync. The host is localhost because the development certificate is issued
    /// for that name.
    /// </summary>
    Api Connect(string code = Code) => new(new() { Server = "https://localhost:" + new Uri(server.Urls.Single()).Port + "/", Token = code });

    public Task InitializeAsync() => server.StartAsync();
    public async Task DisposeAsync() => await server.DisposeAsync();

    [Fact]
    public async Task ListShowsTheClubsCompetitionsAndRefusesAWrongCode()
    {
        using var api = Connect();
        var listing = await api.List();
        Assert.Equal("Riverside Camera Club", listing.Club.Name);
        Assert.Equal(new[] { 101, 102 }, listing.Competitions.Select(c => c.Id));
        Assert.Equal(15, listing.Competitions[1].ScoreMax);
        using var wrong = Connect("cm_" + new string('0', 64));
        // The method group wrong.List is passed directly as the Func<Task> to run.
        var refused = await Assert.ThrowsAsync<ApiException>(wrong.List);
        // ApiException carries the HTTP status alongside a message that can be shown to the user.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.Status);
        Assert.Equal("The club API code is not valid for this club.", refused.Message);
    }

    [Fact]
    public async Task DownloadWritesImagesLogoAndAWorkspaceThatOpens()
    {
        using var api = Connect();
        var w = await api.Download(101);
        // Every downloaded image exists on disk with exactly the byte size the server reported,
        // and no entry is empty.
        Assert.All(w.Entries, e => Assert.True(new FileInfo(Store.Image(w, e)).Length == e.ByteSize && e.ByteSize > 0));
        Assert.True(File.Exists(Store.Logo(w.Server, w.Base.Club.Id)));
        // Load finds the one competition that Download just wrote, so the saved workspace reads
        // back.
        var opened = Assert.Single(Store.Load());
        Assert.Equal(w.Id, opened.Id);
        // The running order holds each entry id exactly once; both sides are sorted before
        // comparing.
        Assert.Equal(opened.Entries.Select(e => e.Id).Order(), opened.Order.Order());
        Assert.Equal("prints", opened.Base.Sections.Single(s => s.Id == 12).JudgingFormat);
        // A fresh download has no results waiting to be sent.
        Assert.False(opened.Dirty);
    }

    [Fact]
    public async Task UploadSendsScoresMarksAndAwardsOnceOnTheCurrentRevision()
    {
        using var api = Connect();
        var open = await api.Download(101);
        var nature = await api.Download(102);
        Store.SaveEntry(open, new() { Id = 1002, SectionId = 11, Score = 17, AwardName = "Gold" });
        Store.SaveEntry(nature, new() { Id = 2001, SectionId = 21, Judge1Score = 4, Judge2Score = 5, Judge3Score = 3, Score = 12 });
        var revision = await api.Upload(open);
        // Upload returns the server's new revision, which differs from the revision the workspace
        // was downloaded at.
        Assert.NotEqual(open.Base.Revision, revision);
        await api.Upload(nature);
        var scored = (await api.Snapshot(101)).Entries.Single(e => e.Id == 1002);
        var marked = (await api.Snapshot(102)).Entries.Single(e => e.Id == 2001);
        Assert.Equal((17, "Gold"), (scored.Score, scored.AwardName));
        Assert.Equal((4, 5, 3, 12), (marked.Judge1Score, marked.Judge2Score, marked.Judge3Score, marked.Score));
        // open still records the old revision, so sending it again gives 409 Conflict instead of
        // applying the same results twice.
        var stale = await Assert.ThrowsAsync<ApiException>(() => api.Upload(open));
        Assert.Equal(System.Net.HttpStatusCode.Conflict, stale.Status);
        Assert.Contains("Download the competition again.", stale.Message);
    }
}
