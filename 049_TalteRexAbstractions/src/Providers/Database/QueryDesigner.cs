/*
 * Builds a single DatabaseQuery by mutating it through chained methods, each of which returns the
 * same designer. GetQuery hands out that live object. The static factories preset schema, action,
 * collection or a raw query text, and CreateCustomQueryDesigner presets a parameterized custom
 * query. The Add* and Where* methods create their lists or dictionaries on first use and append to
 * them. The Set* methods replace whole values, storing the caller's collection itself.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Database;

public class QueryDesigner
{
    /// <summary>
    /// Created once in the constructor and never reassigned. The designer and every caller of
    /// GetQuery therefore share one object.
    /// </summary>
    private DatabaseQuery Query { get; }

    public QueryDesigner()
    {
        Query = new DatabaseQuery();
    }

    public DatabaseQuery GetQuery()
    {
        return Query;
    }

    /// <summary>
    /// Null or None arguments leave the DatabaseQuery defaults unchanged instead of overwriting
    /// them.
    /// </summary>
    public static QueryDesigner CreateDesigner(string schema, DatabaseQueryAction action, string? collection = null, string? customQuery = null)
    {
        var queryDesigner = new QueryDesigner();
        if (collection != null)
        {
            queryDesigner.Query.CollectionName = collection;
        }
        if (schema != null)
        {
            queryDesigner.Query.SchemaName = schema;
        }
        if (action != DatabaseQueryAction.None)
        {
            queryDesigner.Query.Action = action;
        }
        if (customQuery != null)
        {
            queryDesigner.Query.CustomQuery = customQuery;
        }
        return queryDesigner;
    }

    public static QueryDesigner CreateCustomQueryDesigner(string customQuery, Dictionary<string, object> parameters)
    {
        // The nested initializer sets members on the query the constructor already created; it
        // does not replace that query.
        return new QueryDesigner
        {
            Query =
            {
                Action = DatabaseQueryAction.CustomQuery,
                CustomQuery = customQuery,
                Parameters = parameters
            }
        };
    }

    public QueryDesigner SetAction(DatabaseQueryAction action)
    {
        Query.Action = action;
        return this;
    }

    public QueryDesigner SetSchema(string schema)
    {
        Query.SchemaName = schema;
        return this;
    }

    public QueryDesigner SetCollection(string collection)
    {
        Query.CollectionName = collection;
        return this;
    }

    public QueryDesigner SetAttribute(string attribute)
    {
        Query.AttributeName = attribute;
        return this;
    }

    public QueryDesigner SetAttributeDefinition(AttributeInfo attributeDefinition)
    {
        Query.AttributeDefinition = attributeDefinition;
        return this;
    }

    public QueryDesigner SetParameters(Dictionary<string, object> parameters)
    {
        Query.Parameters = parameters;
        return this;
    }

    public QueryDesigner Limit(int limit)
    {
        Query.Limit = limit;
        return this;
    }

    public QueryDesigner Offset(int offset)
    {
        Query.Offset = offset;
        return this;
    }

    /// <summary>
    /// OrderBy and OrderDescendingBy write the same field, so whichever is called last decides the
    /// direction.
    /// </summary>
    public QueryDesigner OrderBy(string orderBy)
    {
        Query.OrderBy = orderBy;
        Query.IsOrderDescending = false;
        return this;
    }

    public QueryDesigner OrderDescendingBy(string orderBy)
    {
        Query.OrderBy = orderBy;
        Query.IsOrderDescending = true;
        return this;
    }

    public QueryDesigner GroupBy(string groupBy)
    {
        Query.GroupBy = groupBy;
        return this;
    }

    /// <summary>
    /// Page is 1-based. For example, Page 3 with PageSize 20 gives Limit 20 and Offset 40. Page 0,
    /// or any page without a positive size, sets no offset. When both order fields are set, the
    /// descending one wins because it is applied last.
    /// </summary>
    public QueryDesigner ApplySelectSettings(SelectSettings? selectSettings)
    {
        if (selectSettings == null) return this;
        if (selectSettings.PageSize > 0)
        {
            Limit(selectSettings.PageSize);
        }
        if (selectSettings.Page > 0 && selectSettings.PageSize > 0)
        {
            Offset((selectSettings.Page - 1) * selectSettings.PageSize);
        }
        if (selectSettings.OrderBy != null && selectSettings.OrderBy.Length > 0)
        {
            OrderBy(selectSettings.OrderBy);
        }
        if (selectSettings.OrderDescendingBy != null && selectSettings.OrderDescendingBy.Length > 0)
        {
            OrderDescendingBy(selectSettings.OrderDescendingBy);
        }
        if (selectSettings.GroupBy != null && selectSettings.GroupBy.Length > 0)
        {
            GroupBy(selectSettings.GroupBy);
        }
        return this;
    }

    public QueryDesigner AddRecord(Dictionary<string, object> record)
    {
        Query.Records ??= new List<Dictionary<string, object>>();
        Query.Records.Add(record);
        return this;
    }

    public QueryDesigner SetRecords(List<Dictionary<string, object>> records)
    {
        // The caller's list is stored, so a later AddRecord appends to that same list.
        Query.Records = records;
        return this;
    }

    public QueryDesigner AddOutputAttribute(string attribute)
    {
        Query.SelectedOutputAttributes ??= new Dictionary<string, string>();
        // Dictionary.Add throws on a name that is already selected. The name is mapped to itself
        // as its alias.
        Query.SelectedOutputAttributes.Add(attribute, attribute);
        return this;
    }

    public QueryDesigner AddOutputAttributeWithAlias(string name, string alias)
    {
        Query.SelectedOutputAttributes ??= new Dictionary<string, string>();
        Query.SelectedOutputAttributes.Add(name, alias);
        return this;
    }

    /// <summary>
    /// Replaces any earlier selection. Each public property of the object becomes a name with its
    /// value as the alias; for example, new { Id = "UserId" } maps Id to "UserId". Each property
    /// value must be a string or null, because the dynamic result is converted to string.
    /// </summary>
    public QueryDesigner SelectOutputAttributes(dynamic attributes)
    {
        Query.SelectedOutputAttributes = new Dictionary<string, string>();
        foreach (var prop in System.ComponentModel.TypeDescriptor.GetProperties(attributes))
        {
            var propDescriptor = (System.ComponentModel.PropertyDescriptor)prop;
            string name = propDescriptor.Name;
            string val = propDescriptor.GetValue(attributes);
            Query.SelectedOutputAttributes.Add(name, val);
        }
        return this;
    }

    /// <summary>
    /// Replaces any earlier list rather than appending to it.
    /// </summary>
    public QueryDesigner AddAttributeDefinitions(List<AttributeInfo> attributeInfos)
    {
        Query.AttributeDefinitions = attributeInfos;
        return this;
    }

    public QueryDesigner AddForeignCollections(List<AddForeignCollections> addForeignCollections)
    {
        Query.AddForeignCollections = addForeignCollections;
        return this;
    }

    public QueryDesigner SetRemoveDependants(bool removeDependants)
    {
        Query.RemoveDependants = removeDependants;
        return this;
    }

    /// <summary>
    /// The Where* methods differ only in the Condition they append. Every call adds one more entry
    /// to the list and never replaces an existing one.
    /// </summary>
    public QueryDesigner WhereEquals(string name, object value, bool caseSensitive = false)
    {
        Query.Conditions ??= new List<DatabaseQuerySearchItem>();
        Query.Conditions.Add(new DatabaseQuerySearchItem
        {
            Name = name,
            Value = value,
            CaseSensitive = caseSensitive,
            Condition = AttributeCondition.Equal
        });
        return this;
    }

    public QueryDesigner WhereIncludes(string name, object value, bool caseSensitive = false)
    {
        Query.Conditions ??= new List<DatabaseQuerySearchItem>();
        Query.Conditions.Add(new DatabaseQuerySearchItem
        {
            Name = name,
            Value = value,
            CaseSensitive = caseSensitive,
            Condition = AttributeCondition.Includes
        });
        return this;
    }

    public QueryDesigner WhereGreaterThan(string name, object value, bool caseSensitive = false)
    {
        Query.Conditions ??= new List<DatabaseQuerySearchItem>();
        Query.Conditions.Add(new DatabaseQuerySearchItem
        {
            Name = name,
            Value = value,
            CaseSensitive = caseSensitive,
            Condition = AttributeCondition.GreaterThan
        });
        return this;
    }

    public QueryDesigner WhereLessThan(string name, object value, bool caseSensitive = false)
    {
        Query.Conditions ??= new List<DatabaseQuerySearchItem>();
        Query.Conditions.Add(new DatabaseQuerySearchItem
        {
            Name = name,
            Value = value,
            CaseSensitive = caseSensitive,
            Condition = AttributeCondition.LessThan
        });
        return this;
    }

    public QueryDesigner SetConditions(List<DatabaseQuerySearchItem> conditions)
    {
        Query.Conditions = conditions;
        return this;
    }

    /// <summary>
    /// Empties the existing list in place, and a null list stays null. After SetConditions, this
    /// also empties the list the caller passed in.
    /// </summary>
    public QueryDesigner ClearConditions()
    {
        Query.Conditions?.Clear();
        return this;
    }
}
