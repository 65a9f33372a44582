namespace TalteRex.Abstractions.Core;

public class PackageZipFile
{
    public string FileName { get; set; } = "";
    public Stream Content { get; set; } = Stream.Null;
}
