/*
 * Carries the user id that identifies a user actor.
 */
namespace TalteRex.Core;

public class UserActorModel
{
    public Guid UserId { get; set; }
}
