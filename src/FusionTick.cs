/*
 * Drives the mod's network traffic while a Fusion server is active. Update sets the local server
 * role, relays a presence ping every few seconds, lets the host broadcast its policy flags, and
 * sends the local crawl state to the other clients. State is sent reliably on the frame that
 * attached, clinging or off-surface changes, then unreliably every SendInterval while attached.
 * Nothing is sent while detached and unchanged. FixedUpdate hands remote states to RemoteCrawlers
 * on each physics step, and Reset clears everything when the server is left or the level changes.
 */
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;

namespace XenoCrawler
{
    // Synchronization tick: in a Fusion server we send our local spider state and apply remote ones
    internal static class FusionTick
    {
        /// <summary>
        /// At 0.1 s, an attached crawler sends about ten unreliable state packets per second
        /// between the change-triggered sends.
        /// </summary>
        private const float SendInterval = 0.1f;
        private const float PolicyInterval = 2f;  // host: also resend periodically to late joiners
        private const float PresenceInterval = 3f;

        /// <summary>
        /// Counts down to zero, and starts at zero, so the first server frame sends a presence ping
        /// at once.
        /// </summary>
        private static float _presenceTimer;

        private static float _sendTimer;
        /// <summary>
        /// The values from the last send; any mismatch with the current frame forces a reliable
        /// send.
        /// </summary>
        private static bool _lastAttached;
        private static bool _lastClinging;
        private static bool _lastHanging;

        // Server policy sent as a host (re-sent on change and every PolicyInterval)
        private static float _policyTimer;
        /// <summary>
        /// False until the host has sent once, so its first frame counts as a change and goes out
        /// reliably; cleared offline so a new session sends again.
        /// </summary>
        private static bool _policySent;
        private static bool _lastPolicyCrawl, _lastPolicyPounce, _lastPolicyStealth, _lastPolicyGrab,
            _lastPolicyPlayerGrab, _lastPolicyHeadbite;
        private static ServerRule _lastPolicyStamina, _lastPolicyLight;

        public static void Update()
        {
            // No server: revert to offline and wipe presence/ghosts
            if (!NetworkInfo.HasServer)
            {
                ServerPolicy.SetRole(ServerRole.Offline);
                _policySent = false;
                ModPresence.Clear();
                _presenceTimer = 0f;
                // Runs once after leaving. Reset clears the flags and the remote entries, so this
                // branch does not repeat every frame.
                if (_lastAttached || _lastClinging || RemoteCrawlers.Count > 0)
                    Reset();
                return;
            }

            // The role is set every frame, so a switch between host and client takes effect
            // without a separate event.
            ServerPolicy.SetRole(NetworkInfo.IsHost ? ServerRole.Host : ServerRole.Client);

            // Periodic presence message
            _presenceTimer -= Time.deltaTime;
            if (_presenceTimer <= 0f)
            {
                _presenceTimer = PresenceInterval;
                MessageRelay.RelayModule<PresenceMessage, PresenceData>(new PresenceData(),
                    CommonMessageRoutes.UnreliableToOtherClients);
            }

            // Host broadcasts server policy passively
            if (NetworkInfo.IsHost)
                UpdateHostPolicy();

            var attached = SurfaceCrawler.IsAttached;
            var clinging = StealthCling.IsActive;
            _sendTimer -= Time.deltaTime;

            var hanging = SurfaceCrawler.OffSurface;
            // Transitions go reliably and end the frame, so peers cannot miss them; a detach
            // arrives as Attached false, which makes RemoteCrawlers.Receive drop and restore that
            // rig.
            if (attached != _lastAttached || clinging != _lastClinging || hanging != _lastHanging)
            {
                Send(attached, clinging, true);
                return;
            }

            // A refresh is sent only while attached; a detached player stays silent after its
            // reliable detach packet.
            if (attached && _sendTimer <= 0f)
            {
                Send(attached, clinging, false);
            }
        }

        // Send state to everyone else via Fusion
        private static void Send(bool attached, bool clinging, bool reliable)
        {
            // Gravity is scaled here, so receivers apply it as is. Skin is zero when anti-clip is
            // off, and receivers read zero as disabled.
            var data = new CrawlStateData
            {
                Attached = attached,
                Clinging = clinging,
                SurfaceUp = SurfaceCrawler.SurfaceUp,
                SurfacePoint = SurfaceCrawler.SurfacePoint,
                Gravity = CrawlSettings.SurfaceGravity.Value * SurfaceCrawler.GravityScale,
                Clearance = StealthCling.Clearance,
                Skin = CrawlSettings.LimbAntiClip.Value ? CrawlSettings.LimbSkin.Value : 0f
            };
            var route = reliable ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients;
            MessageRelay.RelayModule<CrawlStateMessage, CrawlStateData>(data, route);
            _sendTimer = SendInterval;
            _lastAttached = attached;
            _lastClinging = clinging;
            _lastHanging = SurfaceCrawler.OffSurface;
        }

        // Host: any rule change or periodic refresh resends all server-policy flags.
        // Reliable packet on change; unreliable refresh in between.
        private static void UpdateHostPolicy()
        {
            var allowCrawl = CrawlSettings.ServerAllowCrawl.Value;
            var allowPounce = CrawlSettings.ServerAllowPounce.Value;
            var allowStealth = CrawlSettings.ServerAllowNpcStealth.Value;
            var allowGrab = CrawlSettings.ServerAllowAmbushGrab.Value;
            var allowPlayerGrab = CrawlSettings.ServerAllowPlayerGrab.Value;
            var allowHeadbite = CrawlSettings.ServerAllowHeadbite.Value;
            var stamina = CrawlSettings.ServerStaminaRule.Value;
            var light = CrawlSettings.ServerLightRule.Value;

            // Example: on the first host frame _policySent is false, so changed is true and a
            // reliable packet goes out; after that, an unchanged policy is re-sent unreliably only
            // when the 2 s timer runs out.
            var changed = !_policySent
                || allowCrawl != _lastPolicyCrawl
                || allowPounce != _lastPolicyPounce
                || allowStealth != _lastPolicyStealth
                || allowGrab != _lastPolicyGrab
                || allowPlayerGrab != _lastPolicyPlayerGrab
                || allowHeadbite != _lastPolicyHeadbite
                || stamina != _lastPolicyStamina
                || light != _lastPolicyLight;

            _policyTimer -= Time.deltaTime;
            // The timer restarts after every send, so a change goes out at once and also restarts
            // the refresh period.
            if (!changed && _policyTimer > 0f)
                return;

            // The rules are cast to byte for the packet, and the client handler casts them back to
            // ServerRule.
            var data = new ServerPolicyData
            {
                AllowCrawl = allowCrawl,
                AllowPounce = allowPounce,
                AllowNpcStealth = allowStealth,
                AllowAmbushGrab = allowGrab,
                AllowPlayerGrab = allowPlayerGrab,
                AllowHeadbite = allowHeadbite,
                StaminaRule = (byte)stamina,
                LightRule = (byte)light
            };
            var route = changed ? CommonMessageRoutes.ReliableToClients : CommonMessageRoutes.UnreliableToClients;
            MessageRelay.RelayModule<ServerPolicyMessage, ServerPolicyData>(data, route);
            _policySent = true;
            _policyTimer = PolicyInterval;
            _lastPolicyCrawl = allowCrawl;
            _lastPolicyPounce = allowPounce;
            _lastPolicyStealth = allowStealth;
            _lastPolicyGrab = allowGrab;
            _lastPolicyPlayerGrab = allowPlayerGrab;
            _lastPolicyHeadbite = allowHeadbite;
            _lastPolicyStamina = stamina;
            _lastPolicyLight = light;
        }

        // Background update of remote spiders
        public static void FixedUpdate(float dt)
        {
            // Runs on the physics step, so the forces on remote rigs use the fixed dt.
            RemoteCrawlers.Apply(dt);
        }

        // Clearing states when the level changes
        public static void Reset()
        {
            _lastHanging = _lastClinging = _lastAttached = false;
            // A zero timer and cleared flags make the next attached state send at once;
            // RemoteCrawlers.Clear restores gravity on the remote rigs before dropping them.
            _sendTimer = 0f;
            RemoteCrawlers.Clear();
        }
    }
}
