// Stand-in for the LabFusion multiplayer mod's API: player IDs. Called members only, written from the mod's calls.
namespace LabFusion.Player;

public sealed class PlayerID
{
    internal PlayerID(byte smallId) => SmallID = smallId;

    public byte SmallID { get; }
}

public static class PlayerIDManager
{
    public static byte LocalSmallID { get; internal set; }
}
