/*
 * Request models for the authentication plugin's methods. Most fields are nullable strings or
 * Guids that are left unset, while the listing, search, lookup and update models fill in defaults,
 * so a new request already has a query, paging values or an empty data dictionary.
 */
using TalteRex.Abstractions;
using TalteRex.Abstractions.Core;
using System.Security.Claims;

namespace TalteRex.Abstractions.Providers.Authentication
{
    public class ChangeEmailModel
    {
        public string? Email { get; set; }
        public string? Password { get; set; }
        public string? Code { get; set; }
    }

    public class CreateLinkIntentModel
    {
        public string? Password { get; set; }
        public string? Code { get; set; }
    }

    public class ForgotPasswordModel
    {
        public string? Email { get; set; }
    }

    public class GetRoleIdsModel
    {
        /// <summary>
        /// Has no initializer, so the principal must be assigned before the model is used.
        /// </summary>
        public ClaimsPrincipal User { get; set; }
    }

    public class GetScopesModel
    {
        public ClaimsPrincipal User { get; set; }
    }

    public class GetUserAccessInfoModel
    {
        public Guid UserId { get; set; }
    }

    public class GetUserAccountByIdModel
    {
        public Guid UserId { get; set; }
    }

    public class GetUserIdModel
    {
        public ClaimsPrincipal User { get; set; }
    }

    public class GetUserProfileByIdModel
    {
        public Guid UserId { get; set; }
    }

    public class IsEmailAvailableModel
    {
        public string? Email { get; set; }
    }

    public class IsUsernameAvailableModel
    {
        public string? Username { get; set; }
    }

    public class ListUsersModel
    {
        /// <summary>
        /// Query starts empty rather than null. The paging defaults ask for the first 500 entries;
        /// Skip 500 with the same Take asks for entries 501 to 1000.
        /// </summary>
        public string Query { get; set; } = "";
        public int Skip { get; set; } = 0;
        public int Take { get; set; } = 500;
        public Guid? OrganizationId { get; set; }
    }

    public class LoginSSOModel
    {
        public string? Email { get; set; }
        public string? SubjectId { get; set; }
        public string? Provider { get; set; }
    }

    public class RefreshTokenModel
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
    }

    public class ResetEmailModel
    {
        public string? Token { get; set; }
    }

    public class SearchUsersModel
    {
        public string Query { get; set; } = "";
        /// <summary>
        /// Limit defaults to 20, a much smaller cap than the Take of 500 in ListUsersModel.
        /// </summary>
        public int Limit { get; set; } = 20;
        public Guid? OrganizationId { get; set; }
    }

    public class UpdateCurrentAccountModel
    {
        /// <summary>
        /// The collection expression [] creates an empty dictionary, so Data is non-null on a new
        /// model; its keys and values are free-form.
        /// </summary>
        public Dictionary<string, object?> Data { get; set; } = [];
    }

    public class UpsertCurrentUserProfileModel
    {
        public Dictionary<string, object?> Data { get; set; } = [];
    }

    public class VerifyModel
    {
        public string? Token { get; set; }
    }

    public class FindUserIdByEmailModel
    {
        /// <summary>
        /// Email starts as an empty string, not null.
        /// </summary>
        public string Email { get; set; } = "";
        public Guid? OrganizationId { get; set; }
    }

    /// <summary>
    /// Carries only a token, like ResetEmailModel and VerifyModel.
    /// </summary>
    public class ChangeEmailRequest
    {
        public string? Token { get; set; }
    }
}
