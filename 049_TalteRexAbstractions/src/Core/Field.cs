/*
 * Holds a field's name and type as two public strings set by the constructor.
 */
namespace TalteRex.Abstractions.Core
{
  public class Field(string fieldName, string fieldType)
  {
    public string FieldName = fieldName;
    public string FieldType = fieldType;
  }
}
