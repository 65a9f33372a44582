/*
 * Forms a singly linked chain from a nested call back to its first caller. Depth, Root and
 * GetCallChain all walk Parent links, so each costs time in proportion to the depth.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Core
{
  /// <summary>
  /// Immutable context that flows through the action call chain via AsyncLocal.
  /// Tracks who initiated a call: an external user, the kernel (UI), or a plugin/component action.
  /// Nested actions create child contexts that link back to the parent.
  /// </summary>
  public class ActionCallerContext
  {
    public CallerType Type { get; }
    public string ComponentCode { get; }
    public ActionCallerContext Parent { get; }

    /// <summary>
    /// Depth of the call chain. Root = 0, first nested call = 1, etc.
    /// </summary>
    public int Depth => Parent == null ? 0 : Parent.Depth + 1;

    /// <summary>
    /// A null parent makes this context a root, with Depth 0 and Root equal to itself.
    /// </summary>
    public ActionCallerContext(CallerType type, string componentCode, ActionCallerContext parent = null)
    {
      Type = type;
      ComponentCode = componentCode;
      Parent = parent;
    }

    /// <summary>
    /// Returns the full chain from root to this context, for debugging/logging.
    /// e.g. [User, Kernel, PluginAction]
    /// </summary>
    public List<string> GetCallChain()
    {
      // Each step up is inserted at index 0, which puts the root first. For a root R, child C and
      // grandchild G, calling this on G gives [R, C, G], each entry written as
      // "Type:ComponentCode". A null ComponentCode leaves nothing after the colon.
      var chain = new List<string>();
      var current = this;
      while (current != null)
      {
        chain.Insert(0, $"{current.Type}:{current.ComponentCode}");
        current = current.Parent;
      }
      return chain;
    }

    /// <summary>
    /// Returns the root-level caller (the original trigger).
    /// </summary>
    public ActionCallerContext Root => Parent == null ? this : Parent.Root;
  }
}
