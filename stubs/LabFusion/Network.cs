// Stand-in for the LabFusion multiplayer mod's API: network state, routes, message relay and received
// messages, plus FusionHost, the control the start program uses in place of a real network.
// Called members only, written from the mod's calls.
using System;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;

namespace LabFusion.Network;

public static class NetworkInfo
{
    public static bool HasServer { get; internal set; }
    public static bool IsHost { get; internal set; }
}

public enum NetworkChannel { Reliable, Unreliable }

public sealed class MessageRoute
{
    internal readonly string Target;
    internal readonly NetworkChannel Channel;

    public MessageRoute(byte target, NetworkChannel channel) : this("player " + target, channel) { }

    internal MessageRoute(string target, NetworkChannel channel)
    {
        Target = target;
        Channel = channel;
    }
}

public static class CommonMessageRoutes
{
    public static readonly MessageRoute ReliableToOtherClients = new MessageRoute("OtherClients", NetworkChannel.Reliable);
    public static readonly MessageRoute UnreliableToOtherClients = new MessageRoute("OtherClients", NetworkChannel.Unreliable);
    public static readonly MessageRoute ReliableToClients = new MessageRoute("Clients", NetworkChannel.Reliable);
    public static readonly MessageRoute UnreliableToClients = new MessageRoute("Clients", NetworkChannel.Unreliable);
}

public static class MessageRelay
{
    // Serializes the data to its packet bytes and prints what goes out; there is no network to carry it.
    public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
        where TMessage : ModuleMessageHandler where TData : INetSerializable
    {
        if (!NetworkInfo.HasServer) return;
        var packet = NetWriter.Write(data);
        Console.WriteLine($"[Fusion] send {typeof(TMessage).Name} {route.Channel} to {route.Target} : {string.Join(" ", packet.Text)}");
    }
}

public sealed class ReceivedMessage
{
    private readonly string[] _values;
    private byte[] _bytes;

    internal ReceivedMessage(byte? sender, string[] values)
    {
        Sender = sender;
        _values = values;
    }

    public byte? Sender { get; }

    // The host gives the values as text; the first read packs them into bytes in the layout of the data
    // type asked for, and every read then decodes those bytes.
    public T ReadData<T>() where T : INetSerializable, new()
    {
        if (_bytes == null)
        {
            var packed = new T();
            var text = new TextValueReader(_values);
            packed.Serialize(text);
            if (!text.AtEnd) throw new FormatException($"too many values for {typeof(T).Name}");
            _bytes = NetWriter.Write(packed).Bytes.ToArray();
        }

        var data = new T();
        data.Serialize(new NetReader(_bytes));
        return data;
    }
}

// What the start program uses to put us in a server and to play the other players' part.
public static class FusionHost
{
    private static RigManager _localRig;

    // We host a server: we are small ID 0.
    public static void Host() => Start(true, 0);

    // We join a server: the host is small ID 0 (no rig unless added with AddPeer), we are small ID 1.
    public static void Join()
    {
        Start(false, 1);
        NetworkPlayerManager.Add(0, null);
    }

    public static void Leave()
    {
        NetworkInfo.HasServer = false;
        NetworkInfo.IsHost = false;
        PlayerIDManager.LocalSmallID = 0;
        NetworkPlayerManager.Players.Clear();
        NetworkEntityManager.Clear();
    }

    // A remote player with that small ID and rig.
    public static void AddPeer(byte id, RigManager rig) => NetworkPlayerManager.Add(id, rig);

    // Our own rig, so a lookup by rig finds the local player.
    public static void SetLocalRig(RigManager rig)
    {
        _localRig = rig;
        if (NetworkInfo.HasServer && NetworkPlayerManager.Players.TryGetValue(PlayerIDManager.LocalSmallID, out var local))
            local.RigRefs.RigManager = rig;
    }

    // A packet from player senderId for the handler registered as messageName, values as text in wire order.
    public static void Deliver(byte senderId, string messageName, string[] values)
    {
        Console.WriteLine($"[Fusion] recv {messageName} from {senderId}");
        string drop = null;
        ModuleMessageHandler handler = null;
        if (!NetworkInfo.HasServer) drop = "no server";
        else if (!ModuleMessageManager.TryGetHandler(messageName, out handler)) drop = "no handler registered";
        else if (handler.ExpectedReceiver == ExpectedReceiverType.ClientsOnly && NetworkInfo.IsHost) drop = "clients only";
        if (drop != null)
        {
            Console.WriteLine($"[Fusion] dropped {messageName}: {drop}");
            return;
        }

        try
        {
            handler.Handle(new ReceivedMessage(senderId, values));
        }
        catch (Exception e)
        {
            Console.WriteLine($"[Fusion] [ERROR] {messageName} from {senderId}: {e.GetType().Name}: {e.Message}");
        }
    }

    // Per-frame network work: pending ownership requests are granted.
    public static void ServerTick(float dt)
    {
        if (NetworkInfo.HasServer) NetworkEntityManager.GrantPending();
    }

    private static void Start(bool isHost, byte localId)
    {
        Leave();
        NetworkInfo.HasServer = true;
        NetworkInfo.IsHost = isHost;
        PlayerIDManager.LocalSmallID = localId;
        NetworkPlayerManager.Add(localId, _localRig);
    }
}
