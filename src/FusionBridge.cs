using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Senders;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace XenoCrawler
{
    // Optional "Fusion version installed" bridge (used only when Fusion is loaded)
    internal static class FusionBridge
    {
        /// <summary>
        /// Registers the module, whose OnModuleRegistered adds every message handler this bridge
        /// relays through.
        /// </summary>
        public static void Register() => ModuleManager.RegisterModule<XenoCrawlerFusionModule>();

        // If the player with this rig is a remote player in a network, pass their small ID
        public static bool TryGetPlayerId(RigManager rig, out byte id)
        {
            // Zero is written on every failure path, so read the id only when this returns true.
            id = 0;
            if (!NetworkInfo.HasServer || rig == null)
            {
                return false;
            }

            NetworkPlayer player;
            if (!NetworkPlayerManager.TryGetPlayer(rig, out player) || player == null)
            {
                return false;
            }

            // The local player is rejected here. A player with no NetworkEntity is not treated as
            // owned and goes on to the PlayerID check.
            if (player.NetworkEntity != null && player.NetworkEntity.IsOwner)
            {
                return false;
            }

            if (player.PlayerID == null)
            {
                return false;
            }

            id = player.PlayerID.SmallID;
            return true;
        }

        // Native grab in a network, through Fusion's grip extension
        public static bool TryNativeGrab(Hand hand, Collider col)
        {
            if (!NetworkInfo.HasServer || hand == null || col == null)
            {
                return false;
            }

            // Tries the Grip cache first, then falls back to the nearest Grip up the hierarchy for
            // colliders on child objects.
            var grip = Grip.Cache.Get(col.gameObject);
            if (grip == null)
            {
                grip = col.GetComponentInParent<Grip>();
            }

            if (grip == null)
            {
                return false;
            }

            // Checks both the grip's own flag and its host's flag, so a disabled host blocks every
            // grip it holds.
            if (grip.IsInteractionDisabled || (grip.HasHost && grip.Host.IsInteractionDisabled))
            {
                return false;
            }

            // True means an attach was attempted; the result of TryAttach is not checked.
            grip.TryAttach(hand);
            return true;
        }

        public static bool IsInServer => NetworkInfo.HasServer;

        // ID -> rig binding
        public static bool TryGetPlayerRig(byte id, out RigManager rig)
        {
            rig = null;
            if (!NetworkInfo.HasServer)
            {
                return false;
            }

            NetworkPlayer player;
            if (!NetworkPlayerManager.TryGetPlayer(id, out player) || player == null || !player.HasRig)
            {
                return false;
            }

            // True only when the player reports a rig and the RigManager reference is non-null.
            rig = player.RigRefs.RigManager;
            return rig != null;
        }

        // Does the remote player also have the mod (they have sent packets recently)
        public static bool PlayerHasMod(byte id) => ModPresence.Has(id);

        // Is the object's owner us: without a server or without a Fusion entity, true
        public static bool IsOwnedLocally(Rigidbody rb)
        {
            // Offline play and bodies with no Fusion entity count as ours, so local physics logic
            // always runs for them.
            if (!NetworkInfo.HasServer || rb == null)
            {
                return true;
            }

            var mb = MarrowBody.Cache.Get(rb.gameObject);
            if (mb == null || mb.Entity == null)
            {
                return true;
            }

            NetworkEntity entity;
            if (!IMarrowEntityExtender.Cache.TryGet(mb.Entity, out entity))
            {
                return true;
            }

            return entity.IsOwner;
        }

        // Deadly bite on a player - sent through the standard player damage path
        public static void SendLethalBite(byte target, Vector3 origin, Vector3 dir, float damage)
        {
            if (!NetworkInfo.HasServer)
            {
                return;
            }

            // The normal is set to the reverse of the direction. No collider or proxy is attached,
            // so only the direction, origin and damage describe the hit.
            var atk = new Attack
            {
                damage = damage,
                attackType = AttackType.Piercing,
                origin = origin,
                direction = dir,
                normal = -dir,
                backFacing = false,
                collider = null,
                OrderInPool = 0,
                proxy = null
            };
            // Always reported as a head hit on the target's small ID.
            PlayerSender.SendPlayerDamage(target, atk, PlayerDamageReceiver.BodyPart.Head);
        }

        // Relay the bite cue to the other players
        public static void BroadcastBite(Vector3 origin, Vector3 dir)
        {
            if (!NetworkInfo.HasServer)
            {
                return;
            }

            // Unreliable, because the cue is cosmetic and a lost packet only skips one effect.
            MessageRelay.RelayModule<BiteFxMessage, BiteFxData>(
                new BiteFxData { Origin = origin, Direction = dir }, CommonMessageRoutes.UnreliableToOtherClients);
        }

        // Release a native grab in a network
        public static void ReleaseNativeGrab(Hand hand)
        {
            if (hand != null)
            {
                hand.TryDetach();
            }
        }

        // Tell a hanging human about our grip. Unreliable by default (a lost packet just lets them slip);
        // reliable only at grab start/end so they cannot miss the release.
        public static void SendPlayerGrab(byte target, bool active, Vector3 point, float strength, bool reliable)
        {
            if (!NetworkInfo.HasServer)
            {
                return;
            }

            var data = new PlayerGrabData { Active = active, Point = point, Strength = strength };
            // Routed to the single target small ID, not broadcast.
            var route = new MessageRoute(target, reliable ? NetworkChannel.Reliable : NetworkChannel.Unreliable);
            MessageRelay.RelayModule<PlayerGrabMessage, PlayerGrabData>(data, route);
        }

        // Takes Fusion authority over the object so our synced pose wins over a remote grabber
        public static void TakeOwnership(Rigidbody rb)
        {
            if (!NetworkInfo.HasServer || rb == null)
            {
                return;
            }

            var mb = MarrowBody.Cache.Get(rb.gameObject);
            if (mb == null)
            {
                return;
            }

            var entity = mb.Entity;
            if (entity == null)
            {
                return;
            }

            NetworkEntity network;
            if (!IMarrowEntityExtender.Cache.TryGet(entity, out network))
            {
                return;
            }

            // Skips the request when we already own the entity, so calling this every frame does
            // not re-request ownership.
            if (network.IsOwner)
            {
                return;
            }

            NetworkEntityManager.TakeOwnership(network);
        }
    }

    // The module: registers custom messages of the mod in the Fusion network
    public class XenoCrawlerFusionModule : Module
    {
        public override string Name => "XenoCrawler";
        public override string Author => "XenoCrawler Authors";
        public override System.Version Version => new System.Version(1, 8, 0);
        public override System.ConsoleColor Color => System.ConsoleColor.Green;

        protected override void OnModuleRegistered()
        {
            // Every peer must register the same handler types, or packets of an unregistered type
            // are not handled.
            ModuleMessageManager.RegisterHandler<CrawlStateMessage>();
            ModuleMessageManager.RegisterHandler<ServerPolicyMessage>();
            ModuleMessageManager.RegisterHandler<PlayerGrabMessage>();
            ModuleMessageManager.RegisterHandler<BiteFxMessage>();
            ModuleMessageManager.RegisterHandler<PresenceMessage>();
        }
    }
}
