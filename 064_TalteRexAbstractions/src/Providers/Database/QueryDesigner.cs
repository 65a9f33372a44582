/*
 * Builds a DatabaseQuery step by step through a fluent API. Each designer owns one query created
 * in its constructor, and every setter writes one or more fields on it and returns the same
 * designer so calls can be chained. GetQuery hands that query to the caller. The static factories
 * create a designer and prefill the schema, collection, action or custom query. List and
 * dictionary fields are created on the first add, while the Set methods replace them wholesale,
 * and single-valued fields such as order, limit and offset keep the value from the last call.
 */
using System.Collections.Generic;
using System.ComponentModel;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Database
{
    public class QueryDesigner
    {
        /// <summary>
        /// The query being built. It is assigned only in the constructor and never replaced, which
        /// is why members dereference it with the null-forgiving operator.
        /// </summary>
        DatabaseQuery? Query { get; set; }

        public QueryDesigner()
        {
            Query = new DatabaseQuery();
        }

        public DatabaseQuery GetQuery()
        {
            return Query!;
        }

        /// <summary>
        /// A null argument, or DatabaseQueryAction.Null for the action, leaves the matching field
        /// at whatever DatabaseQuery's constructor gives it, so a caller can skip any of them.
        /// </summary>
        public static QueryDesigner CreateDesigner(string? schema, DatabaseQueryAction action, string? collection = null, string? customQuery = null)
        {
            QueryDesigner design = new();
            if(collection != null)
            {
                design.Query!.CollectionName = collection;
            }
            if (schema != null)
            {
                design.Query!.SchemaName = schema;
            }
            if (action != DatabaseQueryAction.Null)
            {
                design.Query!.Action = action;
            }
            if (customQuery != null)
            {
                design.Query!.CustomQuery = customQuery;
            }
            return design;
        }
        
        /// <summary>
        /// Sets the action to CustomQuery itself, so callers need not call SetAction. The
        /// parameters dictionary is stored as given, so entries the caller adds to it later are
        /// also seen by the query.
        /// </summary>
        public static QueryDesigner CreateCustomQueryDesigner(string customQuery, Dictionary<string, object?> parameters)
        {
            QueryDesigner designer = new();
            designer.Query!.Action = DatabaseQueryAction.CustomQuery;
            designer.Query!.CustomQuery = customQuery;
            designer.Query!.Parameters = parameters;
            return designer;
        }


        public QueryDesigner SetAction(DatabaseQueryAction action)
        {
            Query!.Action = action;
            return this;
        }

        public QueryDesigner SetSchema(string? schema)
        {
            Query!.SchemaName = schema;
            return this;
        }

        public QueryDesigner SetCollection(string? collection)
        {
            Query!.CollectionName = collection;
            return this;
        }

        public QueryDesigner SetAttribute(string attribute)
        {
            Query!.AttributeName = attribute;
            return this;
        }

        public QueryDesigner SetAttributeDefinition(AttributeInfo attributeDefinition)
        {
            Query!.AttributeDefinition = attributeDefinition;
            return this;
        }

        public QueryDesigner SetParameters(Dictionary<string, object?> parameters)
        {
            Query!.Parameters = parameters;
            return this;
        }

        public QueryDesigner Limit(int limit)
        {
            Query!.Limit = limit;
            return this;
        }

        public QueryDesigner Offset(int offset)
        {
            Query!.Offset = offset;
            return this;
        }

        /// <summary>
        /// Also resets IsOrderDescending, so the sort direction follows whichever of OrderBy or
        /// OrderDescendingBy was called last.
        /// </summary>
        public QueryDesigner OrderBy(string orderBy)
        {
            Query!.OrderBy = orderBy;
            Query!.IsOrderDescending = false;

            return this;
        }

        public QueryDesigner OrderDescendingBy(string orderBy)
        {
            Query!.OrderBy = orderBy;
            Query!.IsOrderDescending = true;
            return this;
        }

        public QueryDesigner GroupBy(string groupBy)
        {
            Query!.GroupBy = groupBy;
            return this;
        }

        /// <summary>
        /// Each setting is applied only when it is meaningful, and a null settings object leaves
        /// the query unchanged. A PageSize of zero or less sets no Limit, and Offset needs both
        /// Page and PageSize to be positive. Pages count from one, so Page 3 with PageSize 20 gives
        /// Offset (3 - 1) * 20 = 40, and Page 1 gives 0. When both OrderBy and OrderDescendingBy
        /// are set, the descending call runs second and wins.
        /// </summary>
        public QueryDesigner ApplySelectSettings(SelectSettings selectSettings)
        {
            if(selectSettings != null)
            {
                if(selectSettings.PageSize > 0)
                {
                    Limit(selectSettings.PageSize);
                }
                if(selectSettings.Page > 0 && selectSettings.PageSize > 0)
                {
                    Offset((selectSettings.Page - 1) * selectSettings.PageSize);
                }
                if(selectSettings.OrderBy != null && selectSettings.OrderBy.Length > 0)
                {
                    OrderBy(selectSettings.OrderBy);
                }
                if(selectSettings.OrderDescendingBy != null && selectSettings.OrderDescendingBy.Length > 0)
                {
                    OrderDescendingBy(selectSettings.OrderDescendingBy);
                }
                if(selectSettings.GroupBy != null && selectSettings.GroupBy.Length > 0)
                {
                    GroupBy(selectSettings.GroupBy);
                }
            }
            return this;
        }

        public QueryDesigner AddRecord(Dictionary<string, object?> record)
        {
            // Creates the list on first use, and records then accumulate across calls; SetRecords
            // replaces the whole list instead.
            Query!.Records ??= [];
            Query.Records.Add(record);
            return this;
        }

        public QueryDesigner SetRecords(List<Dictionary<string, object?>> records)
        {
            Query!.Records = records;
            return this;
        }


        public QueryDesigner AddOutputAttribute(string attribute)
        {
            Query!.SelectedOutputAttributes ??= [];
            // The name is stored as its own output alias, the same as calling
            // AddOutputAttributeWithAlias(attribute, attribute).
            Query.SelectedOutputAttributes.Add(attribute, attribute);
            return this;
        }

        public QueryDesigner AddOutputAttributeWithAlias(string name, string alias)
        {
            Query!.SelectedOutputAttributes ??= [];
            Query.SelectedOutputAttributes.Add(name, alias);
            return this;
        }

        /// <summary>
        /// Replaces any earlier selection with one entry for each property of the given object. The
        /// property name becomes the attribute name and the property value its alias, so new { Id =
        /// "Key" } maps Id to "Key". Each value is cast to string, so every property must hold a
        /// string or null.
        /// </summary>
        public QueryDesigner SelectOutputAttributes(object attributes)
        {
            Query!.SelectedOutputAttributes = [];
            foreach(var prop in TypeDescriptor.GetProperties(attributes))
            {
                PropertyDescriptor property = (PropertyDescriptor)prop;
                string? value = (string?)property.GetValue(attributes);
                Query.SelectedOutputAttributes.Add(property.Name, value!);
            }
            return this;
        }

        public QueryDesigner AddAttributeDefinitions(List<AttributeInfo> attributeInfos)
        {
            Query!.AttributeDefinitions = attributeInfos;
            return this;
        }

        public QueryDesigner AddForeignCollections(List<AddForeignCollections> addForeignCollections)
        {
            // The list is stored as given and replaces any earlier one; calling this method a
            // second time does not merge the two lists.
            Query!.AddForeignCollections = addForeignCollections;
            return this;
        }

        public QueryDesigner SetRemoveDependants(bool removeDependants)
        {
            Query!.RemoveDependants = removeDependants;
            return this;
        }

        /// <summary>
        /// Conditions are appended, never replaced, so repeated Where calls keep all earlier
        /// conditions. ClearConditions or SetConditions is the way to reset them.
        /// </summary>
        public QueryDesigner WhereEquals(string name, object value, bool caseSensitive = false)
        {
            Query!.Conditions ??= [];
            Query.Conditions.Add(new DatabaseQuerySearchItem { Name = name, Value = value, CaseSensitive = caseSensitive, Condition = AttributeCondition.Equal });
            return this;
        }

        public QueryDesigner WhereIncludes(string name, object value, bool caseSensitive = false)
        {
            Query!.Conditions ??= [];
            Query.Conditions.Add(new DatabaseQuerySearchItem { Name = name, Value = value, CaseSensitive = caseSensitive, Condition = AttributeCondition.Includes });
            return this;
        }

        public QueryDesigner WhereGreaterThan(string name, object value, bool caseSensitive = false)
        {
            Query!.Conditions ??= [];
            Query.Conditions.Add(new DatabaseQuerySearchItem { Name = name, Value = value, CaseSensitive = caseSensitive, Condition = AttributeCondition.GreaterThan });
            return this;
        }

        public QueryDesigner WhereLessThan(string name, object value, bool caseSensitive = false)
        {
            Query!.Conditions ??= [];
            Query.Conditions.Add(new DatabaseQuerySearchItem { Name = name, Value = value, CaseSensitive = caseSensitive, Condition = AttributeCondition.LessThan });
            return this;
        }

        public QueryDesigner SetConditions(List<DatabaseQuerySearchItem> conditions)
        {
            Query!.Conditions = conditions;
            return this;
        }

        public QueryDesigner ClearConditions()
        {
            // Empties the existing list in place, so a list that was passed to SetConditions is
            // emptied too. Does nothing when no condition list exists yet.
            Query!.Conditions?.Clear();
            return this;
        }
    }
}
