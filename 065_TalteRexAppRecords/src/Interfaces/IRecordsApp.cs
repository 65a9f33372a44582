/*
 * The records app's operations: listing collection information, then reading, filtering,
 * inserting, updating and deleting records, each request passed as an untyped object.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Records.Interfaces;

public interface IRecordsApp
{
  Task<APIResult> GetCollectionsInformation();
  Task<APIResult> GetRecordsData(object obj);
  Task<APIResult> GetFilterData(object obj);
  Task<APIResult> GetRecordById(object obj);
  Task<APIResult> InsertRecord(object obj);
  Task<APIResult> UpdateRecord(object obj);
  Task<APIResult> DeleteRecord(object obj);
  Task<APIResult> DeleteRecordsByIds(object obj);
}
