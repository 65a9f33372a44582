/*
 * Declares read-only instance-wide state: instance ID, root user, initialization status,
 * production and managed flags, channel override, instance JWT, platform connection string and API
 * base URL.
 */
using System.Net.Http;
using System;
using TalteRex.Abstractions.Providers.Authentication;
using Newtonsoft.Json.Linq;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.Extensions.Configuration;
using System.Runtime.CompilerServices;
using System.Security.Claims;

namespace TalteRex.Abstractions.Core
{
    public interface ITalteRexContext
    {
        string InstanceId { get; }
        Guid RootUserId { get; }
        string InitializeStatus { get; }
        bool IsProduction { get; }
        /// <summary>
        /// This is the only method here. It checks any given user ID, while RootUserId exposes just
        /// one Guid.
        /// </summary>
        bool IsRoot(Guid userId);
        string ChannelOverride { get; }

        bool IsManaged { get; }

        string InstanceJwt { get; }

        string PlatformConnectionString { get; }

        string ApiBaseUrl { get; }
    }
}
