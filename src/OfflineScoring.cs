using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ClubManagerWindows;

/// <summary>
/// Plain data shapes. Property names map to the API's snake_case keys through Store.Json.
/// </summary>
public class Club { public int Id { get; set; } public string Name { get; set; } = ""; public string? LogoUrl { get; set; } }
public class Competition { public int Id { get; set; } public string Name { get; set; } = ""; public int ScoreMax { get; set; } public string? AwardsPublishedAt { get; set; } }
public class Section { public int Id { get; set; } public string Name { get; set; } = ""; public int SortOrder { get; set; } public string JudgingFormat { get; set; } = ""; }
public class Award { public string Name { get; set; } = ""; public int Limit { get; set; } }
public class Entry
{
    public int Id { get; set; } public int SectionId { get; set; } public int UserId { get; set; }
    public string Author { get; set; }=""; public string Title { get; set; }=""; public string MimeType { get; set; }=""; public int ByteSize { get; set; }
    public int? JudgingPosition { get; set; } public int? Score { get; set; } public int? Judge1Score { get; set; } public int? Judge2Score { get; set; } public int? Judge3Score { get; set; }
    public string AwardName { get; set; }=""; public string ImageUrl { get; set; }="";
    /// <summary>
    /// Compares only result fields. Title, position and image changes never make a workspace dirty
    /// or reach an upload.
    /// </summary>
    public bool SameResult(Entry b) => Score == b.Score && Judge1Score == b.Judge1Score && Judge2Score == b.Judge2Score && Judge3Score == b.Judge3Score && AwardName == b.AwardName;
}
public class Snapshot { public int ApiVersion { get; set; } public string Revision { get; set; }=""; public Club Club { get; set; }=new(); public Competition Competition { get; set; }=new(); public List<Section> Sections { get; set; }=new(); public List<Entry> Entries { get; set; }=new(); public List<Award> Awards { get; set; }=new(); }
public class Listing { public int ApiVersion { get; set; } public Club Club { get; set; }=new(); public List<Competition> Competitions { get; set; }=new(); }
public class Workspace
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Server { get; set; }=""; public Snapshot Base { get; set; }=new();
    public List<Entry> Entries { get; set; }=new(); public List<int> Order { get; set; }=new();
    /// <summary>
    /// Single throws if an edited entry has no matching base entry, or if the base holds a
    /// duplicate id.
    /// </summary>
    public bool Dirty => Entries.Any(e => !e.SameResult(Base.Entries.Single(b=>b.Id==e.Id)));
    public override string ToString()=>Base.Competition.Name;
}
public class LocalAccount { public string Username { get; set; } = "superuser"; public byte[] Salt { get; set; } = Array.Empty<byte>(); public byte[] Hash { get; set; } = Array.Empty<byte>(); }
public class Connection { public string Server { get; set; } = "https://clubs.example/clubmanager/"; public string Token { get; set; } = ""; }

/// <summary>
/// Nulls sort lowest, so descending order puts scored entries first and unscored ones last; equal
/// scores fall back to Id.
/// </summary>
public static class LightboxEntries
{
    // Mode: 2 All entries; 1 No score data; otherwise score at or over minimum.
    public static List<Entry> Select(IEnumerable<Entry> entries, int mode, int minimum)
        => entries.Where(e => mode switch { 2 => true, 1 => e.Score == null, _ => e.Score != null && e.Score >= minimum })
                  .OrderByDescending(e => e.Score).ThenBy(e => e.Id).ToList();
}

public static class Store
{
    public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClubManagerOfflineScoring");
    /// <summary>
    /// Used both for files on disk and for API responses, so stored workspaces and the server share
    /// one key spelling.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = new ApiNaming() };
    public sealed class ApiNaming : JsonNamingPolicy
    {
        /// <summary>
        /// The judge fields are spelled out so the keys carry an underscore on both sides of the
        /// digit, matching the API.
        /// </summary>
        public override string ConvertName(string name) => name switch { "Judge1Score" => "judge_1_score", "Judge2Score" => "judge_2_score", "Judge3Score" => "judge_3_score", _ => JsonNamingPolicy.SnakeCaseLower.ConvertName(name) };
    }
    /// <summary>
    /// A deep copy made by a JSON round trip. Only serialised public properties survive.
    /// </summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json)!;
    public static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random name makes CreateNew never open an existing temp file, even when two writes
        // to one target overlap.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Flushed to disk and then moved over the target, so the target holds the old bytes or the
        // new bytes, never part of a write. If the move fails, finally deletes the temp file.
        try { using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(bytes); f.Flush(true); } File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static string Folder(Workspace w) => Path.Combine(Root, w.Id);
    public static string Image(Workspace w, Entry e) => Path.Combine(Folder(w), e.Id + ".image");
    /// <summary>
    /// Keyed by a hash of the server string, so club ids from different servers cannot collide and
    /// the file name stays hex-only.
    /// </summary>
    public static string Logo(string server, int clubId) => Path.Combine(Root, ".logos", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server))) + "-" + clubId + ".image");
    public static void Save(Workspace w) => Write(Path.Combine(Folder(w), "workspace.json"), JsonSerializer.SerializeToUtf8Bytes(w, Json));
    public static List<Workspace> Load()
    {
        Directory.CreateDirectory(Root); var result = new List<Workspace>();
        // Dot-folders such as .logos are skipped, and folders without workspace.json are ignored.
        // One unreadable workspace stops the whole load.
        foreach (var d in Directory.GetDirectories(Root).Where(d=>!Path.GetFileName(d).StartsWith('.'))) { var f=Path.Combine(d,"workspace.json"); if(File.Exists(f)) result.Add(JsonSerializer.Deserialize<Workspace>(File.ReadAllBytes(f),Json) ?? throw new Exception("A downloaded competition could not be opened. Files are preserved.")); }
        return result;
    }

    static byte[] Hash(string password, byte[] salt)
    {
        if (password.Length is < 1 or > 256) throw new Exception("Enter a password of 1–256 characters.");
        // The 32-byte output is the length Account requires of a stored Hash.
        return Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, HashAlgorithmName.SHA256, 32);
    }
    public static LocalAccount Account()
    {
        var file = Path.Combine(Root, "account.json"); Directory.CreateDirectory(Root);
        // A malformed file throws instead of being recreated, so a damaged file never silently
        // restores the initial password.
        if (File.Exists(file)) { var a=JsonSerializer.Deserialize<LocalAccount>(File.ReadAllBytes(file),Json); if(a==null || a.Salt.Length!=16 || a.Hash.Length!=32 || a.Username!="superuser") throw new Exception("Local account is invalid. It has not been reset."); return a; }
        var created = new LocalAccount { Salt = RandomNumberGenerator.GetBytes(16) }; created.Hash = Hash("password", created.Salt); Write(file, JsonSerializer.SerializeToUtf8Bytes(created, Json)); return created;
    }
    /// <summary>
    /// FixedTimeEquals only compares equal-length spans in constant time. The user name is trimmed
    /// before it is compared.
    /// </summary>
    public static bool Login(string user, string password) { var a=Account(); return CryptographicOperations.FixedTimeEquals(Hash(password,a.Salt), a.Hash) && user.Trim()==a.Username; }
    public static void ChangePassword(string current, string next, string confirmation)
    {
        if(!Login("superuser", current)) throw new Exception("The current password is incorrect.");
        if(next != confirmation) throw new Exception("The new passwords do not match.");
        // Each change gets a fresh 16-byte salt.
        var a=new LocalAccount{Salt=RandomNumberGenerator.GetBytes(16)}; a.Hash=Hash(next,a.Salt); Write(Path.Combine(Root,"account.json"), JsonSerializer.SerializeToUtf8Bytes(a,Json));
    }
    /// <summary>
    /// Encrypted with DPAPI for the current Windows user, so another user cannot decrypt the file.
    /// A missing file yields the defaults.
    /// </summary>
    public static Connection ReadConnection() { var f=Path.Combine(Root,"connection.dat"); return File.Exists(f)?JsonSerializer.Deserialize<Connection>(ProtectedData.Unprotect(File.ReadAllBytes(f),null,DataProtectionScope.CurrentUser),Json)!:new Connection(); }
    public static void SaveConnection(Connection c) => Write(Path.Combine(Root,"connection.dat"), ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(c,Json),null,DataProtectionScope.CurrentUser));

    /// <summary>
    /// Entries with a JudgingPosition come first, by position and then Id. The rest are spread so
    /// that each user's entries are interleaved through the run.
    /// </summary>
    public static List<int> RunningOrder(IEnumerable<Entry> entries)
    {
        var all=entries.ToList();
        var result=all.Where(e=>e.JudgingPosition.HasValue).OrderBy(e=>e.JudgingPosition).ThenBy(e=>e.Id).Select(e=>e.Id).ToList();
        var users=new List<(int id,double slot,double tie)>();
        foreach(var group in all.Where(e=>e.JudgingPosition==null).GroupBy(e=>e.UserId))
        {
            var own=group.OrderBy(_=>Random.Shared.Next()).ToList();
            // 2500–7500 inclusive, so the offset is 0.25–0.75 of one step.
            var offset=Random.Shared.Next(2500,7501)/10000.0;
            // Example: four entries with offset 0.5 take slots 0.125, 0.375, 0.625 and 0.875. A
            // single entry with offset 0.3 takes slot 0.3. The random tie value decides equal
            // slots.
            for(int i=0;i<own.Count;i++) users.Add((own[i].Id,(i+offset)/own.Count,Random.Shared.NextDouble()));
        }
        result.AddRange(users.OrderBy(s=>s.slot).ThenBy(s=>s.tie).Select(s=>s.id));
        return result;
    }

    public static void Validate(Workspace w, Entry e)
    {
        // On a 15 scale the score is the sum of three judge marks of 2–5, e.g. 4+5+3 = 12, so a
        // total runs from 6 to 15.
        if (w.Base.Competition.ScoreMax == 15)
        {
            // A null also matches the "not" pattern, so a partly filled set fails.
            var marks = new[]{e.Judge1Score,e.Judge2Score,e.Judge3Score}; if (marks.Any(m=>m is not null)) { if(marks.Any(m=>m is not(>=2 and <=5))) throw new Exception("Enter all three judge marks from 2 to 5, or clear all three."); }
            // When all three marks are cleared, the total must be null.
            if (e.Score!=(marks.All(m=>m is null)?null:marks.Sum())) throw new Exception("The total must match the three marks.");
        }
        else if (e.Score is < 0 || e.Score > w.Base.Competition.ScoreMax) throw new Exception("Score is outside this competition's scale.");
        if (e.AwardName!=""){
            var award=w.Base.Awards.SingleOrDefault(a=>a.Name==e.AwardName)??throw new Exception("Choose a club award.");
            // The entry itself is excluded, so saving it again with the same award does not count
            // twice. A Limit of 0 blocks the award entirely.
            if(w.Entries.Count(r=>r.Id!=e.Id&&r.SectionId==e.SectionId&&r.AwardName==e.AwardName)>=award.Limit) throw new Exception("The section limit for this award has been reached.");
        }
    }
    public static void SaveEntry(Workspace w, Entry e)
    {
        // The copy is written to disk before w is touched, so a failed validation or write leaves
        // the in-memory workspace unchanged.
        Validate(w, e); var copy = Clone(w); copy.Entries[copy.Entries.FindIndex(r=>r.Id==e.Id)]=Clone(e); Save(copy); w.Entries=copy.Entries;
    }
}

public class ApiException(HttpStatusCode status,string message):Exception(message){public HttpStatusCode Status=status;}
public class Api:IDisposable
{
    readonly HttpClient http; public Connection Connection;
    public Api(Connection c)
    {
        // Routes are appended as a query string, so the address itself must carry no query,
        // fragment or user info.
        if (!Uri.TryCreate(c.Server, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo!="" || uri.Query!="" || uri.Fragment!="") throw new Exception("Enter an HTTPS ClubManager address without query parameters.");
        if (!Regex.IsMatch(c.Token,"^cm_[a-f0-9]{64}$")) throw new Exception("Enter the club API code from ClubManager.");
        // A directory address gets a trailing slash. An address ending in .php is left as is, so
        // "?api=" attaches to that script.
        if (!c.Server.EndsWith('/') && !c.Server.EndsWith(".php")) c.Server += "/";
        // Redirects are not followed. A 3xx is not a success status, so it raises an ApiException.
        Connection=c; http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(90)};
        http.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer", c.Token);
    }
    public async Task<byte[]> Request(string route, byte[]? body=null)
    {
        // EscapeDataString makes the route one query value, with "/" sent as %2F.
        using var request=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post, Connection.Server+"?api="+Uri.EscapeDataString(route));
        if(body!=null){request.Content=new ByteArrayContent(body);request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");}
        using var response=await http.SendAsync(request); var bytes=await response.Content.ReadAsByteArrayAsync();
        // Uses the JSON "error" text when the body holds one; otherwise the message stays the
        // status code.
        if(!response.IsSuccessStatusCode){string message="Server returned HTTP "+(int)response.StatusCode;try{message=JsonDocument.Parse(bytes).RootElement.GetProperty("error").GetString()??message;}catch(Exception){}throw new ApiException(response.StatusCode,message);}
        return bytes;
    }
    public async Task<Listing> List()
    {
        var listing = JsonSerializer.Deserialize<Listing>(await Request("v1/competitions"),Store.Json)!;
        // Only API version 1 is accepted.
        if (listing.ApiVersion != 1) throw new Exception("Unsupported API version.");
        return listing;
    }
    public async Task<Snapshot> Snapshot(int id)
    {
        var snapshot = JsonSerializer.Deserialize<Snapshot>(await Request("v1/competitions/" + id),Store.Json)!;
        if (snapshot.ApiVersion != 1) throw new Exception("Unsupported API version.");
        return snapshot;
    }
    /// <summary>
    /// Saves workspace.json only after every image is written, so a broken download leaves a
    /// folder that Store.Load skips.
    /// </summary>
    public async Task<Workspace> Download(int id)
    {
        var snapshot = await Snapshot(id);
        var w = new Workspace { Server = Connection.Server, Base = snapshot, Entries = Store.Clone(snapshot.Entries), Order = Store.RunningOrder(snapshot.Entries) };
        foreach (var e in snapshot.Entries) Store.Write(Store.Image(w, e), await http.GetByteArrayAsync(e.ImageUrl));
        if (!string.IsNullOrEmpty(snapshot.Club.LogoUrl)) Store.Write(Store.Logo(w.Server, snapshot.Club.Id), await http.GetByteArrayAsync(snapshot.Club.LogoUrl));
        Store.Save(w);
        return w;
    }
    public async Task<string> Upload(Workspace w)
    {
        var changes=new List<Dictionary<string,object?>>();
        foreach(var e in w.Entries){var b=w.Base.Entries.Single(s=>s.Id==e.Id);if(!e.SameResult(b)){
            Store.Validate(w,e);
            var c=new Dictionary<string,object?>{["id"]=e.Id};
            // A 15-point scale sends the three marks rather than the total. Other scales send the
            // score only.
            if(e.Score!=b.Score||e.Judge1Score!=b.Judge1Score||e.Judge2Score!=b.Judge2Score||e.Judge3Score!=b.Judge3Score){
                if(w.Base.Competition.ScoreMax==15){c["judge_1_score"]=e.Judge1Score;c["judge_2_score"]=e.Judge2Score;c["judge_3_score"]=e.Judge3Score;}else c["score"]=e.Score;
            }
            if(e.AwardName!=b.AwardName)c["award_name"]=e.AwardName;
            changes.Add(c);
        }}
        // With nothing changed, no request is made and the base revision comes back.
        if(changes.Count==0)return w.Base.Revision;
        var body=JsonSerializer.SerializeToUtf8Bytes(new{revision=w.Base.Revision,changes});
        // 2*1024*1024 = 2,097,152 bytes.
        if(changes.Count>10000||body.Length>2*1024*1024)throw new Exception("The result batch exceeds the API limit.");
        var response=JsonDocument.Parse(await Request("v1/competitions/"+w.Base.Competition.Id+"/results",body)).RootElement;
        return response.GetProperty("revision").GetString()!;
    }
    public void Dispose()=>http.Dispose();
}
