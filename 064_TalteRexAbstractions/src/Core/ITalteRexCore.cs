namespace TalteRex.Abstractions.Core
{
    public interface ITalteRexCore : ITalteRexComponent
    {
    }
}
