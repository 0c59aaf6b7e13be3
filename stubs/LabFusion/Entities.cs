// Stand-in for the LabFusion multiplayer mod's API: networked entities with an owner, players with
// small IDs and rigs. Called members only, written from the mod's calls.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Entities;

/// <summary>
/// Networked entities take IDs from a counter that Clear resets, and each has an owner small ID.
/// Ownership requests are queued without duplicates and go to the local player on the next
/// GrantPending. While a server exists, the cache creates a host-owned entity the first time it
/// sees a MarrowEntity pointer. Players are kept by small ID and found by rig through a linear
/// scan. The pelvis pose is read live and is null without a rig.
/// </summary>
public sealed class NetworkEntity
{
    internal NetworkEntity(ushort id, string name, byte owner)
    {
        Id = id;
        Name = name;
        OwnerId = owner;
    }

    internal ushort Id { get; }
    internal string Name { get; }
    internal byte OwnerId { get; set; }

    public bool IsOwner => NetworkInfo.HasServer && OwnerId == PlayerIDManager.LocalSmallID;
}

public static class NetworkEntityManager
{
    private static readonly List<NetworkEntity> _pending = new List<NetworkEntity>();
    private static ushort _lastId;

    // Asks for ownership; it is granted on the next server tick.
    public static void TakeOwnership(NetworkEntity entity)
    {
        if (!NetworkInfo.HasServer || entity == null || entity.IsOwner || _pending.Contains(entity)) return;
        _pending.Add(entity);
        Console.WriteLine($"[Fusion] ownership requested for entity {entity.Id} ({entity.Name}) by player {PlayerIDManager.LocalSmallID}");
    }

    internal static NetworkEntity Create(string name, byte owner) => new NetworkEntity(++_lastId, name, owner);

    internal static void GrantPending()
    {
        foreach (var entity in _pending)
        {
            entity.OwnerId = PlayerIDManager.LocalSmallID;
            Console.WriteLine($"[Fusion] ownership granted for entity {entity.Id} ({entity.Name}) to player {entity.OwnerId}");
        }
        _pending.Clear();
    }

    internal static void Clear()
    {
        _pending.Clear();
        IMarrowEntityExtender.Cache.Clear();
        _lastId = 0;
    }
}

public sealed class MarrowEntityCache
{
    private readonly Dictionary<nint, NetworkEntity> _entities = new Dictionary<nint, NetworkEntity>();

    // In a server every live MarrowEntity is networked: one seen for the first time is owned by the host.
    public bool TryGet(MarrowEntity marrow, out NetworkEntity entity)
    {
        entity = null;
        if (!NetworkInfo.HasServer || marrow == null) return false;
        if (!_entities.TryGetValue(marrow.Pointer, out entity))
        {
            entity = NetworkEntityManager.Create(marrow.name, 0);
            _entities[marrow.Pointer] = entity;
        }
        return true;
    }

    internal void Clear() => _entities.Clear();
}

public interface IMarrowEntityExtender
{
    public static MarrowEntityCache Cache { get; } = new MarrowEntityCache();
}

public sealed class RigRefs
{
    public RigManager RigManager { get; internal set; }
}

public sealed class BodyPose
{
    public Quaternion Rotation { get; internal set; }
    public Vector3 AngularVelocity { get; internal set; }
}

// The player's pose as last seen: read from their rig's pelvis body.
public sealed class RigPose
{
    private readonly RigRefs _refs;

    internal RigPose(RigRefs refs) => _refs = refs;

    public BodyPose PelvisPose
    {
        get
        {
            var rig = _refs.RigManager;
            var pelvis = rig != null && rig.physicsRig != null && rig.physicsRig.torso != null ? rig.physicsRig.torso.rbPelvis : null;
            if (pelvis == null) return null;
            return new BodyPose { Rotation = pelvis.rotation, AngularVelocity = pelvis.angularVelocity };
        }
    }
}

public sealed class NetworkPlayer
{
    internal NetworkPlayer(byte id, RigManager rig)
    {
        PlayerID = new PlayerID(id);
        RigRefs = new RigRefs { RigManager = rig };
        RigPose = new RigPose(RigRefs);
        NetworkEntity = NetworkEntityManager.Create("player " + id, id);
    }

    public PlayerID PlayerID { get; }
    public NetworkEntity NetworkEntity { get; }
    public RigRefs RigRefs { get; }
    public RigPose RigPose { get; }
    public bool HasRig => RigRefs.RigManager != null;
}

public static class NetworkPlayerManager
{
    internal static readonly Dictionary<byte, NetworkPlayer> Players = new Dictionary<byte, NetworkPlayer>();

    public static bool TryGetPlayer(byte smallId, out NetworkPlayer player)
    {
        player = null;
        return NetworkInfo.HasServer && Players.TryGetValue(smallId, out player);
    }

    public static bool TryGetPlayer(RigManager rig, out NetworkPlayer player)
    {
        player = null;
        if (!NetworkInfo.HasServer || rig == null) return false;
        foreach (var p in Players.Values)
        {
            if (p.RigRefs.RigManager == rig)
            {
                player = p;
                return true;
            }
        }
        return false;
    }

    internal static void Add(byte id, RigManager rig) => Players[id] = new NetworkPlayer(id, rig);
}
