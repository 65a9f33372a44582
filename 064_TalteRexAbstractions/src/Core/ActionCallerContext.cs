namespace TalteRex.Abstractions.Core;

/// <summary>
/// Represents the calling context for tracking call chains and preventing circular dependencies
/// </summary>
public class ActionCallerContext
{
    /// <summary>
    /// The type of caller (USER or ACTION)
    /// </summary>
    public CallerType Type { get; }
    
    /// <summary>
    /// The component code of the calling component
    /// </summary>
    public string ComponentCode { get; }
    
    /// <summary>
    /// Reference to the parent context (makes this a chain)
    /// </summary>
    public ActionCallerContext? Parent { get; }
    
    /// <summary>
    /// The depth of the call chain (0 for user call, 1+ for calls from other actions)
    /// </summary>
    public int Depth => Parent == null ? 0 : Parent.Depth + 1;

    public ActionCallerContext(CallerType type, string componentCode, ActionCallerContext? parent = null)
    {
        Type = type;
        ComponentCode = componentCode;
        Parent = parent;
    }

    /// <summary>
    /// Gets the full call chain as a list of components from root to current
    /// </summary>
    public List<string> GetCallChain()
    {
        List<string> chain = [];
        var current = this;
        while (current != null)
        {
            chain.Insert(0, $"{current.Type}:{current.ComponentCode}");
            current = current.Parent;
        }
        return chain;
    }

    /// <summary>
    /// Gets the root context (original user caller)
    /// </summary>
    public ActionCallerContext Root => Parent?.Root ?? this;
}
