/*
 * Fixed Guid values for lookup records: work item statuses, priorities, types, categories and link
 * types. Guid cannot be const, so each is static readonly and parsed once, when the class is first
 * used. A malformed literal would throw at that point and make the whole class unusable. The
 * values must not change, because a stored record holding an old id would no longer equal its
 * field.
 */
namespace TalteRex.App.Hourglass.Constants;

public static class HourglassLookupIds
{
    // Statuses (Work item status)
    public static readonly Guid StatusNew = Guid.Parse("a1b2c3d4-e5f6-4789-a012-3456789abcde");
    /// <summary>
    /// The statuses are listed in no workflow order, and nothing in these values encodes one.
    /// </summary>
    public static readonly Guid StatusInSpecification = Guid.Parse("f1a2b3c4-d5e6-4789-f012-123456789abc");
    public static readonly Guid StatusOnHold = Guid.Parse("f2a3b4c5-d6e7-4890-a123-23456789abcd");
    public static readonly Guid StatusActive = Guid.Parse("b2c3d4e5-f6a7-4890-b123-456789abcdef");
    public static readonly Guid StatusTestFailed = Guid.Parse("f3a4b5c6-d7e8-4901-b234-3456789abcde");
    public static readonly Guid StatusNewArchitecture = Guid.Parse("f4a5b6c7-d8e9-4012-c345-456789abcdef");
    public static readonly Guid StatusResolved = Guid.Parse("f5a6b7c8-d9e0-4123-d456-56789abcdef0");
    public static readonly Guid StatusClosed = Guid.Parse("c3d4e5f6-a7b8-4901-c234-56789abcdef0");
    public static readonly Guid StatusRemoved = Guid.Parse("f6a7b8c9-d0e1-4234-e567-6789abcdef01");

    // Priorities (Work item priorities)
    public static readonly Guid PriorityHighest = Guid.Parse("a1d2e3f4-b5c6-4678-a901-123456789abc");
    /// <summary>
    /// The five priority levels are separate ids, and comparing the Guids gives no rank, so any
    /// ordering must come from elsewhere.
    /// </summary>
    public static readonly Guid PriorityHigh = Guid.Parse("f6a7b8c9-d0e1-4234-f567-89abcdef0123");
    public static readonly Guid PriorityMedium = Guid.Parse("e5f6a7b8-c9d0-4123-e456-789abcdef012");
    public static readonly Guid PriorityLow = Guid.Parse("d4e5f6a7-b8c9-4012-d345-6789abcdef01");
    public static readonly Guid PriorityLowest = Guid.Parse("a2d3e4f5-b6c7-4789-b012-23456789abcd");

    // Work item types
    public static readonly Guid TypeTask = Guid.Parse("a7b8c9d0-e1f2-4345-a678-9abcdef01234");
    public static readonly Guid TypeBug = Guid.Parse("b8c9d0e1-f2a3-4456-b789-abcdef012345");
    public static readonly Guid TypeSuggestions = Guid.Parse("c9d0e1f2-a3b4-4567-c890-abcdef012346");
    /// <summary>
    /// TypeGenericBug is a different id from TypeBug, so matching one never matches the other.
    /// </summary>
    public static readonly Guid TypeGenericBug = Guid.Parse("c1d2e3f4-a5b6-4678-c901-def012345678");

    // Categories (Work item categories)
    public static readonly Guid CategoryDevelopment = Guid.Parse("d0e1f2a3-b4c5-4678-d901-bcdef0123456");
    public static readonly Guid CategoryDocumentation = Guid.Parse("e1f2a3b4-c5d6-4789-e012-cdef01234567");
    /// <summary>
    /// Each category is only an id; the fields carry no name text or display order.
    /// </summary>
    public static readonly Guid CategoryImplementation = Guid.Parse("b3d4e5f6-a7b8-4901-c234-3456789abcde");
    public static readonly Guid CategoryInvestigation = Guid.Parse("b4d5e6f7-a8b9-4012-d345-456789abcdef");
    public static readonly Guid CategoryTesting = Guid.Parse("b5d6e7f8-a9b0-4123-e456-56789abcdef0");

    // Link types (Work item link types)
    public static readonly Guid LinkTypeRelated = Guid.Parse("a8b9c0d1-e2f3-4456-a789-abcdef012347");
    /// <summary>
    /// Parent and child are two separate ids, and nothing here pairs one with the other.
    /// </summary>
    public static readonly Guid LinkTypeDuplicate = Guid.Parse("b9c0d1e2-f3a4-4567-b890-bcdef0123458");
    public static readonly Guid LinkTypeParent = Guid.Parse("c0d1e2f3-a4b5-4678-c901-cdef01234569");
    public static readonly Guid LinkTypeChild = Guid.Parse("d1e2f3a4-b5c6-4789-d012-def01234567a");
}
