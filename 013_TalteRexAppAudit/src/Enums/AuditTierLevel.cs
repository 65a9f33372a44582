namespace TalteRex.App.Audit.Enums
{
    /// <summary>
    /// Licensed audit tiers in ascending order; callers compare them with &lt; and &gt;.
    /// </summary>
    public enum AuditTierLevel
    {
        NONE,
        BASIC,
        ADVANCED,
        ENTERPRISE
    }
}
