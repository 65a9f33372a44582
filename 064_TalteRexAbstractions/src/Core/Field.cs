/*
 * Name and type pair held as two public string fields set by the constructor.
 */
namespace TalteRex.Abstractions.Core;
public class Field
{
    public string FieldName;
    public string FieldType;

    public Field(string fieldName, string fieldType)
    {
        FieldName = fieldName;
        FieldType = fieldType;
    }
}
