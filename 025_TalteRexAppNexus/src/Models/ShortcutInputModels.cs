namespace TalteRex.App.Nexus.Models;

public class AddCustomEmojiModel
{
    /// <summary>The code after ":" — letters, digits, "_", "-", or "+".</summary>
    public string Name { get; set; } = "";
}

public class CustomEmojiIdModel
{
    public Guid Id { get; set; }
}
