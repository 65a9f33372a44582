/*
 * Calls the profile app's actions as root to check the validation codes for username, full name
 * and password changes, then saves and reads back the account's names. It also saves and removes
 * the picture and cover images and checks the profile carried by a login answer. Code collapses
 * any success into OK and otherwise returns the error code. The test that renames the root account
 * restores its username and full name in a finally block, so the shared account ends as it
 * started.
 */
using System.Text.Json;

namespace TalteRex.Tests.Productivity;

/// <summary>The profile app on the root account; names it changes are set back at the end.</summary>
[Collection(HostCollection.Name)]
public class ProfileTests(HostFixture host)
{
    private const string App = "OBROVIK_APP_PROFILE_";

    /// <summary>
    /// Data of GET_USER_DETAIL for the signed-in user, which holds UserData and UserProfileData.
    /// </summary>
    private async Task<JsonElement> Detail() => (await host.RunAsRoot(App + "GET_USER_DETAIL", new { })).GetProperty("Data");

    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? "OK" : result.GetProperty("ErrorCode").GetString();

    [Fact]
    public async Task Username_and_full_name_are_checked_then_saved_on_the_account()
    {
        // " ab1 " is five characters with its spaces yet counts as too short, so the name is
        // trimmed before its length is checked; "1abcd" is long enough and is refused as invalid.
        Assert.Equal("USERNAME_TOO_SHORT", Code(await host.RunAsRoot(App + "UPDATE_USERNAME", new { Data = new { Username = " ab1 " } })));
        Assert.Equal("USERNAME_INVALID", Code(await host.RunAsRoot(App + "UPDATE_USERNAME", new { Data = new { Username = "1abcd" } })));
        // An empty Data object is refused as null data.
        Assert.Equal("DATA_CANNOT_BE_NULL", Code(await host.RunAsRoot(App + "UPDATE_USERNAME", new { Data = new { } })));
        // A full name of 257 characters is refused as too long.
        Assert.Equal("FULLNAME_TOO_LONG", Code(await host.RunAsRoot(App + "UPDATE_FULLNAME", new { Data = new { Fullname = new string('x', 257) } })));
        // The confirmation differs from the new password, so the change is refused and the root
        // password stays as it was.
        Assert.Equal("PASSWORD_NOT_MATCHED", Code(await host.RunAsRoot(App + "CHANGE_PASSWORD",
            new { OldPassword = HostFixture.RootPassword, Password = "New#Password1", ConfirmPassword = "Other#Password1" })));
        try
        {
            // Only these steps change the account's names; the finally block restores them whether
            // these assertions pass or not.
            Assert.Equal("OK", Code(await host.RunAsRoot(App + "UPDATE_USERNAME", new { Data = new { Username = "rootRenamed2" } })));
            // The surrounding spaces are trimmed away when the name is saved, as the read-back
            // shows.
            Assert.Equal("OK", Code(await host.RunAsRoot(App + "UPDATE_FULLNAME", new { Data = new { Fullname = "  Ada Lovelace  " } })));
            var user = (await Detail()).GetProperty("UserData");
            Assert.Equal("rootRenamed2", user.GetProperty("Username").GetString());
            Assert.Equal("Ada Lovelace", user.GetProperty("Fullname").GetString());
        }
        finally
        {
            // Sets the names back to root and Root User without checking the answers.
            await host.RunAsRoot(App + "UPDATE_USERNAME", new { Data = new { Username = "root" } });
            await host.RunAsRoot(App + "UPDATE_FULLNAME", new { Data = new { Fullname = "Root User" } });
        }
    }

    [Fact]
    public async Task Picture_and_cover_are_saved_read_back_and_removed()
    {
        // Both images are sent as data URLs; the read-back is compared with the base64 part alone,
        // so the prefix is not kept.
        const string png = "iVBORw0KGgo=", gif = "R0lGODlh";
        // A picture update without a photo is refused as null data.
        Assert.Equal("DATA_CANNOT_BE_NULL", Code(await host.RunAsRoot(App + "UPDATE_PROFILE_PICTURE", new { Data = new { } })));
        Assert.Equal("OK", Code(await host.RunAsRoot(App + "UPDATE_PROFILE_PICTURE", new { Data = new { Photo = "data:image/png;base64," + png } })));
        Assert.Equal("OK", Code(await host.RunAsRoot(App + "UPDATE_PROFILE_COVER", new { Data = new { CoverPhoto = "data:image/gif;base64," + gif } })));
        var detail = await Detail();
        Assert.Equal(png, detail.GetProperty("UserData").GetProperty("Photo").GetString());
        Assert.Equal(gif, detail.GetProperty("UserProfileData").GetProperty("CoverPhoto").GetString());

        Assert.Equal("OK", Code(await host.RunAsRoot(App + "REMOVE_PROFILE_PICTURE", new { })));
        Assert.Equal("OK", Code(await host.RunAsRoot(App + "REMOVE_PROFILE_COVER", new { })));
        detail = await Detail();
        // After removal, both fields are present as JSON null rather than absent.
        Assert.Equal(JsonValueKind.Null, detail.GetProperty("UserData").GetProperty("Photo").ValueKind);
        Assert.Equal(JsonValueKind.Null, detail.GetProperty("UserProfileData").GetProperty("CoverPhoto").ValueKind);
    }

    [Fact]
    public async Task A_login_answer_carries_the_signed_in_users_profile()
    {
        // Signs in through the authentication provider with RunAction and the root credentials;
        // the answer's UserProfile names the root user's id.
        var login = await host.RunAction("OBROVIK_PROVIDER_AUTHENTICATION_LOGIN", new { Email = HostFixture.RootEmail, Password = HostFixture.RootPassword });
        Assert.True(login.GetProperty("Success").GetBoolean(), login.ToString());
        Assert.Equal(host.RootUserId, login.GetProperty("Data").GetProperty("UserProfile").GetProperty("User").GetString());
    }
}
