/*
 * Payload shapes for profile actions, each a Data dictionary keyed by field name, such as
 * Username, Fullname or Photo. A payload can set Data to null, so ProfileApp falls back to an
 * empty dictionary.
 */
namespace TalteRex.App.Profile.Models;

public class UpdateProfilePictureModel
{
    public Dictionary<string, object?>? Data{ get; set; } = [];
}

public class UpdateUsernameModel
{
    public Dictionary<string, object?>? Data { get; set; } = [];
}

public class UpdateFullnameModel
{
    public Dictionary<string, object?>? Data { get; set; } = [];
}

public class UpdateProfileCoverModel
{
    public Dictionary<string, object?>? Data { get; set; } = [];
}

public class InsertUserProfileModel
{
    public Dictionary<string, object?>? Data { get; set; } = [];
}

public class UpdateUserProfileModel
{
    public Dictionary<string, object?>? Data { get; set; } = [];
}
