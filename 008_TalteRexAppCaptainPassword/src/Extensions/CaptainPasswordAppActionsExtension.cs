/*
 * Each call to CaptainPassword() on an AppActions value builds a new CaptainPasswordAppActions;
 * the receiver itself is never used.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Captain.Password.Extensions;

public static class CaptainPasswordAppActionsExtension
{
  public static CaptainPasswordAppActions CaptainPassword(this AppActions _)
  {
    return new CaptainPasswordAppActions();
  }
}
