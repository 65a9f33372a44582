namespace TalteRex.Abstractions.Core
{
    public interface ITalteRexProvider : ITalteRexComponent
    {
    }
}
