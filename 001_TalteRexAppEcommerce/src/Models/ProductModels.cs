/*
 * Product write and query inputs cover saving a product with loose field data and variants,
 * changing stock, and filtering a product list. Data and each variant row are open dictionaries of
 * JSON values keyed by field name, so the set of product fields is not fixed by the type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Ecommerce.Models;

public class SaveProductModel
{
    public Guid? Id { get; set; }
    public Dictionary<string, JsonElement> Data { get; set; }
    public List<Dictionary<string, JsonElement>> Variants { get; set; }
    public List<Guid> AgeGroupIds { get; set; }
}

public class AdjustStockModel
{
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }
    public int? Delta { get; set; }
    /// <summary>
    /// Delta and SetTo are both nullable, so a request may carry either one, both or neither.
    /// </summary>
    public int? SetTo { get; set; }
}

public class GetProductsModel
{
    public Guid? Category { get; set; }
    /// <summary>
    /// IncludeSubcategories is on by default, while IsFeatured stays null unless sent.
    /// </summary>
    public bool IncludeSubcategories { get; set; } = true;
    public Guid? Brand { get; set; }
    public string Status { get; set; }
    public bool? IsFeatured { get; set; }
    public Dictionary<string, JsonElement> Specifications { get; set; }
    public bool IncludeVariants { get; set; }
    public SelectSettings SelectSettings { get; set; }
}
