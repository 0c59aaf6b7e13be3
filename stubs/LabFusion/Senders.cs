// Stand-in for the LabFusion multiplayer mod's API: the player damage sender. Called members only,
// written from the mod's calls.
using System;
using System.Globalization;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using LabFusion.Network;

namespace LabFusion.Senders;

public static class PlayerSender
{
    // Prints the hit that would go to that player.
    public static void SendPlayerDamage(byte smallId, Attack attack, PlayerDamageReceiver.BodyPart part)
    {
        if (!NetworkInfo.HasServer) return;
        Console.WriteLine($"[Fusion] player damage to {smallId}: {attack.damage.ToString("F2", CultureInfo.InvariantCulture)} {part}");
    }
}
