/*
 * Describes the audit columns every collection carries and stamps them on incoming writes.
 * DefaultAttributes supplies the column definitions: creation, update and deletion times, plus
 * actor references into OBROVIK_CORE_ACTORS. AppendDefaultAttributes takes a record's column-to-value
 * dictionary and first removes any client values for the creator and updater columns. It then
 * walks those same definitions to fill in values by mode: on create it settles the Id and sets
 * CreatedOn/CreatedBy, and on update it sets LastUpdatedOn/LastUpdatedBy.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.Abstractions.Providers.Database;

public class Attributes
{
    /// <summary>
    /// Matching ignores case, so a client key such as "createdon" is stripped too. Id, DeletedOn
    /// and DeletedBy are not listed, so client values for them pass the strip step unchanged.
    /// </summary>
    internal static readonly HashSet<string> ServerOnlyAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "CreatedBy",
        "CreatedOn",
        "LastUpdatedBy",
        "LastUpdatedOn"
    };

    /// <summary>
    /// The Descriptions list includes an Id entry, but the Attributes list does not, so Id never
    /// appears as a column here; AppendDefaultAttributes handles it separately.
    /// </summary>
    private static AttributesDefinition GetDefaultCollectionAttributes()
    {
        return new AttributesDefinition
        {
            Name = "DefaultAttributes",
            Attributes =
            [
                new AttributeInfo
                {
                    Name = "CreatedOn",
                    Datatype = AttributeDataType.DateTime,
                    IsRequired = true,
                    IsForeignKey = false
                },
                new AttributeInfo
                {
                    Name = "CreatedBy",
                    Datatype = AttributeDataType.UniqueIdentifier,
                    IsForeignKey = true,
                    ForeignName = "Id",
                    ForeignCollection = "OBROVIK_CORE_ACTORS"
                },
                new AttributeInfo
                {
                    Name = "LastUpdatedOn",
                    Datatype = AttributeDataType.DateTime,
                    IsRequired = false,
                    IsForeignKey = false
                },
                new AttributeInfo
                {
                    Name = "LastUpdatedBy",
                    Datatype = AttributeDataType.UniqueIdentifier,
                    IsForeignKey = true,
                    ForeignName = "Id",
                    ForeignCollection = "OBROVIK_CORE_ACTORS"
                },
                new AttributeInfo
                {
                    Name = "DeletedOn",
                    Datatype = AttributeDataType.DateTime,
                    IsRequired = false,
                    IsForeignKey = false
                },
                new AttributeInfo
                {
                    Name = "DeletedBy",
                    Datatype = AttributeDataType.UniqueIdentifier,
                    IsForeignKey = true,
                    ForeignName = "Id",
                    ForeignCollection = "OBROVIK_CORE_ACTORS"
                }
            ],
            Descriptions =
            [
                new Dictionary<string, string> { { "Name", "Id" }, { "Description", "Id" } },
                new Dictionary<string, string> { { "Name", "CreatedOn" }, { "Description", "Created On" } },
                new Dictionary<string, string> { { "Name", "CreatedBy" }, { "Description", "Created By" } },
                new Dictionary<string, string> { { "Name", "LastUpdatedOn" }, { "Description", "Last Updated On" } },
                new Dictionary<string, string> { { "Name", "LastUpdatedBy" }, { "Description", "Last Updated By" } },
                new Dictionary<string, string> { { "Name", "DeletedOn" }, { "Description", "Deleted On" } },
                new Dictionary<string, string> { { "Name", "DeletedBy" }, { "Description", "Deleted By" } }
            ]
        };
    }

    /// <summary>
    /// Builds a fresh definition on every read, so a caller that changes the returned lists does
    /// not affect anyone else.
    /// </summary>
    public static AttributesDefinition DefaultAttributes => GetDefaultCollectionAttributes();

    /// <summary>
    /// Strip any client-supplied values for server-owned columns and inject
    /// the server's own view of who did what. Mutates <paramref name="attributes"/>.
    /// </summary>
    public static void AppendDefaultAttributes(
        Dictionary<string, object?> attributes,
        Guid? userId,
        bool isCreateMode)
    {
        // The matching keys are copied with ToList before removal because removing from a
        // dictionary while enumerating its Keys throws.
        foreach (string key in attributes.Keys.Where(ServerOnlyAttributes.Contains).ToList())
        {
            attributes.Remove(key);
        }

        // The order of the six definitions sets the order in which columns are checked; only the
        // two columns matching the current mode receive values.
        foreach (AttributeInfo column in DefaultAttributes?.Attributes ?? [])
        {
            object? value = null;

            // The Id step sits inside the column loop, so on create it runs once for each of the
            // six columns. After the first pass Id holds a Guid whose ToString parses back to the
            // same value, so later passes keep it.
            if (isCreateMode)
            {
                // Id is generated server-side unless a valid one was supplied.
                string idColumn = "Id";
                if (attributes.ContainsKey(idColumn))
                {
                    if (attributes[idColumn] != null)
                    {
                        // A non-empty value that is not a Guid, such as "abc", is replaced with a
                        // new Guid. A parseable string is stored as a Guid value rather than a
                        // string.
                        if (!Guid.TryParse(attributes[idColumn]!.ToString(), out Guid parsedId))
                        {
                            // CreateVersion7 produces time-ordered Guids, so server-generated Ids
                            // sort roughly by creation time.
                            attributes[idColumn] = Guid.CreateVersion7();
                        }
                        else
                        {
                            attributes[idColumn] = parsedId;
                        }
                    }
                    else
                    {
                        attributes[idColumn] = Guid.CreateVersion7();
                    }
                }
                else
                {
                    attributes.Add(idColumn, Guid.CreateVersion7());
                }

                switch (column.Name)
                {
                    case "CreatedOn":
                        // Each stamped column reads the clock on its own, so the time is that
                        // column's own reading.
                        value = DateTime.UtcNow;
                        break;
                    case "CreatedBy":
                        // A null or empty userId leaves value null. Because the client's CreatedBy
                        // was already stripped, the record then has no CreatedBy key at all.
                        if (userId.HasValue && userId != Guid.Empty)
                        {
                            value = userId;
                        }
                        break;
                }
            }
            else
            {
                // Update mode never touches Id or the Created columns. A client's
                // CreatedOn/CreatedBy are stripped and not put back, and a client-supplied Id is
                // left as sent.
                switch (column.Name)
                {
                    case "LastUpdatedOn":
                        value = DateTime.UtcNow;
                        break;
                    case "LastUpdatedBy":
                        if (userId.HasValue && userId != Guid.Empty)
                        {
                            value = userId;
                        }
                        break;
                }
            }

            // Null means "leave alone": columns outside the current mode, and actor columns
            // without a usable userId, are never written.
            if (value != null)
            {
                if (attributes.ContainsKey(column.Name))
                {
                    attributes[column.Name] = value;
                }
                else
                {
                    attributes.Add(column.Name, value);
                }
            }
        }
    }
}

/// <summary>The extension form of the audit-column helpers, for a record's column-to-value dictionary.</summary>
public static class AttributesExtension
{
    public static void AppendDefaultAttributes(this Dictionary<string, object?> attributes, Guid? userId, bool isCreate = false)
        => Attributes.AppendDefaultAttributes(attributes, userId, isCreate);

    /// <summary>Drops client values for the server-owned audit columns (any case).</summary>
    public static void RemoveReservedAttributes(this Dictionary<string, object?> attributes)
    {
        foreach (string key in attributes.Keys.Where(Attributes.ServerOnlyAttributes.Contains).ToList())
        {
            attributes.Remove(key);
        }
    }
}
