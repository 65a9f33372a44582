/*
 * Request shapes for the records app, one per operation; derived models add members to a base, so
 * a delete names a record as GetRecordByIdAppModel does and an update is an insert plus Id.
 */
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Records.Models;

public class GetFilterDataAppModel
{
  public string Collection { get; set; } = "";
  public int? PageSize { get; set; }
  public int? Page { get; set; }
  public string? OrderBy { get; set; }
  public string? OrderDescendingBy { get; set; }
  public string? GroupBy { get; set; }
  public List<DatabaseQuerySearchItem>? Paramteres { get; set; }
}

public class GetRecordsDataAppModel : GetFilterDataAppModel
{
  public string? FilterText { get; set; }
}

public class GetRecordByIdAppModel
{
  public string Collection { get; set; } = "";
  public Guid Id { get; set; }
}

public class DeleteRecordAppModel : GetRecordByIdAppModel
{
}

public class InsertRecordAppModel
{
  public string Collection { get; set; } = "";
  /// <summary>
  /// Values are typed non-nullable object, unlike the Dictionary&lt;string, object?&gt; that
  /// CurrentUserRecords writes.
  /// </summary>
  public Dictionary<string, object>? Data { get; set; }
}

public class UpdateRecordAppModel : InsertRecordAppModel
{
  public Guid Id { get; set; }
}

public class DeleteRecordsByIdsAppModel
{
  public string Collection { get; set; } = "";
  public List<Guid>? Ids { get; set; }
}
