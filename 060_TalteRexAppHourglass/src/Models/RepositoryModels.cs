/*
 * Data shapes for linking source repositories to projects and for receiving webhook calls. The
 * webhook model keeps the payload as raw text with its content type. Beside it sit the event,
 * delivery and signature or token values for GitHub, GitLab and Bitbucket. All of them are
 * nullable, so any subset may be filled. The project, provider and repository fields are plain
 * text, and removal goes by Guid.
 */
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class SourceControlWebhookModel
{
    public string? Payload { get; set; }

    public string? ContentType { get; set; }

    public string? GitHubEvent { get; set; }
    public string? GitHubDelivery { get; set; }
    public string? GitHubSignature { get; set; }

    public string? GitLabEvent { get; set; }
    public string? GitLabDelivery { get; set; }
    public string? GitLabToken { get; set; }

    public string? BitbucketEvent { get; set; }
    public string? BitbucketDelivery { get; set; }
    public string? BitbucketSignature { get; set; }
}

public class GetProjectRepositoriesModel
{
    public string? Project { get; set; }
}

public class AddProjectRepositoryModel
{
    public string? Project { get; set; }
    public string? Provider { get; set; }
    public string? Repository { get; set; }
}

public class RemoveProjectRepositoryModel
{
    public Guid Id { get; set; }
}
