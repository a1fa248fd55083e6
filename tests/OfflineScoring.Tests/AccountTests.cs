/*
 * Checks the local account and connection rules. Login accepts the username with surrounding
 * spaces but matches the password case-sensitively. A malformed account file raises an error
 * instead of being replaced. ChangePassword needs the current password and two identical new ones.
 * Api takes only an HTTPS address without a query and a lowercase club code.
 */
using ClubManagerWindows;

namespace OfflineScoring.Tests;

public class AccountTests : TempRoot
{
    [Fact]
    public void SignInAcceptsOnlyTheInitialPassword()
    {
        Assert.True(Store.Login(" superuser ", "password"));
        Assert.False(Store.Login("superuser", "Password"));
        Assert.False(Store.Login("admin", "password"));
        // An empty password throws instead of returning false, so callers must handle an exception
        // as a separate outcome.
        Assert.Throws<Exception>(() => Store.Login("superuser", ""));
    }

    [Fact]
    public void DamagedAccountFileIsShownAndNotReset()
    {
        var file = Path.Combine(Store.Root, "account.json");
        // Writes well-formed JSON with the expected fields, but the salt and hash are the same
        // four characters, so Login must report the account as invalid.
        Store.Write(file, "{\"username\":\"superuser\",\"salt\":\"AAAA\",\"hash\":\"AAAA\"}"u8.ToArray());
        Assert.Equal("Local account is invalid. It has not been reset.", Assert.Throws<Exception>(() => Store.Login("superuser", "password")).Message);
        // The written values are still there, which shows Login did not write a default account
        // over the damaged one.
        Assert.Contains("AAAA", File.ReadAllText(file));
    }

    [Fact]
    public void ChangePasswordNeedsTheCurrentOneAndAMatchingConfirmation()
    {
        Assert.Equal("The current password is incorrect.", Assert.Throws<Exception>(() => Store.ChangePassword("wrong", "new one", "new one")).Message);
        Assert.Equal("The new passwords do not match.", Assert.Throws<Exception>(() => Store.ChangePassword("password", "new one", "new two")).Message);
        // Neither failed change above replaced the original password.
        Assert.True(Store.Login("superuser", "password"));
        Store.ChangePassword("password", "new one", "new one");
        Assert.True(Store.Login("superuser", "new one"));
        Assert.False(Store.Login("superuser", "password"));
    }

    [Fact]
    public void ConnectionTakesOnlyAPlainHttpsAddressAndAClubCode()
    {
        // A code that is accepted: the cm_ prefix followed by 64 lowercase characters. Its
        // uppercased form below is refused.
        var code = "cm_" + new string('a', 64);
        foreach (var server in new[] { "http://clubs.example/", "https://clubs.example/?club=1" })
            Assert.Equal("Enter an HTTPS ClubManager address without query parameters.", Assert.Throws<Exception>(() => new Api(new() { Server = server, Token = code })).Message);
        Assert.Equal("Enter the club API code from ClubManager.", Assert.Throws<Exception>(() => new Api(new() { Server = "https://clubs.example/", Token = code.ToUpperInvariant() })).Message);
        using var directory = new Api(new() { Server = "https://clubs.example/club", Token = code });
        using var script = new Api(new() { Server = "https://clubs.example/api.php", Token = code });
        // The directory-style path gains a trailing slash, while the api.php script path is kept
        // exactly as given.
        Assert.Equal("https://clubs.example/club/", directory.Connection.Server);
        Assert.Equal("https://clubs.example/api.php", script.Connection.Server);
    }
}
