/*
 * Finds Grip.OnGrabConfirm(Hand, bool) and Hand.DetachObject() by reflection on first use, then
 * calls them to attach or release a hand. Look runs only once, so a failed lookup leaves the
 * method null. After that, TryAttach returns false and TryDetach does nothing. Exceptions during
 * lookup or invocation are logged rather than thrown.
 */
using System.Reflection;
using UnityEngine;
using Il2CppSLZ.Marrow;
using HarmonyLib;

namespace XenoCrawler
{
    /// <summary>
    /// Reflection-based grab attach and release for single-player sessions.
    /// </summary>
    internal static class OfflineGrab
    {
        private static bool _looked;
        private static MethodInfo _confirm;
        private static MethodInfo _detach;

        private static void Look()
        {
            if (_looked) return;
            // The flag is set before the lookup, so a failed lookup is not retried.
            _looked = true;
            try
            {
                _confirm = typeof(Grip).GetMethod("OnGrabConfirm",
                    new System.Type[] { typeof(Hand), typeof(bool) });
                _detach = typeof(Hand).GetMethod("DetachObject",
                    System.Type.EmptyTypes);
            }
            catch (System.Exception e)
            {
                Main.Log.Warning($"Offline grab lookup failed: {e.Message}");
            }
            if (_confirm == null)
                Main.Log.Warning("Grip.OnGrabConfirm not found - single-player grabs use a soft hold instead.");
            if (_detach == null)
                Main.Log.Msg("Hand.DetachObject not found - letting go of the grip still releases normally.");
        }

        public static bool TryAttach(Hand hand, Collider col)
        {
            if (hand == null || col == null) return false;
            Look();
            if (_confirm == null) return false;
            try
            {
                // The Grip may sit on the collider itself or on any of its ancestors.
                var grip = col.GetComponentInParent<Grip>();
                if (grip == null) return false;
                // True means only that the call did not throw; the second argument is passed as
                // false.
                _confirm.Invoke(grip, new object[] { hand, false });
                return true;
            }
            catch (System.Exception e)
            {
                Main.Log.Warning($"Offline grab failed: {e.Message}");
                return false;
            }
        }

        public static void TryDetach(Hand hand)
        {
            if (hand == null) return;
            Look();
            if (_detach == null) return;
            try { _detach.Invoke(hand, null); }
            catch (System.Exception e)
            {
                Main.Log.Warning($"Offline release failed: {e.Message}");
            }
        }
    }
}
