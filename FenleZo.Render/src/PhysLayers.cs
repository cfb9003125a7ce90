/*
 * Sets up a self-bootstrapping physics view that Unity steps by script. PhysWorld creates itself
 * after the first scene load and persists across scenes. In Awake it resolves the dedicated
 * collision layers, switches Unity physics to script-driven stepping with its own gravity and
 * solver settings, and builds FallPhysics, RidePhysics and a PhysDirector. Each LateUpdate syncs
 * sim objects into bodies through the director, then advances physics in fixed 0.025 s steps,
 * calling PreStep before every Simulate and Fall.PostStep once afterwards. PhysPool recycles
 * PhysActor slots by deactivating them, and PhysMeshes supplies the cached primitive meshes for
 * proxy renderers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>전용 물리 레이어 해석. 이름으로 찾은 세 전용 레이어가 모두 있으면 다른 레이어와의
    /// 충돌을 끄고 전용 레이어 사이의 충돌 매트릭스만 설정한다.</summary>
    public static class PhysLayers
    {
        /// <summary>
        /// All three names must exist in the project's layer settings. LayerMask.NameToLayer
        /// returns -1 for an unknown name.
        /// </summary>
        public const string PROP_NAME = "RFPhysProp";
        public const string GROUND_NAME = "RFPhysGround";
        public const string RIDE_NAME = "RFPhysRide";

        /// <summary>
        /// Makes Apply one-shot. Later calls keep the first result, including the fallback result.
        /// </summary>
        static bool _applied;
        /// <summary>전용 레이어가 실제로 잡혔는지 — false면 전부 0(Default)로 폴백하고 매트릭스를 건드리지 않는다.</summary>
        public static bool Isolated { get; private set; }
        /// <summary>
        /// These stay at -1 until Apply runs. Afterwards each holds either a real layer index or 0.
        /// </summary>
        public static int Prop { get; private set; } = -1;
        public static int Ground { get; private set; } = -1;
        public static int Ride { get; private set; } = -1;

        public static void Apply()
        {
            if (_applied) return;
            _applied = true;
            Prop = LayerMask.NameToLayer(PROP_NAME);
            Ground = LayerMask.NameToLayer(GROUND_NAME);
            Ride = LayerMask.NameToLayer(RIDE_NAME);
            // Isolation needs all three layers. If even one is missing, all three collapse to
            // layer 0.
            Isolated = Prop >= 0 && Ground >= 0 && Ride >= 0;
            if (!Isolated)
            {
                // 전용 레이어가 없다 — 세 레이어를 전부 Default로 돌리고 매트릭스는 손대지 않는다.
                Debug.LogWarning("[PhysLayers] 전용 레이어가 없어 Default(0)로 폴백한다 — 충돌 매트릭스 격리 없음. PhysicsSetup.SetupAll 을 1회 실행할 것.");
                Prop = Ground = Ride = 0;
                return;
            }
            // Covers all 32 Unity layers. Every other layer is set to ignore each dedicated layer,
            // so these bodies never touch ordinary scene colliders. Pairs among the dedicated
            // layers are skipped here and set below.
            for (int k = 0; k < 32; k++)
            {
                if (k == Prop || k == Ground || k == Ride) continue;
                Physics.IgnoreLayerCollision(Prop, k, true);
                Physics.IgnoreLayerCollision(Ground, k, true);
                Physics.IgnoreLayerCollision(Ride, k, true);
            }
            // 전용 레이어 사이: Prop은 셋 모두와, Ride는 Ground와 충돌한다; Ground끼리와 Ride끼리는 무시.
            Physics.IgnoreLayerCollision(Prop, Prop, false); // 명시(기본과 동일, 의도 표식)
            Physics.IgnoreLayerCollision(Prop, Ground, false);
            Physics.IgnoreLayerCollision(Prop, Ride, false);
            Physics.IgnoreLayerCollision(Ride, Ground, false);
            Physics.IgnoreLayerCollision(Ground, Ground, true);
            Physics.IgnoreLayerCollision(Ride, Ride, true);
        }
    }

    /// <summary>프록시용 엔진 기본 메시(Cube/Cylinder/Sphere) 캐시.</summary>
    public static class PhysMeshes
    {
        static Mesh _cube, _cylinder, _sphere;

        /// <summary>
        /// Lazy getters. Unity's overloaded null check also treats a destroyed mesh as null, so
        /// such a mesh would be rebuilt on the next access.
        /// </summary>
        public static Mesh Cube { get { return _cube != null ? _cube : (_cube = Steal(PrimitiveType.Cube)); } }
        public static Mesh Cylinder { get { return _cylinder != null ? _cylinder : (_cylinder = Steal(PrimitiveType.Cylinder)); } }
        public static Mesh Sphere { get { return _sphere != null ? _sphere : (_sphere = Steal(PrimitiveType.Sphere)); } }

        // 임시 프리미티브를 만들어 Mesh만 떼어내고 곧바로 Destroy — 씬에 남지 않게.
        static Mesh Steal(PrimitiveType t)
        {
            // The shared mesh is the engine's built-in primitive asset, so it outlives the
            // temporary GameObject. Destroy is deferred to the end of the frame.
            var go = GameObject.CreatePrimitive(t);
            Mesh m = go.GetComponent<MeshFilter>().sharedMesh;
            GameObject.Destroy(go);
            return m;
        }
    }

    /// <summary>물리 풀의 한 칸 — 게임오브젝트 + BoxCollider + Rigidbody(+ConfigurableJoint) + MeshFilter/MeshRenderer(프록시, 조건부).</summary>
    public sealed class PhysActor
    {
        public GameObject Go;
        public Transform Tr;
        public Rigidbody Rb;
        public BoxCollider Box;
        public MeshFilter ProxyMf;
        public MeshRenderer ProxyMr;
        public Transform ProxyTr;
        public ConfigurableJoint Joint;
    }

    /// <summary>물리 뷰 전용 객체 풀 — 필요할 때 만들고, 반납 시 SetActive(false)로 숨긴다.
    /// 키네마틱이 아닌 Rigidbody는 꺼낼 때와 반납할 때 선형/각속도를 비운다.</summary>
    public sealed class PhysPool
    {
        /// <summary>
        /// Last-released slots are reused first. Created counts every slot ever built and is never
        /// decremented.
        /// </summary>
        readonly Stack<PhysActor> _free = new Stack<PhysActor>();
        public int Created { get; private set; }
        readonly Transform _parent;
        readonly string _name;
        readonly int _layer;
        readonly bool _kinematic;
        readonly bool _proxy;
        readonly bool _withJoint;
        readonly Material _proxyMat;

        public PhysPool(Transform parent, string name, int layer, bool kinematic, bool proxy, Material proxyMat, bool withJoint = false)
        {
            _parent = parent; _name = name; _layer = layer; _kinematic = kinematic; _proxy = proxy; _proxyMat = proxyMat; _withJoint = withJoint;
        }

        public PhysActor Acquire()
        {
            // Position and rotation are not reset here, so the caller must place the actor after
            // acquiring it.
            PhysActor a = _free.Count > 0 ? _free.Pop() : Create();
            a.Go.SetActive(true);
            if (!_kinematic)
            {
                a.Rb.linearVelocity = Vector3.zero;
                a.Rb.angularVelocity = Vector3.zero;
                // Clearing velocity and waking the body stops a reused dynamic body from
                // inheriting old motion or staying asleep.
                a.Rb.WakeUp();
            }
            return a;
        }

        public void Release(PhysActor a)
        {
            if (a == null) return;
            if (!_kinematic)
            {
                a.Rb.linearVelocity = Vector3.zero;
                a.Rb.angularVelocity = Vector3.zero;
            }
            a.Go.SetActive(false);
            _free.Push(a);
        }

        PhysActor Create()
        {
            Created++;
            var go = new GameObject(_name);
            // Sets the layer so the PhysLayers collision matrix governs the new body. Parenting
            // with worldPositionStays false keeps its local transform at identity.
            go.layer = _layer;
            go.transform.SetParent(_parent, false);
            var a = new PhysActor { Go = go, Tr = go.transform };
            a.Box = go.AddComponent<BoxCollider>();
            a.Rb = go.AddComponent<Rigidbody>();
            a.Rb.isKinematic = _kinematic;
            // Kinematic slots never use gravity.
            a.Rb.useGravity = !_kinematic;
            a.Rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            a.Rb.interpolation = RigidbodyInterpolation.None;
            // Caps spin at 18 rad/s.
            a.Rb.maxAngularVelocity = 18f;
            a.Rb.sleepThreshold = PhysWorld.SLEEP_THRESHOLD;
            if (_withJoint)
            {
                a.Joint = go.AddComponent<ConfigurableJoint>();
                // With connectedBody null the joint anchors to the world. Auto-configuration is
                // off, so the caller's connected anchor is used as set.
                a.Joint.autoConfigureConnectedAnchor = false;
                a.Joint.connectedBody = null; // 월드 고정핀
            }
            if (_proxy)
            {
                // The proxy child sits on the same layer as its parent. It casts shadows but does
                // not receive them.
                var go2 = new GameObject("Proxy");
                go2.layer = _layer;
                go2.transform.SetParent(go.transform, false);
                a.ProxyTr = go2.transform;
                a.ProxyMf = go2.AddComponent<MeshFilter>();
                a.ProxyMr = go2.AddComponent<MeshRenderer>();
                a.ProxyMr.sharedMaterial = _proxyMat;
                a.ProxyMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                a.ProxyMr.receiveShadows = false;
            }
            // New slots start inactive. Only Acquire activates them.
            a.Go.SetActive(false);
            return a;
        }
    }

    /// <summary>물리 뷰의 단일 진입점 — 런타임 부트스트랩으로 생성되어 DontDestroyOnLoad로 유지되며,
    /// LateUpdate에서 낙하/굴림/드롭/시체(FallPhysics)와 라이드(RidePhysics)를 고정 스텝으로 직접 시뮬한다.</summary>
    [DefaultExecutionOrder(600)]
    [DisallowMultipleComponent]
    public sealed class PhysWorld : MonoBehaviour
    {
        public const float FIXED_DT = 0.025f; // 40Hz
        /// <summary>
        /// With 0.025 s steps, three steps advance at most 0.075 s of physics per frame.
        /// </summary>
        public const int MAX_STEPS_PER_FRAME = 3; // 0.075s/프레임 캡
        public const float GRAVITY_Y = -22f; // 에셋 기본 -9.81은 아케이드 낙하에 둔하다
        public const float SLEEP_THRESHOLD = 0.06f;
        public const int MAX_ACTIVE_BODIES = 24;
        /// <summary>
        /// PhysDirector compares squared distances against 34² = 1156.
        /// </summary>
        public const float SPAWN_RADIUS = 34f;

        public static PhysWorld I { get; private set; }
        public FallPhysics Fall { get; private set; }
        public RidePhysics Ride { get; private set; }
        /// <summary>
        /// Counts falling bodies plus one for an active ride. When the count is zero, LateUpdate
        /// runs no steps.
        /// </summary>
        public int ActiveBodies => (Fall != null ? Fall.ActiveCount : 0) + (Ride != null && Ride.Active ? 1 : 0);
        public long StepCount { get; private set; }

        PhysDirector _director;
        float _accum;
        SimulationMode _prevMode;
        bool _prevAutoSync;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (I != null) return;
            var go = new GameObject("PhysWorld (FenleZo)");
            DontDestroyOnLoad(go);
            go.AddComponent<PhysWorld>();
        }

        void Awake()
        {
            // A duplicate component destroys its own GameObject and leaves the existing instance
            // as is.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            PhysLayers.Apply();
            ApplyRuntimeSettings();
            Fall = new FallPhysics(transform);
            Ride = new RidePhysics(transform);
            _director = new PhysDirector(Fall);
            // Registers Ride as the sim's ride provider. OnDestroy clears the registration only if
            // it still points at this Ride.
            Sim.Sim.RideProvider = Ride;
        }

        void OnDestroy()
        {
            if (I != this) return;
            I = null;
            if (Sim.Sim.RideProvider == Ride) Sim.Sim.RideProvider = null;
            Ride?.Release();
            Physics.simulationMode = _prevMode;
            Physics.autoSyncTransforms = _prevAutoSync;
        }

        void ApplyRuntimeSettings()
        {
            // Saves the previous mode and auto-sync flag first, so OnDestroy can restore exactly
            // these two settings.
            _prevMode = Physics.simulationMode;
            _prevAutoSync = Physics.autoSyncTransforms;
            Physics.autoSyncTransforms = false;
            // In Script mode Unity no longer steps physics on its own. Bodies move only through
            // Physics.Simulate in LateUpdate.
            Physics.simulationMode = SimulationMode.Script;
            Physics.gravity = new Vector3(0f, GRAVITY_Y, 0f);
            Time.fixedDeltaTime = FIXED_DT;
            Physics.defaultSolverIterations = 4; // Unity 기본 6 → 4
            Physics.defaultSolverVelocityIterations = 1;
            Physics.sleepThreshold = SLEEP_THRESHOLD;
            Physics.bounceThreshold = 2f;
            Physics.defaultContactOffset = 0.01f;
            Physics.reuseCollisionCallbacks = true;
            Physics.queriesHitTriggers = false;
            Physics.queriesHitBackfaces = false;
        }

        // Time.unscaledDeltaTime을 누적해 FIXED_DT 고정 스텝으로 프레임당 최대 MAX_STEPS_PER_FRAME번 시뮬한다 —
        // 상한에 닿으면 남은 누적분은 버린다.
        void LateUpdate()
        {
            GameRoot gr = GameRoot.I;
            if (gr == null || !gr.Ready) return;

            _director.Sync(gr);

            // Resetting the accumulator while nothing is simulated stops a later spawn from
            // triggering a catch-up burst of steps.
            if (ActiveBodies <= 0) { _accum = 0f; return; }

            // Uses unscaled time, so Time.timeScale does not slow or pause these bodies.
            _accum += Time.unscaledDeltaTime;
            int steps = 0;
            // Example: 0.01 s carried over plus a 0.06 s frame gives 0.07 s, which runs two steps
            // and leaves 0.02 s. A 0.2 s frame runs three steps, and the 0.125 s remainder is
            // dropped below.
            while (_accum >= FIXED_DT && steps < MAX_STEPS_PER_FRAME)
            {
                Fall.PreStep(gr.WorldSeed, FIXED_DT);
                Ride.PreStep(gr.WorldSeed, FIXED_DT);
                Physics.Simulate(FIXED_DT);
                StepCount++;
                _accum -= FIXED_DT;
                steps++;
            }
            // Any frame that reaches three steps drops the whole remainder, even one smaller than
            // FIXED_DT.
            if (steps >= MAX_STEPS_PER_FRAME) _accum = 0f;
            // PostStep runs once per frame with the frame's delta, and only if at least one step
            // ran.
            if (steps > 0) Fall.PostStep(gr.Sim, Time.unscaledDeltaTime);
        }

        // 프록시(무채색 큐브/원기둥) 표시 여부 — 기본 켜짐.
        public static bool ProxyVisuals = true;
        // 시체 프록시 표시 여부 — 기본 꺼짐.
        public static bool CorpseProxyVisuals = false;
        // 뷰 전용 드롭 낙하 켜기/끄기 — 기본 켜짐.
        public static bool DropPhysics = true;
        // 드롭 프록시 표시 여부 — 기본 꺼짐.
        public static bool DropProxyVisuals = false;
    }
}
