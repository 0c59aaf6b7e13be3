using System.Collections.Generic;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace XenoCrawler
{
    // Payload for the synchronization of one creature over the network: where it is attached and at what gravity
    public class CrawlStateData : INetSerializable
    {
        /// <summary>
        /// 2 bools + 9 floats (two Vector3 = 6, plus Gravity, Clearance, Skin) = 2 + 36 = 38 bytes.
        /// Keep this in step with Serialize when adding fields.
        /// </summary>
        public const int Size = sizeof(bool) * 2 + sizeof(float) * 9;

        public bool Attached;
        public bool Clinging;
        public Vector3 SurfaceUp;
        public Vector3 SurfacePoint;
        public float Gravity;
        public float Clearance;
        public float Skin;    // limb anti-clip skin (0 = off)

        // The size of the packet for packing
        public int? GetSize() => Size;

        /// <summary>
        /// The field order here is the wire order and must stay identical on sender and receiver.
        /// </summary>
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Attached);
            serializer.SerializeValue(ref Clinging);
            serializer.SerializeValue(ref SurfaceUp);
            serializer.SerializeValue(ref SurfacePoint);
            serializer.SerializeValue(ref Gravity);
            serializer.SerializeValue(ref Clearance);
            serializer.SerializeValue(ref Skin);
        }
    }

    // The message itself: on arrival we record that this player has the mod and give the data to RemoteCrawlers
    public class CrawlStateMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // The payload is read before the sender check, so it is consumed even when the message
            // is dropped.
            var data = received.ReadData<CrawlStateData>();
            if (!received.Sender.HasValue)
            {
                return;
            }

            // Presence is marked for every packet, including detached ones. RemoteCrawlers then
            // drops the entry when Attached is false.
            ModPresence.Mark(received.Sender.Value);
            RemoteCrawlers.Receive(received.Sender.Value, data);
        }
    }

    // Who of the remote players uses the mod: any mod packet marks its sender, expires after a few seconds,
    // reset by disconnecting.
    internal static class ModPresence
    {
        /// <summary>
        /// 10 s against a 3 s presence interval: a sender stays marked through about three lost
        /// presence packets in a row.
        /// </summary>
        private const float Expiry = 10f;
        private static readonly Dictionary<byte, float> _seen =
            new Dictionary<byte, float>();

        public static void Mark(byte id) => _seen[id] = Time.time;

        public static bool Has(byte id)
        {
            float t;
            // A strict comparison, so an entry exactly Expiry seconds old already counts as
            // absent.
            return _seen.TryGetValue(id, out t) && Time.time - t < Expiry;
        }

        public static void Clear() => _seen.Clear();
    }

    // A dedicated presence message (sent periodically); other mod messages also mark presence.
    public class PresenceData : INetSerializable
    {
        public const int Size = sizeof(byte);
        /// <summary>
        /// The receiver discards this value; only the fact that the packet arrived is used.
        /// </summary>
        public byte Protocol = 1;
        public int? GetSize() => Size;
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref Protocol);
    }

    public class PresenceMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            received.ReadData<PresenceData>();
            if (received.Sender.HasValue)
            {
                ModPresence.Mark(received.Sender.Value);
            }
        }
    }

    // Bite cue relayed to the other players: each one plays the jaw effect locally.
    public class BiteFxData : INetSerializable
    {
        /// <summary>
        /// Two Vector3 = 6 floats = 24 bytes.
        /// </summary>
        public const int Size = sizeof(float) * 6;
        public Vector3 Origin;
        public Vector3 Direction;

        public int? GetSize() => Size;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Origin);
            serializer.SerializeValue(ref Direction);
        }
    }

    public class BiteFxMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<BiteFxData>();
            JawFx.Play(data.Origin, data.Direction);
        }
    }

    // A spider holding a player: the grabbed player applies the pull on their own side
    public class PlayerGrabData : INetSerializable
    {
        /// <summary>
        /// 1 bool + Vector3 + 1 float = 1 + 16 = 17 bytes.
        /// </summary>
        public const int Size = sizeof(bool) + sizeof(float) * 4;
        public bool Active;
        public Vector3 Point;
        public float Strength;

        public int? GetSize() => Size;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Active);
            serializer.SerializeValue(ref Point);
            serializer.SerializeValue(ref Strength);
        }
    }

    public class PlayerGrabMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerGrabData>();
            if (!received.Sender.HasValue)
            {
                return;
            }

            // Our own grab, if any, is applied locally right away; the echo of it is not needed
            if (received.Sender.Value == LabFusion.Player.PlayerIDManager.LocalSmallID)
            {
                return;
            }

            // Do not trust a remote grab point beyond the locality range of this rig: a spoofed far point
            // would drag us across the map otherwise
            var rig = BoneLib.Player.RigManager;
            // Squared distances avoid a square root: a point 6 units away gives 36 > 25 and is
            // dropped. A release (Active false) is never filtered, so it always reaches GrabbedBy.
            if (data.Active && rig != null && (data.Point - rig.physicsRig.m_pelvis.position).sqrMagnitude > 5f * 5f)
            {
                return;
            }

            GrabbedBy.Receive(received.Sender.Value, data.Active, data.Point, data.Strength);
        }
    }

    // The host's server policy, applied by ServerPolicy on the receiving clients
    public class ServerPolicyData : INetSerializable
    {
        /// <summary>
        /// 6 bools + 2 bytes = 8 bytes.
        /// </summary>
        public const int Size = sizeof(bool) * 6 + sizeof(byte) * 2;

        public bool AllowCrawl;
        public bool AllowPounce;
        public bool AllowNpcStealth;
        public bool AllowAmbushGrab;
        public bool AllowPlayerGrab;
        public bool AllowHeadbite;
        public byte StaminaRule;
        public byte LightRule;

        public int? GetSize() => Size;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref AllowCrawl);
            serializer.SerializeValue(ref AllowPounce);
            serializer.SerializeValue(ref AllowNpcStealth);
            serializer.SerializeValue(ref AllowAmbushGrab);
            serializer.SerializeValue(ref AllowPlayerGrab);
            serializer.SerializeValue(ref AllowHeadbite);
            // The rules travel as bytes, so every ServerRule value must fit in 0..255 to survive
            // the cast on both ends.
            serializer.SerializeValue(ref StaminaRule);
            serializer.SerializeValue(ref LightRule);
        }
    }

    public class ServerPolicyMessage : ModuleMessageHandler
    {
        // Server -> clients only
        public override ExpectedReceiverType ExpectedReceiver => ExpectedReceiverType.ClientsOnly;

        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<ServerPolicyData>();
            // Only packets from small ID 0 are applied. A missing sender also compares unequal and
            // is dropped.
            if (received.Sender != 0)
            {
                return;
            }

            // Host never overrides; pass host values to ServerPolicy
            if (NetworkInfo.IsHost)
            {
                return;
            }

            ServerPolicy.ApplyHostPolicy(data.AllowCrawl, data.AllowPounce, data.AllowNpcStealth,
                data.AllowAmbushGrab, data.AllowPlayerGrab, data.AllowHeadbite,
                (ServerRule)data.StaminaRule, (ServerRule)data.LightRule);
        }
    }
}
