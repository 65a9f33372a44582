/*
 * Pairs a success flag with a list of untyped result rows; Data starts null.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Core
{
  public class DynamicResult
  {
    public List<object> Data { get; set; }

    public bool Success { get; set; }

    public DynamicResult()
    {
    }
  }
}
