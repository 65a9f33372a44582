/*
 * Error and success codes of the records app, reached through extension methods on ErrorCodes and
 * SuccessCodes; in each code Message repeats Code and Type is Records.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Records.Extensions;

public class RecordsAppErrorCodes
{
  /// <summary>
  /// Built with all four constructor arguments null, then filled in by the initializer.
  /// </summary>
  public readonly ErrorCode OBROVIK_APP_RECORDS_ERROR_GETTING_COLLECTION_LIST =
      new ErrorCode(null, null, null, null) { Code = "OBROVIK_APP_RECORDS_ERROR_GETTING_COLLECTION_LIST", Message = "OBROVIK_APP_RECORDS_ERROR_GETTING_COLLECTION_LIST", AdditionalErrorInformation = null, Type = "Records" };

  public readonly ErrorCode OBROVIK_APP_RECORDS_NO_DATA_FOUND =
      new ErrorCode(null, null, null, null) { Code = "OBROVIK_APP_RECORDS_NO_DATA_FOUND", Message = "OBROVIK_APP_RECORDS_NO_DATA_FOUND", AdditionalErrorInformation = null, Type = "Records" };
}

public class RecordsAppSuccessCodes
{
  public readonly SuccessCode OBROVIK_APP_RECORDS_DATA_LOADED =
      new SuccessCode(null, null, null, null) { Code = "OBROVIK_APP_RECORDS_DATA_LOADED", Message = "OBROVIK_APP_RECORDS_DATA_LOADED", AdditionalSuccessInformation = null, Type = "Records" };
}

public static class RecordsAppCodesExtension
{
  /// <summary>
  /// Both extensions build a new instance per call, so two calls never hand back the same code
  /// object.
  /// </summary>
  public static RecordsAppErrorCodes RecordsApp(this ErrorCodes ec) => new();
  public static RecordsAppSuccessCodes RecordsApp(this SuccessCodes sc) => new();
}
