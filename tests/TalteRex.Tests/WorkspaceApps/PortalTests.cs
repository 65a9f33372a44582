/*
 * Runs the portal app's actions through the shared host and checks what each one stores and
 * refuses. Most calls go through Ok, which prefixes the action name, runs it as the root user and
 * fails the test unless Success is true. Records, Lookup and StatusOf build on Ok to turn the Data
 * array into a list. One test signs up and logs in a plain member and runs actions with that login
 * instead. Each row a test creates carries the random suffix, so the test can pick its own rows
 * out of data that other tests in the host collection also write to.
 */
using System.Text.Json;

namespace TalteRex.Tests.WorkspaceApps;

/// <summary>The portal app: attendance, leave requests and their status, holidays and leave lookups.</summary>
[Collection(HostCollection.Name)]
public class PortalTests(HostFixture host)
{
    private const string Prefix = "OBROVIK_APP_PORTAL_";
    /// <summary>
    /// The first eight hex digits of a fresh Guid ("N" format has no hyphens). xUnit builds a new
    /// class instance for each test, so each test gets its own suffix.
    /// </summary>
    private readonly string _suffix = Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Check_ins_and_outs_are_recorded_for_the_caller_and_approved()
    {
        string note = "note-" + _suffix;
        // The check-in is sent as an ISO instant and the check-out below as "yyyy-MM-dd HH:mm", so
        // both formats are exercised. The insert's Data is the new record's id, which the approval
        // step uses. IsApproved = true is sent on purpose so the check below can show it was
        // dropped.
        string checkIn = (await Ok("INSERT_CHECK_IN", new { Data = new { CheckIn = "2026-03-02T08:30:00Z", Note = note, IsApproved = true } })).GetProperty("Data").GetString();
        await Ok("INSERT_CHECK_OUT", new { Data = new { CheckOut = "2026-03-02 17:05", Note = note } });

        // Assert.Single fails on zero matches and also on duplicates, so the note must pick out
        // exactly one of the caller's check-ins.
        var mine = Assert.Single(await Records("GET_CHECK_INS"), r => r.GetProperty("Note").GetString() == note);
        // Ok runs as root, so the creator must be the root user's id.
        Assert.Equal(host.RootUserId, mine.GetProperty("CreatedBy").GetString());
        // The active organization is stamped on the record, whatever the client sends.
        Assert.True(Guid.TryParse(mine.GetProperty("Organization").GetString(), out _));
        // Approval is the approver's step, whatever the caller sends with the check-in.
        Assert.NotEqual(JsonValueKind.True, mine.TryGetProperty("IsApproved", out var sent) ? sent.ValueKind : JsonValueKind.Undefined);
        // The check-out is a separate record in its own list, found by the same note.
        Assert.Contains(await Records("GET_CHECK_OUTS"), r => r.GetProperty("Note").GetString() == note);

        // The check-in is then read from the all-users list, not the caller's own list, to confirm
        // the approval was stored.
        await Ok("APPROVE_CHECK_IN", new { Id = checkIn, IsApproved = true });
        var approved = (await Records("GET_ALL_CHECK_INS")).Single(r => r.GetProperty("Id").GetString() == checkIn);
        Assert.True(approved.GetProperty("IsApproved").GetBoolean());
    }

    [Fact]
    public async Task A_plain_member_records_their_own_check_in_but_may_not_approve_it_or_read_everyone_s_leaves()
    {
        // Sets up a second user: sign up, add the user to root's active organization with the
        // Member role, then log in so the returned login can be passed to RunAction.
        string name = "portalmember" + _suffix;
        var signup = await host.RunAction("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP", new { Username = name, Email = name + "@example.com", Password = "Member#Pass123", Fullname = name });
        string organization = (await host.RunAsRoot("OBROVIK_PROVIDER_AUTHENTICATION_GET_ACTIVE_ORGANIZATION")).GetProperty("Data").GetProperty("Id").GetString();
        await host.RunAsRoot("OBROVIK_PROVIDER_AUTHENTICATION_IMPORT_ORGANIZATION_MEMBER", new { OrganizationId = organization, UserId = signup.GetProperty("Data").GetProperty("Id").GetString(), Role = "Member" });
        string member = await host.Login(name + "@example.com", "Member#Pass123");

        // The body runs inside AuthorizationGateTests.WithGrantAsync for this user name, with
        // everything: true.
        await Authorization.AuthorizationGateTests.WithGrantAsync(host, name, async () =>
        {
            var checkIn = await host.RunAction(Prefix + "INSERT_CHECK_IN", new { Data = new { CheckIn = "2026-03-03T08:30:00Z", Note = name } }, member);
            Assert.True(checkIn.GetProperty("Success").GetBoolean(), checkIn.ToString());
            // Each pair is an action suffix and its payload. Approving the member's own check-in
            // and listing all leaves must both be refused the same way.
            foreach (var (action, data) in new (string, object)[] { ("APPROVE_CHECK_IN", new { Id = checkIn.GetProperty("Data").GetString(), IsApproved = true }), ("GET_ALL_LEAVES", new { }) })
            {
                Assert.Equal("ORGANIZATION_PERMISSION_DENIED", (await host.RunAction(Prefix + action, data, member)).GetProperty("ErrorCode").GetString());
            }
        }, everything: true);
    }

    [Fact]
    public async Task Approving_an_unknown_or_unnamed_record_is_refused()
    {
        // A random Guid matches no check-out. The database provider's no-result code comes back in
        // Message, not ErrorCode.
        var unknown = await host.RunAsRoot(Prefix + "APPROVE_CHECK_OUT", new { Id = Guid.NewGuid(), IsApproved = true });
        Assert.Equal("OBROVIK_PROVIDER_DATABASE_NO_RESULT", unknown.GetProperty("Message").GetString());
        // With no Id at all, the request fails validation before any lookup.
        var unnamed = await host.RunAsRoot(Prefix + "APPROVE_CHECK_IN", new { IsApproved = true });
        Assert.Equal("DATA_NOT_VALID", unnamed.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task A_leave_request_starts_waiting_and_its_status_is_changed()
    {
        // The lookups Data is an object keyed by full collection names, so the portal prefix is
        // added to each key.
        var lookups = (await Ok("GET_LOOKUPS", new { })).GetProperty("Data");
        // Maps status name to status id. ToDictionary throws if two statuses share a name.
        var statusTypes = lookups.GetProperty(Prefix + "LEAVE_STATUS_TYPES").EnumerateArray()
            .ToDictionary(t => t.GetProperty("Name").GetString(), t => t.GetProperty("Id").GetString());
        // First throws if no leave type is named "Full Day".
        string fullDay = lookups.GetProperty(Prefix + "LEAVE_TYPES").EnumerateArray()
            .First(t => t.GetProperty("Name").GetString() == "Full Day").GetProperty("Id").GetString();

        // A one-day leave whose Reason carries the suffix. The insert's Data is the new leave's
        // id.
        string leave = (await Ok("INSERT_LEAVE", new { Data = new { LeaveType = fullDay, StartDate = "2026-04-01", EndDate = "2026-04-01", Reason = _suffix } }))
            .GetProperty("Data").GetString();
        // A new request starts as Waiting, read here through the caller's own status list.
        Assert.Equal(statusTypes["Waiting"], await StatusOf(leave, "GET_USER_LEAVE_STATUSES"));

        // "Rejected" is taken as the Declined status.
        await Ok("UPDATE_LEAVE_STATUS", new { LeaveId = leave, StatusName = "Rejected" });
        // After the update, the status is read through the all-leaves status list instead.
        Assert.Equal(statusTypes["Declined"], await StatusOf(leave, "GET_LEAVE_STATUSES"));

        // An unknown status name is reported in AdditionalErrorInformation.
        var unknownStatus = await host.RunAsRoot(Prefix + "UPDATE_LEAVE_STATUS", new { LeaveId = leave, StatusName = "Lost" });
        Assert.Equal("Leave status type not found", unknownStatus.GetProperty("AdditionalErrorInformation").GetString());
        // A valid status with an unknown leave id gives the database no-result message.
        var unknownLeave = await host.RunAsRoot(Prefix + "UPDATE_LEAVE_STATUS", new { LeaveId = Guid.NewGuid(), StatusName = "Approved" });
        Assert.Equal("OBROVIK_PROVIDER_DATABASE_NO_RESULT", unknownLeave.GetProperty("Message").GetString());
    }

    [Fact]
    public async Task Holidays_and_leave_lookups_are_saved_read_and_deleted()
    {
        string holiday = "Holiday " + _suffix;
        // Saving without an Id creates the holiday, and Data is its id.
        string holidayId = (await Ok("SAVE_HOLIDAY", new { Holiday = holiday, HolidayDate = "2026-05-04" })).GetProperty("Data").GetString();
        var saved = (await Lookup("HOLIDAYS")).Single(h => h.GetProperty("Id").GetString() == holidayId);
        Assert.Equal(holiday, saved.GetProperty("Holiday").GetString());
        // Year is derived from HolidayDate and stored as text: "2026-05-04" gives "2026".
        Assert.Equal("2026", saved.GetProperty("Year").GetString());
        await Ok("DELETE_HOLIDAY", new { Id = holidayId });
        Assert.DoesNotContain(await Lookup("HOLIDAYS"), h => h.GetProperty("Id").GetString() == holidayId);

        // The first save has no Id, so it creates the category and returns its id. The second save
        // passes that Id, so it updates the same row and adds a Description.
        string category = (await Ok("SAVE_LOOKUP", new { Collection = Prefix + "LEAVE_CATEGORIES", Name = "Study " + _suffix })).GetProperty("Data").GetString();
        await Ok("SAVE_LOOKUP", new { Collection = Prefix + "LEAVE_CATEGORIES", Id = category, Name = "Study " + _suffix, Description = "exams" });
        Assert.Equal("exams", (await Lookup("LEAVE_CATEGORIES")).Single(c => c.GetProperty("Id").GetString() == category).GetProperty("Description").GetString());
        await Ok("DELETE_LOOKUP", new { Collection = Prefix + "LEAVE_CATEGORIES", Id = category });
        Assert.DoesNotContain(await Lookup("LEAVE_CATEGORIES"), c => c.GetProperty("Id").GetString() == category);
    }

    [Fact]
    public async Task Holidays_need_an_iso_date_and_only_leave_lookups_are_edited()
    {
        // "04/05/2026" is not in yyyy-MM-dd form, so it fails validation.
        var badDate = await host.RunAsRoot(Prefix + "SAVE_HOLIDAY", new { Holiday = "X", HolidayDate = "04/05/2026" });
        Assert.Equal("DATA_NOT_VALID", badDate.GetProperty("ErrorCode").GetString());
        // The holidays collection carries the portal prefix but still cannot be saved as a lookup.
        // The leaves collection cannot be read as one either.
        var holidayAsLookup = await host.RunAsRoot(Prefix + "SAVE_LOOKUP", new { Collection = Prefix + "HOLIDAYS", Name = "X" });
        Assert.Equal("DATA_NOT_VALID", holidayAsLookup.GetProperty("ErrorCode").GetString());
        var leavesAsLookup = await host.RunAsRoot(Prefix + "GET_LOOKUP", new { Collection = Prefix + "LEAVES" });
        Assert.Equal("DATA_NOT_VALID", leavesAsLookup.GetProperty("ErrorCode").GetString());
    }

    /// <summary>
    /// Finds the one status row whose Leave is this leave's id and returns its Status id. Single
    /// fails if there are zero rows or several.
    /// </summary>
    private async Task<string> StatusOf(string leave, string action) =>
        (await Records(action)).Single(s => s.GetProperty("Leave").GetString() == leave).GetProperty("Status").GetString();

    /// <summary>
    /// Takes the collection name without the prefix, and returns the Data array of GET_LOOKUP as a
    /// list.
    /// </summary>
    private async Task<List<JsonElement>> Lookup(string collection) =>
        [.. (await Ok("GET_LOOKUP", new { Collection = Prefix + collection })).GetProperty("Data").EnumerateArray()];

    /// <summary>
    /// Runs an action with an empty payload and returns its Data array as a list.
    /// </summary>
    private async Task<List<JsonElement>> Records(string action) =>
        [.. (await Ok(action, new { })).GetProperty("Data").EnumerateArray()];

    /// <summary>
    /// The failure message holds the action name and the whole response, so a failed call shows the
    /// server's error.
    /// </summary>
    private async Task<JsonElement> Ok(string action, object data)
    {
        var result = await host.RunAsRoot(Prefix + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result;
    }
}
