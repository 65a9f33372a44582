/*
 * Binds a user id to the dispatcher so component code can run actions as that user. Each call
 * passes a User caller context whose id is the Guid text, or an empty string when the user id is
 * null.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Internal;

internal sealed class UserContext : IUserContext
{
    public Guid? UserId { get; }

    private readonly ICoreActionDispatcher _dispatcher;

    internal UserContext(Guid? userId, ICoreActionDispatcher dispatcher)
    {
        UserId = userId;
        _dispatcher = dispatcher;
    }

    public Task<APIResult> RunAction(TalteRexComponentActionRequest action)
        => _dispatcher.RunAction(
            new ActionCallerContext(CallerType.User, UserId?.ToString() ?? ""),
            action);

    public Task<APIResult> RunFormAction(TalteRexComponentFormActionRequest action)
        => _dispatcher.RunFormAction(
            new ActionCallerContext(CallerType.User, UserId?.ToString() ?? ""),
            action);
}
