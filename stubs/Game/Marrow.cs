// Stand-in for the game's Marrow SDK: rigs, controllers, hands, grips, NPC brains and attacks.
// Members are only the ones the mod and the host call; the host builds these objects and fills their fields.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>Looks up the component of type T on a GameObject (null when there is none).</summary>
    public class ComponentCache<T> where T : Component
    {
        public T Get(GameObject go) => go == null ? null : go.GetComponent<T>();
    }

    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public OpenControllerRig ControllerRig;
    }

    public class Torso : MonoBehaviour
    {
        public Rigidbody rbPelvis;
    }

    public class PhysGrounder : MonoBehaviour
    {
        public bool isGrounded;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Rigidbody[] selfRbs;
        public Torso torso;
        public Rigidbody rbKnee;
        public Rigidbody _feetRb;
        public Hand m_handLf;
        public Hand m_handRt;
        public Transform m_head;
        public Transform m_pelvis;
        public GameObject feet;
        public PhysGrounder physG;
        public bool ballLocoEnabled;
    }

    public class OpenControllerRig : MonoBehaviour
    {
        public RigManager manager;
        public GameObject vrRoot;
        public Transform m_head;
        public Transform headset;

        /// <summary>Does nothing itself; the mod's Harmony prefix and postfix run around it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEarlyUpdate()
        {
        }
    }

    public class BaseController : MonoBehaviour
    {
    }

    public class OpenController : BaseController
    {
        public OpenControllerRig contRig;

        // Raw device inputs, set by the host.
        public Vector2 DeviceStick;
        public bool DeviceA;
        public bool DeviceB;
        public bool DeviceStickClick;
        public bool DeviceTrigger;
        public float DeviceGrip;

        // What the game sees, written by OnUpdate (and possibly changed by the mod's postfix).
        public Vector2 _thumbstickAxis;
        public bool _aButton, _aButtonDown, _aButtonUp;
        public bool _bButton, _bButtonDown, _bButtonUp;
        public bool _thumbstick, _thumbstickDown, _thumbstickUp;
        public bool _primaryInteractionButton;
        public float _solvedGrip;

        private bool _lastA, _lastB, _lastStick;

        /// <summary>Copies the device inputs into the solved fields, with press and release edges.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnUpdate()
        {
            _thumbstickAxis = DeviceStick;
            _aButton = DeviceA;
            _aButtonDown = DeviceA && !_lastA;
            _aButtonUp = !DeviceA && _lastA;
            _bButton = DeviceB;
            _bButtonDown = DeviceB && !_lastB;
            _bButtonUp = !DeviceB && _lastB;
            _thumbstick = DeviceStickClick;
            _thumbstickDown = DeviceStickClick && !_lastStick;
            _thumbstickUp = !DeviceStickClick && _lastStick;
            _primaryInteractionButton = DeviceTrigger;
            _solvedGrip = DeviceGrip;
            _lastA = DeviceA;
            _lastB = DeviceB;
            _lastStick = DeviceStickClick;
        }
    }

    public class Hand : MonoBehaviour
    {
        public BaseController Controller;

        /// <summary>What this hand holds (null when empty).</summary>
        public GameObject AttachedObject { get; private set; }

        public void AttachObject(GameObject go) => AttachedObject = go;

        public void DetachObject() => AttachedObject = null;

        public void TryDetach() => DetachObject();
    }

    /// <summary>The object a grip belongs to; disabling it blocks every grip it holds.</summary>
    public class GripHost : MonoBehaviour
    {
        public bool IsInteractionDisabled;
    }

    public class Grip : MonoBehaviour
    {
        public static readonly ComponentCache<Grip> Cache = new();

        public bool IsInteractionDisabled;
        public GripHost Host;
        public bool HasHost => Host != null;

        /// <summary>The hand takes hold of this grip's object.</summary>
        public void OnGrabConfirm(Hand hand, bool isInstant)
        {
            if (hand != null) hand.AttachObject(gameObject);
        }

        public void TryAttach(Hand hand) => OnGrabConfirm(hand, false);
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
        /// <summary>Read by the host, which makes a dead NPC go limp.</summary>
        public bool IsDead { get; private set; }

        public void Kill() => IsDead = true;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour
    {
    }

    public class MarrowBody : MonoBehaviour
    {
        public static readonly ComponentCache<MarrowBody> Cache = new();

        public MarrowEntity Entity;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType
    {
        Piercing,
    }

    public class Attack
    {
        public float damage;
        public AttackType attackType;
        public Vector3 origin;
        public Vector3 direction;
        public Vector3 normal;
        public bool backFacing;
        public Collider collider;
        public int OrderInPool;
        public object proxy;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class PlayerDamageReceiver
    {
        public enum BodyPart
        {
            Head,
        }
    }
}
