// The start (stubs/Host) plays the game's and the mod loader's part. This file: its multiplayer
// commands, which call the LabFusion stand-in's FusionHost. Only this class names LabFusion types, and
// it runs only with --fusion, so without it LabFusion never gets loaded into the process.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using LabFusion.Network;

namespace Host;

static class FusionCommands
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Server(string what)
    {
        switch (what)
        {
            case "host":
                FusionHost.Host();
                AddPeers();
                Program.Say("hosting a server as player 0");
                break;
            case "join":
                FusionHost.Join();
                AddPeers();
                Program.Say("joined a server as player 1 (the host is player 0)");
                break;
            case "leave":
                FusionHost.Leave();
                Program.Say("left the server");
                break;
            default:
                Program.Say("server host|join|leave, not " + what);
                break;
        }
    }

    // Players already standing in the level are in the server we start or join.
    static void AddPeers()
    {
        foreach (var peer in Program.Peers)
            FusionHost.AddPeer(peer.Key, peer.Value.Manager);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddPeer(byte id, RigManager rig) => FusionHost.AddPeer(id, rig);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetLocalRig(RigManager rig) => FusionHost.SetLocalRig(rig);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Send(byte sender, string message, string[] values) => FusionHost.Deliver(sender, message, values);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Tick(float dt) => FusionHost.ServerTick(dt);
}
