namespace TalteRex.Abstractions.Core
{
    public interface ITalteRexApp : ITalteRexComponent
    {
    }
}
