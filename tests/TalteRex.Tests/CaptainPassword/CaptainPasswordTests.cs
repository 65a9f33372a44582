/*
 * Tests run the vault app's actions either as a freshly signed-up user, using that user's cookie,
 * or as root when the user is null. AsNewUser prepares the user. It imports the user into root's
 * active organization, points the seeded RootUser policy at a subject naming them and restores
 * that policy in a finally block. Client-encrypted values are random base64url strings in the
 * shapes the server checks: a "v1." blob of three parts and an "s1." sealed key. Each test checks
 * revisions, optimistic concurrency, roles, key rotation or account deletion by result code,
 * detail and Data. Root's account, once set up, stays set up for later tests.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.CaptainPassword;

/// <summary>
/// The password vault app as its clients drive it: each test signs up a user (taken into root's
/// organization and let through the authorization gate for the test) and uses root as the second person.
/// The blobs are random stand-ins for what the client encrypts; the server only stores them.
/// </summary>
[Collection(HostCollection.Name)]
public class CaptainPasswordTests(HostFixture host)
{
    private const string App = "OBROVIK_APP_CAPTAIN_PASSWORD_";
    private const string AccessManager = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER";
    private const string RootOnlySubject = "2566fc73-d532-4aee-91fa-53d846ea5460";
    private const string SubjectType = "7d3bc24c-5968-4eed-8d47-fb494a6e1dc8";

    /// <summary>
    /// A test user's id, email and session cookie.
    /// </summary>
    private sealed record User(string Id, string Email, string Cookie);

    /// <summary>
    /// SuccessCode when Success is true, otherwise ErrorCode.
    /// </summary>
    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("SuccessCode").GetString()
        : result.GetProperty("ErrorCode").GetString();

    /// <summary>
    /// The detail tells apart failures that share a code, such as which field failed its shape
    /// check or why a conflict arose.
    /// </summary>
    private static string Detail(JsonElement result) => result.GetProperty("AdditionalErrorInformation").GetString();

    /// <summary>
    /// Asserts success before reading Data, so every Data(...) wrapper also checks success. Data on
    /// a failed result, such as a conflict's current revision, is read with GetProperty directly.
    /// </summary>
    private static JsonElement Data(JsonElement result)
    {
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        return result.GetProperty("Data");
    }

    /// <summary>
    /// Random bytes in base64url with no padding: '+' becomes '-', '/' becomes '_' and trailing '='
    /// is dropped. E.g. 32 bytes give 44 characters with one '=', so 43 remain, and 16 bytes give
    /// 22.
    /// </summary>
    private static string B64(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Three dot-separated parts: "v1", then 12 and 48 random bytes as 16 and 64 characters.
    /// </summary>
    private static string Blob() => $"v1.{B64(12)}.{B64(48)}";
    private static string Sealed() => "s1." + B64(80);
    private static string NewId() => Guid.NewGuid().ToString();

    /// <summary>
    /// A complete set-up payload; the public key is 32 bytes, and a 31-byte key is refused in the
    /// first test.
    /// </summary>
    private static object Keys() => new
    {
        KdfAlgorithm = "argon2id", KdfParams = new { m = 65536, t = 3, p = 1 }, KdfSalt = B64(16),
        MasterWrappedAccountKey = Blob(), PublicKey = B64(32), WrappedPrivateKey = Blob(),
    };

    /// <summary>
    /// A null user runs the action with root's cookie.
    /// </summary>
    private Task<JsonElement> Run(User user, string action, object data) => host.RunAction(App + action, data, user?.Cookie ?? host.RootCookie);

    /// <summary>
    /// One upsert entry for PUT_ITEMS. ExpectedRevision 0 means the item must not exist yet; an id
    /// that already exists conflicts with DUPLICATE_ID.
    /// </summary>
    private static object Item(string id, int expected, int keyVersion = 1) =>
        new { Id = id, ItemKey = Blob(), KeyVersion = keyVersion, Data = Blob(), ExpectedRevision = expected };

    /// <summary>
    /// The client chooses the vault id and returns it for later calls.
    /// </summary>
    private async Task<string> NewVault(User owner)
    {
        string id = NewId();
        Data(await Run(owner, "CREATE_VAULT", new { Id = id, Meta = Blob(), SealedVaultKey = Sealed() }));
        return id;
    }

    /// <summary>
    /// Sets up root's account only when it is not already set up, since a second set-up is refused
    /// with ALREADY_SET_UP.
    /// </summary>
    private async Task EnsureRootAccount()
    {
        if (!Data(await Run(null, "GET_ACCOUNT", new { })).GetProperty("IsSetUp").GetBoolean())
            Data(await Run(null, "SETUP_ACCOUNT", Keys()));
    }

    /// <summary>
    /// A signed-up user in root's organization whose account is set up; while the body runs, the seeded
    /// RootUser policy names the user (policy inserts are capped in standalone), then it is put back.
    /// </summary>
    private async Task AsNewUser(Func<User, Task> body, bool setUp = true)
    {
        // "cp" plus ten hex digits keeps usernames and emails unique per run.
        string name = "cp" + Guid.NewGuid().ToString("N")[..10];
        var signup = await host.RunAction("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP",
            new { Username = name, Email = name + "@example.com", Password = "Member#Pass123", Fullname = "Person " + name });
        string id = Data(signup).GetProperty("Id").GetString();
        string organization = Data(await host.RunAsRoot("OBROVIK_PROVIDER_AUTHENTICATION_GET_ACTIVE_ORGANIZATION")).GetProperty("Id").GetString();
        Data(await host.RunAsRoot("OBROVIK_PROVIDER_AUTHENTICATION_IMPORT_ORGANIZATION_MEMBER", new { OrganizationId = organization, UserId = id, Role = "Member" }));
        var user = new User(id, name + "@example.com", await host.Login(name + "@example.com", "Member#Pass123"));

        var policies = Data(await host.RunAsRoot(AccessManager + "_GET_POLICY_DATA", new { Collection = AccessManager + "_POLICIES" }));
        string rootPolicy = policies.GetProperty(AccessManager + "_POLICIES").GetProperty("collection").EnumerateArray()
            .Single(p => p.GetProperty("Name").GetString() == "RootUser").GetProperty("Id").GetString();
        // The subject component matches on Username, in the same one-condition Values form as the
        // authorization tests use.
        string subject = Data(await host.RunAsRoot(AccessManager + "_INSERT_POLICY_RECORD", new
        {
            Collection = AccessManager + "_COMPONENTS",
            Data = new { Name = name, PolicyAttributeType = SubjectType, Values = JsonSerializer.Serialize(new[] { new { attribute = "Username", @operator = "=", value = name } }) },
        })).GetString();
        // Points RootUser at the given subject with wildcard resource and action; Conditions is
        // not sent.
        Task<JsonElement> SetPolicy(string who) => host.RunAsRoot(AccessManager + "_UPDATE_POLICY_RECORD",
            new { Collection = AccessManager + "_POLICIES", Id = rootPolicy, Data = new { Subject = who, Resource = "*", Action = "*" } });
        // Set before the try block, so a failed update leaves nothing to restore.
        Data(await SetPolicy(subject));
        try
        {
            // Tests passing setUp: false start from an account that has no keys.
            if (setUp) Data(await Run(user, "SETUP_ACCOUNT", Keys()));
            await body(user);
        }
        finally
        {
            // Restores the root-only subject even when the body throws.
            Data(await SetPolicy(RootOnlySubject));
        }
    }

    [Fact]
    public async Task Account_keys_are_set_up_once_and_change_only_at_the_current_keys_revision() => await AsNewUser(async user =>
    {
        Assert.False(Data(await Run(user, "GET_ACCOUNT", new { })).GetProperty("IsSetUp").GetBoolean());
        // A 31-byte public key, 42 characters, is refused with INVALID_CIPHERTEXT, and the detail
        // names PublicKey.
        var shortKey = await Run(user, "SETUP_ACCOUNT", new { KdfAlgorithm = "argon2id", KdfParams = new { m = 1 }, KdfSalt = B64(16), MasterWrappedAccountKey = Blob(), PublicKey = B64(31), WrappedPrivateKey = Blob() });
        Assert.Equal(("OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT", "PublicKey"), (Code(shortKey), Detail(shortKey)));

        string publicKey = B64(32), personal = NewId();
        // Set-up can create the personal vault in the same call when VaultId, Meta, SealedVaultKey
        // and KeyVersion are given.
        var account = Data(await Run(user, "SETUP_ACCOUNT", new
        {
            KdfAlgorithm = "argon2id", KdfParams = new { m = 65536, t = 3 }, KdfSalt = B64(16), MasterWrappedAccountKey = Blob(),
            PublicKey = publicKey, WrappedPrivateKey = Blob(), VaultId = personal, Meta = Blob(), SealedVaultKey = Sealed(), KeyVersion = 1,
        }));
        // KeysRevision starts at 1, and the KdfParams are echoed as sent.
        Assert.Equal(1, account.GetProperty("KeysRevision").GetInt32());
        Assert.Equal(65536, account.GetProperty("KdfParams").GetProperty("m").GetInt32());
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_SET_UP", Code(await Run(user, "SETUP_ACCOUNT", Keys())));
        // Set-up created exactly one vault, flagged personal.
        var vault = Data(await Run(user, "LIST_VAULTS", new { })).EnumerateArray().Single();
        Assert.True(vault.GetProperty("IsPersonal").GetBoolean());
        // A personal vault cannot be deleted, even with the right confirmation.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_PERSONAL_VAULT", Code(await Run(user, "DELETE_VAULT", new { VaultId = personal, Confirm = "DELETE" })));

        // Revision 0 is behind the current 1. The conflict still carries Data with the current
        // KeysRevision, so a client can retry against it.
        var stale = await Run(user, "UPDATE_ACCOUNT_KEYS", new { ExpectedKeysRevision = 0, MasterWrappedAccountKey = Blob() });
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_KEYS_REVISION_CONFLICT", Code(stale));
        Assert.Equal(1, stale.GetProperty("Data").GetProperty("KeysRevision").GetInt32());
        // At the current revision the update succeeds: KeysRevision goes 1 to 2, and the
        // algorithm, params and salt are replaced.
        var updated = Data(await Run(user, "UPDATE_ACCOUNT_KEYS", new { ExpectedKeysRevision = 1, MasterWrappedAccountKey = Blob(), KdfAlgorithm = "scrypt", KdfParams = new { N = 32768 }, KdfSalt = B64(32) }));
        Assert.Equal((2, "scrypt"), (updated.GetProperty("KeysRevision").GetInt32(), updated.GetProperty("KdfAlgorithm").GetString()));

        // Root finds the user by email and gets back the public key sent at set-up.
        var found = Data(await Run(null, "GET_PUBLIC_KEY", new { user.Email }));
        Assert.Equal((user.Id, publicKey), (found.GetProperty("UserId").GetString(), found.GetProperty("PublicKey").GetString()));
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND", Code(await Run(null, "GET_PUBLIC_KEY", new { Email = "nobody-" + NewId() + "@example.com" })));
    }, setUp: false);

    [Fact]
    public async Task Items_are_put_synced_updated_at_their_revision_and_deleted_as_tombstones() => await AsNewUser(async user =>
    {
        string vault = await NewVault(user);
        string[] ids = [NewId(), NewId(), NewId()];
        // Three new items in one batch take vault revisions 1, 2 and 3, one per item, so the
        // vault's revision ends at 3.
        var batch = Data(await Run(user, "PUT_ITEMS", new { VaultId = vault, Items = ids.Select(id => Item(id, 0)) }));
        Assert.Equal(3, batch.GetProperty("Revision").GetInt32());

        // SinceRevision 0 with Limit 2 returns revisions 1 and 2 with HasMore set; asking from 2
        // returns only the third item and clears HasMore.
        var first = Data(await Run(user, "SYNC", new { VaultId = vault, SinceRevision = 0, Limit = 2 }));
        Assert.True(first.GetProperty("HasMore").GetBoolean());
        Assert.Equal([1, 2], first.GetProperty("Items").EnumerateArray().Select(i => i.GetProperty("Revision").GetInt32()));
        var rest = Data(await Run(user, "SYNC", new { VaultId = vault, SinceRevision = 2, Limit = 2 }));
        Assert.False(rest.GetProperty("HasMore").GetBoolean());
        Assert.Equal(ids[2], rest.GetProperty("Items")[0].GetProperty("Id").GetString());

        // Updating the first item at its revision 1 moves the vault to revision 4.
        Assert.Equal(4, Data(await Run(user, "PUT_ITEM", new { VaultId = vault, Id = ids[0], ItemKey = Blob(), KeyVersion = 1, Data = Blob(), ExpectedRevision = 1 })).GetProperty("Revision").GetInt32());
        // Repeating the same request is now stale; the conflict's Data holds the item as it
        // stands, at revision 4.
        var stale = await Run(user, "PUT_ITEM", new { VaultId = vault, Id = ids[0], ItemKey = Blob(), KeyVersion = 1, Data = Blob(), ExpectedRevision = 1 });
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT", Code(stale));
        Assert.Equal(4, stale.GetProperty("Data").GetProperty("Item").GetProperty("Revision").GetInt32());
        // The second item already exists, so ExpectedRevision 0 conflicts with the DUPLICATE_ID
        // detail.
        var again = await Run(user, "PUT_ITEM", new { VaultId = vault, Id = ids[1], ItemKey = Blob(), KeyVersion = 1, Data = Blob(), ExpectedRevision = 0 });
        Assert.Equal(("OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT", "DUPLICATE_ID"), (Code(again), Detail(again)));
        // KeyVersion 2 is not the vault's key version 1, so the write is refused.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_KEY_VERSION_STALE", Code(await Run(user, "PUT_ITEM", new { VaultId = vault, Id = NewId(), ItemKey = Blob(), KeyVersion = 2, Data = Blob(), ExpectedRevision = 0 })));
        // An ItemKey with only two dot-separated parts fails the shape check on that field.
        var unshaped = await Run(user, "PUT_ITEM", new { VaultId = vault, Id = NewId(), ItemKey = "v1.only-one-part", KeyVersion = 1, Data = Blob(), ExpectedRevision = 0 });
        Assert.Equal(("OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT", "ItemKey"), (Code(unshaped), Detail(unshaped)));

        // The second item is at revision 2, so a delete expecting 1 conflicts and a delete
        // expecting 2 succeeds.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT", Code(await Run(user, "DELETE_ITEM", new { VaultId = vault, Id = ids[1], ExpectedRevision = 1 })));
        Data(await Run(user, "DELETE_ITEM", new { VaultId = vault, Id = ids[1], ExpectedRevision = 2 }));
        // The multi-vault form of SYNC takes a Vaults array and answers with one entry per vault.
        // Since revision 4, only the deletion shows, as a tombstone at revision 5.
        var tombstone = Data(await Run(user, "SYNC", new { Vaults = new[] { new { VaultId = vault, SinceRevision = 4 } } }))[0].GetProperty("Items").EnumerateArray().Single();
        Assert.Equal((ids[1], true, 5), (tombstone.GetProperty("Id").GetString(), tombstone.GetProperty("IsDeleted").GetBoolean(), tombstone.GetProperty("DeletedAtRevision").GetInt32()));

        // Confirm must be exactly "DELETE"; "yes" is refused as invalid request data.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_REQUEST_DATA", Code(await Run(user, "DELETE_VAULT", new { VaultId = vault, Confirm = "yes" })));
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_DELETED", Code(await Run(user, "DELETE_VAULT", new { VaultId = vault, Confirm = "DELETE" })));
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND", Code(await Run(user, "SYNC", new { VaultId = vault })));
    });

    [Fact]
    public async Task Writes_to_one_vault_take_turns_and_batches_answer_item_by_item() => await AsNewUser(async user =>
    {
        string vault = await NewVault(user);
        string[] ids = [.. Enumerable.Range(0, 5).Select(_ => NewId())];
        // Five puts run concurrently on one vault. Sorted, their revisions are exactly 1 to 5, so
        // no two writes share a revision and none is lost.
        var saved = await Task.WhenAll(ids.Select(id => Run(user, "PUT_ITEM", new { VaultId = vault, Id = id, ItemKey = Blob(), KeyVersion = 1, Data = Blob(), ExpectedRevision = 0 })));
        Assert.Equal([1, 2, 3, 4, 5], saved.Select(r => Data(r).GetProperty("Revision").GetInt32()).Order());

        // A mixed batch (deletes and upserts) is capped lower than a batch of one kind.
        var mixed = new object[] { new { Id = ids[0], ExpectedRevision = 1 } }.Concat(Enumerable.Range(0, 50).Select(_ => Item(NewId(), 0)));
        // One delete plus fifty upserts makes 51 entries, over the mixed-batch cap.
        var tooLarge = await Run(user, "PUT_ITEMS", new { VaultId = vault, Items = mixed });
        Assert.Equal(("OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED", "BATCH_TOO_LARGE"), (Code(tooLarge), Detail(tooLarge)));

        // Looks up the revision each concurrent put received, by its ItemId.
        int revisionOf(string id) => saved.Select(Data).Single(d => d.GetProperty("ItemId").GetString() == id).GetProperty("Revision").GetInt32();
        // The first entry deletes an item at its true revision; the second updates another at
        // revision 99, which it never had.
        var partial = await Run(user, "PUT_ITEMS", new { VaultId = vault, Items = new object[] { new { Id = ids[0], ExpectedRevision = revisionOf(ids[0]) }, Item(ids[1], 99) } });
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_ITEMS_PARTIALLY_APPLIED", Code(partial));
        var outcomes = Data(partial).GetProperty("Outcomes");
        // Outcomes follow request order: the delete applies and takes revision 6, the next after
        // the five puts.
        Assert.Equal((true, 6), (outcomes[0].GetProperty("Applied").GetBoolean(), outcomes[0].GetProperty("CurrentRevision").GetInt32()));
        // The conflicting entry reports its item's actual revision alongside the error code.
        Assert.Equal(("OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT", revisionOf(ids[1])), (outcomes[1].GetProperty("ErrorCode").GetString(), outcomes[1].GetProperty("CurrentRevision").GetInt32()));
    });

    [Fact]
    public async Task A_member_is_invited_by_email_accepts_changes_role_and_leaves() => await AsNewUser(async user =>
    {
        // Root's account is set up before root is looked up and invited.
        await EnsureRootAccount();
        string vault = await NewVault(user);
        var root = Data(await Run(user, "GET_PUBLIC_KEY", new { Email = HostFixture.RootEmail }));
        Assert.Equal(host.RootUserId, root.GetProperty("UserId").GetString());
        var invite = new { VaultId = vault, UserId = host.RootUserId, Role = "EDITOR", SealedVaultKey = Sealed(), KeyVersion = 1 };
        // An invite starts PENDING. Repeating it is refused as ALREADY_A_MEMBER while it is still
        // pending, and a pending member cannot sync the vault.
        Assert.Equal("PENDING", Data(await Run(user, "INVITE_MEMBER", invite)).GetProperty("Status").GetString());
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_A_MEMBER", Code(await Run(user, "INVITE_MEMBER", invite)));
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND", Code(await Run(null, "SYNC", new { VaultId = vault })));

        // Accepting makes root ACTIVE, and as an EDITOR root can write items.
        Assert.Equal("ACTIVE", Data(await Run(null, "ACCEPT_INVITE", new { VaultId = vault })).GetProperty("Status").GetString());
        Data(await Run(null, "PUT_ITEM", new { VaultId = vault, Id = NewId(), ItemKey = Blob(), KeyVersion = 1, Data = Blob(), ExpectedRevision = 0 }));
        var members = Data(await Run(user, "LIST_MEMBERS", new { VaultId = vault })).EnumerateArray();
        Assert.Contains(members, m => m.GetProperty("Username").GetString() == "root" && m.GetProperty("Role").GetString() == "EDITOR");

        Data(await Run(user, "UPDATE_MEMBER_ROLE", new { VaultId = vault, UserId = host.RootUserId, Role = "VIEWER" }));
        // As a VIEWER, root can neither write items nor change roles.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_FORBIDDEN_ROLE", Code(await Run(null, "PUT_ITEM", new { VaultId = vault, Id = NewId(), ItemKey = Blob(), KeyVersion = 1, Data = Blob(), ExpectedRevision = 0 })));
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_FORBIDDEN_ROLE", Code(await Run(null, "UPDATE_MEMBER_ROLE", new { VaultId = vault, UserId = user.Id, Role = "VIEWER" })));
        // The user is the only owner, so demoting themself is refused. Leaving is refused with the
        // same code and the USE_LEAVE_VAULT detail.
        var lastOwner = await Run(user, "UPDATE_MEMBER_ROLE", new { VaultId = vault, UserId = user.Id, Role = "EDITOR" });
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_LAST_OWNER", Code(lastOwner));
        var leaving = await Run(user, "LEAVE_VAULT", new { VaultId = vault });
        Assert.Equal(("OBROVIK_APP_CAPTAIN_PASSWORD_LAST_OWNER", "USE_LEAVE_VAULT"), (Code(leaving), Detail(leaving)));

        // Root, not an owner, may leave, which leaves a single member.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_LEFT", Code(await Run(null, "LEAVE_VAULT", new { VaultId = vault })));
        Assert.Single(Data(await Run(user, "LIST_MEMBERS", new { VaultId = vault })).EnumerateArray());
    });

    [Fact]
    public async Task A_declined_invitation_is_gone() => await AsNewUser(async user =>
    {
        await EnsureRootAccount();
        string vault = await NewVault(user);
        Data(await Run(user, "INVITE_MEMBER", new { VaultId = vault, UserId = host.RootUserId, Role = "VIEWER", SealedVaultKey = Sealed(), KeyVersion = 1 }));
        // Declining removes the invitation: accepting afterwards finds nothing, and the vault is
        // absent from root's list.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_INVITE_DECLINED", Code(await Run(null, "DECLINE_INVITE", new { VaultId = vault })));
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND", Code(await Run(null, "ACCEPT_INVITE", new { VaultId = vault })));
        Assert.DoesNotContain(Data(await Run(null, "LIST_VAULTS", new { })).EnumerateArray(), v => v.GetProperty("Id").GetString() == vault);
    });

    [Fact]
    public async Task Removing_a_member_rotates_the_vault_key_batch_by_batch() => await AsNewUser(async user =>
    {
        await EnsureRootAccount();
        string vault = await NewVault(user);
        string[] ids = [NewId(), NewId()];
        // The two items take revisions 1 and 2, which the rotation batches below expect.
        Data(await Run(user, "PUT_ITEMS", new { VaultId = vault, Items = ids.Select(id => Item(id, 0)) }));
        Data(await Run(user, "INVITE_MEMBER", new { VaultId = vault, UserId = host.RootUserId, Role = "EDITOR", SealedVaultKey = Sealed(), KeyVersion = 1 }));
        Data(await Run(null, "ACCEPT_INVITE", new { VaultId = vault }));

        // NewKeyVersion 3 skips version 2, so the rotation is refused.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_KEY_VERSION_STALE", Code(await Run(user, "REMOVE_MEMBER_AND_ROTATE", new { VaultId = vault, UserId = host.RootUserId, NewKeyVersion = 3 })));
        // The first batch removes root, moves the vault to key version 2 at vault revision 2, and
        // gives a new Meta. It re-seals the vault key for the one remaining member and re-keys the
        // first item only.
        var removed = await Run(user, "REMOVE_MEMBER_AND_ROTATE", new
        {
            VaultId = vault, UserId = host.RootUserId, NewKeyVersion = 2, ExpectedRevision = 2, Meta = Blob(),
            Members = new[] { new { UserId = user.Id, SealedVaultKey = Sealed() } },
            Items = new[] { new { Id = ids[0], ItemKey = Blob(), ExpectedRevision = 1 } },
        });
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_REMOVED", Code(removed));
        // The second item is still on the old key, so the rotation stays pending.
        Assert.True(Data(removed).GetProperty("RotationPending").GetBoolean());
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND", Code(await Run(null, "SYNC", new { VaultId = vault })));
        // During the rotation, writes with the old key version are refused.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_KEY_VERSION_STALE", Code(await Run(user, "PUT_ITEM", new { VaultId = vault, Id = NewId(), ItemKey = Blob(), KeyVersion = 1, Data = Blob(), ExpectedRevision = 0 })));

        // A final batch that leaves an item on the old key keeps the rotation pending.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_ROTATION_IN_PROGRESS", Code(await Run(user, "REMOVE_MEMBER_AND_ROTATE", new { VaultId = vault, NewKeyVersion = 2, IsFinalBatch = true, Items = Array.Empty<object>() })));
        // The last old-key item is re-keyed at its revision 2; that is unchanged, since re-keying
        // the other item did not touch it.
        var done = await Run(user, "REMOVE_MEMBER_AND_ROTATE", new { VaultId = vault, NewKeyVersion = 2, IsFinalBatch = true, Items = new[] { new { Id = ids[1], ItemKey = Blob(), ExpectedRevision = 2 } } });
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_KEY_ROTATED", Code(done));
        var synced = Data(await Run(user, "SYNC", new { VaultId = vault }));
        Assert.False(synced.GetProperty("RotationPending").GetBoolean());
        // Both items now carry key version 2.
        Assert.Equal([2, 2], synced.GetProperty("Items").EnumerateArray().Select(i => i.GetProperty("KeyVersion").GetInt32()));
    });

    [Fact]
    public async Task Deleting_an_account_needs_a_disposition_for_each_vault_it_alone_owns() => await AsNewUser(async user =>
    {
        await EnsureRootAccount();
        // Two vaults, each owned by the user alone.
        string dropped = await NewVault(user), handedOn = await NewVault(user);
        Data(await Run(user, "PUT_ITEM", new { VaultId = dropped, Id = NewId(), ItemKey = Blob(), KeyVersion = 1, Data = Blob(), ExpectedRevision = 0 }));
        // Root joins one of them as a VIEWER, so there is a member to transfer to.
        Data(await Run(user, "INVITE_MEMBER", new { VaultId = handedOn, UserId = host.RootUserId, Role = "VIEWER", SealedVaultKey = Sealed(), KeyVersion = 1 }));
        Data(await Run(null, "ACCEPT_INVITE", new { VaultId = handedOn }));

        // Deleting without a disposition for each vault the user alone owns is refused.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_LAST_OWNER", Code(await Run(user, "DELETE_ACCOUNT", new { Confirm = "DELETE" })));
        // One vault is deleted with the account and the other is transferred to root.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_DELETED", Code(await Run(user, "DELETE_ACCOUNT", new
        {
            Confirm = "DELETE",
            TransferOrDelete = new object[] { new { VaultId = dropped, Action = "DELETE" }, new { VaultId = handedOn, Action = "TRANSFER", ToUserId = host.RootUserId } },
        })));
        Assert.False(Data(await Run(user, "GET_ACCOUNT", new { })).GetProperty("IsSetUp").GetBoolean());
        Assert.Empty(Data(await Run(user, "LIST_VAULTS", new { })).EnumerateArray());
        // Root is the only member left and has become OWNER, though it joined as a VIEWER.
        var heir = Data(await Run(null, "LIST_MEMBERS", new { VaultId = handedOn })).EnumerateArray().Single();
        Assert.Equal(("root", "OWNER"), (heir.GetProperty("Username").GetString(), heir.GetProperty("Role").GetString()));
    });

    [Fact]
    public async Task Legacy_passwords_are_read_and_purged_as_they_are_migrated() => await AsNewUser(async user =>
    {
        string[] legacy = [NewId(), NewId()];
        // The legacy rows are written straight into the table, with the user as CreatedBy and a
        // plain string as the stored password.
        await using (var connection = new NpgsqlConnection(host.ConnectionString))
        {
            await connection.OpenAsync();
            foreach (var (id, name) in legacy.Zip(["Mail", "Bank"]))
            {
                await using var insert = new NpgsqlCommand("INSERT INTO system.\"OBROVIK_APP_CAPTAIN_PASSWORD_PASSWORDS\" (\"Id\", \"Name\", \"Password\", \"CreatedBy\", \"CreatedOn\") VALUES (@id, @name, @password, @user, now())", connection);
                insert.Parameters.AddWithValue("id", Guid.Parse(id));
                insert.Parameters.AddWithValue("name", name);
                insert.Parameters.AddWithValue("password", "encrypted:" + name);
                insert.Parameters.AddWithValue("user", Guid.Parse(user.Id));
                await insert.ExecuteNonQueryAsync();
            }
        }
        // The rows go in before the app reads them, so no cached read of the collection hides them.
        Assert.Equal(2, Data(await Run(user, "GET_ACCOUNT", new { })).GetProperty("LegacyPasswordCount").GetInt32());
        // Legacy rows come back exactly as stored.
        var rows = Data(await Run(user, "GET_LEGACY_PASSWORDS", new { })).EnumerateArray();
        Assert.Contains(rows, r => r.GetProperty("Name").GetString() == "Mail" && r.GetProperty("Password").GetString() == "encrypted:Mail");
        // Migration cannot complete before the account is set up.
        Assert.Equal("OBROVIK_APP_CAPTAIN_PASSWORD_NOT_SET_UP", Code(await Run(user, "COMPLETE_MIGRATION", new { MigratedIds = legacy })));
        Data(await Run(user, "SETUP_ACCOUNT", Keys()));

        // One real id and one unknown id: one row is deleted and the unknown id is ignored. One
        // row remains, so MigratedOn stays null.
        var first = Data(await Run(user, "COMPLETE_MIGRATION", new { MigratedIds = new[] { legacy[0], NewId() } }));
        Assert.Equal((1, 1), (first.GetProperty("DeletedCount").GetInt32(), first.GetProperty("RemainingCount").GetInt32()));
        Assert.Equal(JsonValueKind.Null, first.GetProperty("MigratedOn").ValueKind);
        // The full list again deletes only the remaining row, since the first is gone, and leaves
        // none. MigratedOn is then set.
        var last = Data(await Run(user, "COMPLETE_MIGRATION", new { MigratedIds = legacy }));
        Assert.Equal((1, 0), (last.GetProperty("DeletedCount").GetInt32(), last.GetProperty("RemainingCount").GetInt32()));
        Assert.Equal(JsonValueKind.String, Data(await Run(user, "GET_ACCOUNT", new { })).GetProperty("MigratedOn").ValueKind);
    }, setUp: false);
}
