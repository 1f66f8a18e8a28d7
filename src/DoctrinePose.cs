/*
 * Layers procedural bone poses on top of the animator for one character model, in two modes. In
 * play, Play or Begin starts a timed gesture. LateUpdate then bends arms with a two-bone solver,
 * adds rotation offsets, sways the cape and grows the scepter petals. In DisplayOnly mode it
 * instead runs a scripted entrance driven by unscaled time: the model fades in, turns to face
 * front, casts, then seats the staff with both palms. Every bone it rotates is recorded through
 * Remember and noted again at the end of LateUpdate. The next Update puts back the bones the
 * animator has not already overwritten, so offsets never pile up across frames.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DoctrineMod
{
    /// <summary>
    /// The order value makes this script's LateUpdate run after scripts with the default order of
    /// zero.
    /// </summary>
    [DefaultExecutionOrder(150)]
    public sealed class DoctrinePose : MonoBehaviour
    {
        /// <summary>
        /// When set, Start creates the entrance state and LateUpdate runs only DisplayPose,
        /// skipping gestures, petals and the health check.
        /// </summary>
        [SerializeField] internal bool DisplayOnly;
        /// <summary>
        /// Index-aligned with original and applied: entry i of each list describes the same bone.
        /// All three are filled by Remember and cleared together in Update.
        /// </summary>
        readonly List<Transform> modified = new List<Transform>();
        readonly List<Quaternion> original = new List<Quaternion>();
        readonly List<Quaternion> applied = new List<Quaternion>();
        /// <summary>
        /// Local rotations of the two grip bones taken at Start, used as the reference that
        /// NaturalPalm is measured against.
        /// </summary>
        Quaternion rightPalmBind, leftPalmBind;
        /// <summary>
        /// Hand local positions at Start. PlacePalm can move a hand's position, so Update resets
        /// hands to these in display mode.
        /// </summary>
        Vector3 rightHandRest, leftHandRest;
        /// <summary>
        /// Slows entrance age between 1.75 s and 3.6 s to about two thirds speed, and keeps the
        /// curve continuous. For example, 3.6 maps to 1.75 + 1.85 × 0.6757 = 3.0, which equals 3.6
        /// − 0.6. An age of 2.675 gives 2.375.
        /// </summary>
        float EntrancePoseTime { get { float t = EntranceAge; return t <= 1.75f ? t : t < 3.6f ? 1.75f + (t - 1.75f) * 0.6756757f : t - 0.6f; } }
        /// <summary>
        /// Measured in unscaled time from displayStart, so the entrance keeps running when the time
        /// scale changes. It is clamped to zero.
        /// </summary>
        public float EntranceAge { get { return Mathf.Max(0f, Time.unscaledTime - displayStart); } }
        Transform staffGrip, leftGrip;
        MaterialPropertyBlock revealBlock;
        Vector3 staffRest;
        bool staffStruck;
        Transform capeMid, capeHem;
        Quaternion capeMidBase, capeHemBase;
        float capeBend, capeTurn, lastCapeYaw;
        bool capeYawReady;
        Transform capeL, capeR;
        Quaternion capeLeftBase, capeRightBase;
        Quaternion displayRotation;
        Vector3 displayPosition, displayScale;
        float displayStart;
        bool displayInitialized;
        CharacterModel model;
        Transform upperR, foreR, handR, upperL, foreL, handL, chest, head,
            thighL, thighR, calfL, calfR, tip;
        Transform[] petals;
        DoctrineGesture gesture = DoctrineGesture.None;
        float age, duration, infuseWeight, ghostTimer;
        Vector3 aim;
        bool releasedDrones;

        public static void Play(CharacterBody body, DoctrineGesture gesture, float duration, Vector3 aim)
        {
            // Nothing happens on a headless server or when the body has no model. The gesture is
            // dropped silently if the model has no DoctrinePose.
            if (Application.isBatchMode || !body || !body.modelLocator || !body.modelLocator.modelTransform)
                return;
            DoctrinePose pose = body.modelLocator.modelTransform.GetComponent<DoctrinePose>();
            if (pose) pose.Begin(gesture, duration, aim);
        }

        /// <summary>
        /// Ends only a Momentum gesture, so a different gesture that has taken over is left
        /// running.
        /// </summary>
        internal static void EndMomentum(CharacterBody body)
        {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform)
                return;
            DoctrinePose pose = body.modelLocator.modelTransform.GetComponent<DoctrinePose>();
            if (pose && pose.gesture == DoctrineGesture.Momentum)
                pose.gesture = DoctrineGesture.None;
        }

        void Begin(DoctrineGesture next, float time, Vector3 forward)
        {
            gesture = next;
            duration = time;
            age = 0f;
            // A near-zero aim vector falls back to the model's forward, so the normalized
            // direction is always usable.
            aim = forward.sqrMagnitude > 0.01f
                ? forward.normalized
                : transform.forward;
            ghostTimer = 0f;
            releasedDrones = false;

            Animator animator = GetComponent<Animator>();
            int layer = animator ? animator.GetLayerIndex("Gesture, Additive") : -1;
            string stateName = next == DoctrineGesture.Ultimate
                ? "FireFMJ"
                : next == DoctrineGesture.Deploy
                    ? "ThrowGrenade"
                    : "FirePistol, Right";
            int state = Animator.StringToHash(stateName);
            // Momentum plays no animator clip. The crossfade for the other gestures is skipped
            // when the layer or state does not exist on this controller.
            if (next != DoctrineGesture.Momentum && animator && layer >= 0 && animator.HasState(layer, state))
                animator.CrossFadeInFixedTime(state, 0.06f, layer);

            if (next == DoctrineGesture.Ultimate && model && model.body)
                DoctrineVFX.Burst(model.body.corePosition, 1.3f, DoctrineVFX.Gold);
        }

        /// <summary>
        /// Linear search over the active hierarchy, including this object. It returns the first
        /// transform with that exact name, or null. It allocates on each call, and the code calls
        /// it from Start.
        /// </summary>
        Transform Bone(string name)
        {
            foreach (Transform transform in GetComponentsInChildren<Transform>())
                if (transform.name == name) return transform;
            return null;
        }

        void Start()
        {
            // On a headless build the component turns itself off, so none of the pose, cape or
            // petal code ever runs there.
            if (Application.isBatchMode)
            {
                enabled = false;
                return;
            }
            model = GetComponent<CharacterModel>();
            upperR = Bone("upper_arm.r"); foreR = Bone("lower_arm.r"); handR = Bone("hand.r");
            upperL = Bone("upper_arm.l"); foreL = Bone("lower_arm.l"); handL = Bone("hand.l");
            chest = Bone("chest"); head = Bone("head");
            thighL = Bone("thigh.l"); thighR = Bone("thigh.r");
            calfL = Bone("calf.l"); calfR = Bone("calf.r");
            tip = Bone("DoctrineScepterTip");
            capeMid = Bone("DoctrineCapeMid"); capeHem = Bone("DoctrineCapeHem");
            // Cape and palm base rotations are captured before any posing, because later code
            // composes offsets on top of these values.
            if (capeMid) capeMidBase = capeMid.localRotation;
            if (capeHem) capeHemBase = capeHem.localRotation;
            capeL = Bone("DoctrineCapeL"); capeR = Bone("DoctrineCapeR");
            if (capeL) capeLeftBase = capeL.localRotation;
            if (capeR) capeRightBase = capeR.localRotation;
            if (handR) rightHandRest = handR.localPosition;
            if (handL) leftHandRest = handL.localPosition;
            staffGrip = Bone("DoctrineStaffGrip"); leftGrip = Bone("DoctrineLeftGrip");
            if (staffGrip) rightPalmBind = staffGrip.localRotation;
            if (leftGrip) leftPalmBind = leftGrip.localRotation;
            if (DisplayOnly)
            {
                revealBlock = new MaterialPropertyBlock();
                gameObject.AddComponent<EntranceMist>().pose = this;
                Transform foot = Bone("foot.l");
                // Puts the staff rest point 0.86 above a floor taken as 0.08 below the left foot,
                // in model-local space. Without a foot bone the floor is zero.
                float floor = foot ? transform.InverseTransformPoint(foot.position).y - 0.08f : 0f;
                staffRest = new Vector3(0f, floor + 0.86f, 0.3f);
                displayPosition = transform.localPosition; displayRotation = transform.localRotation;
                displayScale = transform.localScale;
                // Setting displayInitialized here lets OnEnable restart the entrance on later
                // enables without replaying the sound on the first one.
                displayInitialized = true; displayStart = Time.unscaledTime;
                WeaponAudio.PlayEntrance(this);
            }

            if (tip)
            {
                petals = new Transform[3];
                // Three collider-less cubes are parented to the scepter tip. LateUpdate spreads
                // them according to infuseWeight.
                for (int i = 0; i < 3; i++)
                {
                    GameObject petal = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Destroy(petal.GetComponent<Collider>());
                    petal.name = "DoctrineOpeningScepterPetal";
                    petal.transform.SetParent(tip, false);
                    petal.transform.localScale = new Vector3(0.02f, 0.12f, 0.025f);
                    petal.GetComponent<Renderer>().sharedMaterial = Art.EnergyMaterial(new Color(0.75f, 0.42f, 0.1f));
                    petals[i] = petal.transform;
                }
            }
        }

        void Update()
        {
            // PlacePalm's last step can shift hand positions, so they are reset before the
            // animator samples again.
            if (DisplayOnly)
            {
                if (handR) handR.localPosition = rightHandRest;
                if (handL) handL.localPosition = leftHandRest;
            }
            // Restore only bones that still hold the rotation applied last frame,
            // i.e. those the animator has not overwritten since.
            for (int i = 0; i < modified.Count; i++)
                if (modified[i] && Quaternion.Angle(modified[i].localRotation, applied[i]) < 0.01f)
                    modified[i].localRotation = original[i];
            // Clearing here means each frame's first Remember records a fresh original after the
            // restore.
            modified.Clear();
            original.Clear();
            applied.Clear();
        }

        /// <summary>
        /// Only the first call per frame records a bone, so original keeps the pre-pose rotation
        /// even when a bone is changed several times. applied starts equal to it and is overwritten
        /// at the end of LateUpdate.
        /// </summary>
        void Remember(Transform bone)
        {
            if (!bone || modified.Contains(bone)) return;
            modified.Add(bone);
            original.Add(bone.localRotation);
            applied.Add(bone.localRotation);
        }

        /// <summary>
        /// Post-multiplies a slerped share of the offset onto the current local rotation. A weight
        /// of 0 leaves the bone unchanged and 1 applies the full offset.
        /// </summary>
        void Add(Transform bone, Quaternion offset, float weight)
        {
            if (!bone) return;
            Remember(bone);
            bone.localRotation = bone.localRotation * Quaternion.Slerp(Quaternion.identity, offset, weight);
        }

        /// <summary>
        /// Two-bone solver that places the elbow with the law of cosines. The upper arm and forearm
        /// are recorded but the hand is not, so hand rotations need their own Remember.
        /// </summary>
        void Reach(Transform upper, Transform fore, Transform hand,
            Vector3 point, Vector3 elbowDirection, float weight)
        {
            if (!upper || !fore || !hand) return;
            Remember(upper);
            Remember(fore);

            float a = Vector3.Distance(upper.position, fore.position);
            float b = Vector3.Distance(fore.position, hand.position);
            Vector3 toPoint = point - upper.position;
            // Clamps the target distance to just under full extension, which keeps the square root
            // real. The 0.05 floor prevents a divide by zero.
            float distance = Mathf.Clamp(toPoint.magnitude, 0.05f, Mathf.Max(0.06f, a + b - 0.015f));
            Vector3 axis = toPoint.normalized;
            Vector3 side = Vector3.ProjectOnPlane(elbowDirection, axis).normalized;
            // If the pole direction lies along the shoulder-to-target axis, the model's right is
            // used to choose the bend plane.
            if (side.sqrMagnitude < 0.01f)
                side = Vector3.ProjectOnPlane(transform.right, axis).normalized;

            // Gives the elbow's distance along the axis and its offset from it. With a = b = 0.3
            // and distance 0.4, along = 0.16 / 0.8 = 0.2 and outward = √(0.09 − 0.04) ≈ 0.224.
            float along = (a * a - b * b + distance * distance) / (2f * distance);
            float outward = Mathf.Sqrt(Mathf.Max(0f, a * a - along * along));
            Vector3 elbow = upper.position + axis * along + side * outward;

            // The upper arm is rotated first, which moves fore.position. The forearm step then
            // reads the updated positions, so these two steps must stay in this order.
            Quaternion upperRot = Quaternion.FromToRotation(
                fore.position - upper.position, elbow - upper.position) * upper.rotation;
            upper.rotation = Quaternion.Slerp(upper.rotation, upperRot, weight);
            Quaternion foreRot = Quaternion.FromToRotation(
                hand.position - fore.position, point - fore.position) * fore.rotation;
            fore.rotation = Quaternion.Slerp(fore.rotation, foreRot, weight);
        }

        void LateUpdate()
        {
            // Runs only after Start has found a CharacterModel.
            if (!model)
                return;
            if (DisplayOnly)
            {
                DisplayPose();
                // Records the final rotations so the next Update can tell which bones the animator
                // left untouched.
                for (int i = 0; i < modified.Count; i++)
                    if (modified[i]) applied[i] = modified[i].localRotation;
                return;
            }
            // Idle cape sway keeps running while dead. The arm and gesture posing below stops.
            CapePose(0.04f + Mathf.Sin(Time.time * 2f) * 0.025f);
            if (!model.body || !model.body.healthComponent.alive)
                return;

            CharacterBody body = model.body;
            // Moves 6 units per second, so the petals open or close fully in about 0.17 s.
            infuseWeight = Mathf.MoveTowards(infuseWeight,
                DoctrineVFX.InfuseVisible(body) ? 1f : 0f, Time.deltaTime * 6f);
            if (petals != null)
                for (int i = 0; i < 3; i++)
                {
                    float degrees = i * 120f;
                    float radians = degrees * Mathf.Deg2Rad;
                    // Petals sit 120° apart on a ring whose radius grows from 0.045 to 0.1 and
                    // tilt up to 40° as the infusion shows.
                    petals[i].localPosition = new Vector3(
                        Mathf.Cos(radians), 0f, Mathf.Sin(radians))
                        * (0.045f + infuseWeight * 0.055f);
                    petals[i].localRotation = Quaternion.Euler(
                        infuseWeight * 40f, degrees, 0f);
                }

            Vector3 shoulder = chest ? chest.position : body.corePosition;
            Vector3 restHandTarget = shoulder
                - transform.up * 0.39f
                - transform.right * 0.23f
                + transform.forward * 0.19f;
            // The left hand is posed at its rest spot every frame, before any gesture. Deploy,
            // Ultimate and Momentum then blend it toward their own targets.
            Reach(upperL, foreL, handL, restHandTarget,
                (-transform.up - transform.right + transform.forward * 0.25f), 1f);
            if (handL && leftGrip)
            {
                Remember(handL);
                handL.rotation = NaturalPalm(foreL, handL) * Quaternion.Inverse(leftPalmBind);
            }

            // With no gesture, the right arm is held at 72% weight toward a rest point with a
            // small forward bob. The method returns early, so it must sync applied itself.
            if (gesture == DoctrineGesture.None)
            {
                Vector3 rest = chest ? chest.position : body.corePosition;
                Vector3 restAim = transform.forward;
                Vector3 restSide = transform.right;
                Vector3 restUp = transform.up;
                Vector3 handCarry = restAim * (0.15f
                    + Mathf.Sin(Time.time * 2.2f) * 0.025f);
                Reach(upperR, foreR, handR, rest
                    - restUp * 0.32f + restSide * 0.24f + handCarry,
                    (-restUp + restSide), 0.72f);
                for (int i = 0; i < modified.Count; i++)
                    if (modified[i]) applied[i] = modified[i].localRotation;
                return;
            }

            age += Time.deltaTime;
            // Fades in over 0.13 s and out over the last 0.18 s. For duration 0.5 at age 0.4,
            // progress = 1 and fade = 0.1 / 0.18 ≈ 0.56, so the weight is 0.56.
            float progress = Mathf.Clamp01(age / 0.13f);
            float fade = Mathf.Clamp01((duration - age) / 0.18f);
            float weight = Mathf.Min(progress, fade);
            Vector3 core = chest ? chest.position : body.corePosition;
            Vector3 up = transform.up;
            Vector3 side = transform.right;
            Vector3 direction = aim;

            if (gesture == DoctrineGesture.Primary)
            {
                Reach(upperR, foreR, handR, core
                    + direction * (0.36f - 0.05f * Mathf.Sin(age / duration * Mathf.PI))
                    - up * 0.1f + side * 0.18f, -up + side, weight);
                // Turns the hand so the direction from hand to scepter tip lines up with the aim.
                if (handR && tip)
                {
                    Remember(handR);
                    Quaternion correction = Quaternion.FromToRotation(
                        tip.position - handR.position, direction);
                    handR.rotation = Quaternion.Slerp(handR.rotation,
                        correction * handR.rotation, weight);
                }
            }
            else if (gesture == DoctrineGesture.Deploy)
            {
                Reach(upperL, foreL, handL, core + direction * 0.6f + up * 0.16f - side * 0.12f,
                    -up - side, weight);
                Add(handL, Quaternion.Euler(-35f, 0f, -15f), weight);
            }
            else if (gesture == DoctrineGesture.Ultimate)
            {
                Reach(upperL, foreL, handL, core + direction * 0.78f + up * 0.05f - side * 0.12f,
                    -up - side, weight);
                Reach(upperR, foreR, handR, core + direction * 0.35f + up * 0.04f + side * 0.16f,
                    -up + side, weight);
                Add(chest, Quaternion.Euler(-8f, 0f, 0f), weight);
                OrbitingDrones drones = GetComponent<OrbitingDrones>();
                // releasedDrones, reset in Begin, limits the release to one call per Ultimate
                // gesture.
                if (drones && !releasedDrones)
                {
                    drones.Release(direction);
                    releasedDrones = true;
                }
            }
            else if (gesture == DoctrineGesture.Momentum)
            {
                Reach(upperR, foreR, handR, core + direction * 0.16f - up * 0.12f + side * 0.04f,
                    -up + side, weight);
                Reach(upperL, foreL, handL, core + direction * 0.13f - up * 0.08f - side * 0.11f,
                    -up - side, weight);
                Add(chest, Quaternion.Euler(17f, 0f, 0f), weight);
                Add(head, Quaternion.Euler(-12f, 0f, 0f), weight);
                Add(thighL, Quaternion.Euler(-24f, 0f, -4f), weight);
                Add(thighR, Quaternion.Euler(-20f, 0f, 4f), weight);
                Add(calfL, Quaternion.Euler(35f, 0f, 0f), weight);
                Add(calfR, Quaternion.Euler(30f, 0f, 0f), weight);
                // Subtracting the interval rather than zeroing it keeps afterimages evenly spaced
                // at 0.21 s even with uneven frame times.
                ghostTimer += Time.deltaTime;
                if (ghostTimer >= 0.21f)
                {
                    ghostTimer -= 0.21f;
                    Afterimage.Create(model);
                }
            }

            for (int i = 0; i < modified.Count; i++)
                if (modified[i]) applied[i] = modified[i].localRotation;
            // Applied rotations are synced before the gesture ends, so the last weighted frame is
            // still restored by Update.
            if (age >= duration) gesture = DoctrineGesture.None;
        }

        /// <summary>
        /// Returns 0 at or before a, 1 at or after b, and a smoothstep in between. The entrance
        /// timeline is built from these windows.
        /// </summary>
        static float Ease(float a, float b, float t)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, t));
        }

        /// <summary>
        /// Side flaps are set absolutely from their base rotations. The mid and hem pieces bend
        /// with speed, swing with turn rate and sway on sine waves.
        /// </summary>
        void CapePose(float spread)
        {
            if (capeL) capeL.localRotation = capeLeftBase
                * Quaternion.Euler(-spread * 8f, spread * 15f, -spread * 46f);
            if (capeR) capeR.localRotation = capeRightBase
                * Quaternion.Euler(-spread * 8f, -spread * 15f, spread * 46f);

            // Clamping dt to 0.05 stops a long frame from jolting the cape. The 0.001 floor below
            // guards the divide.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.05f);
            float yaw = transform.eulerAngles.y;
            // Turn comes from yaw rate times 0.025, clamped to ±10. It is zero on the first call
            // and in display mode.
            float turn = !DisplayOnly && capeYawReady
                ? Mathf.Clamp(Mathf.DeltaAngle(lastCapeYaw, yaw) / Mathf.Max(dt, 0.001f) * 0.025f, -10f, 10f)
                : 0f;
            lastCapeYaw = yaw;
            capeYawReady = true;
            float speed = 0f;
            if (!DisplayOnly && model && model.body && model.body.characterMotor)
                speed = model.body.characterMotor.velocity.magnitude;
            // Exponential smoothing toward a bend of speed × 1.2 capped at 18, which does not
            // depend on frame rate. Speed 10 aims for 12° and speed 20 is capped at 18°.
            capeBend = Mathf.Lerp(capeBend, Mathf.Min(18f, speed * 1.2f), 1f - Mathf.Exp(-dt * 4f));
            capeTurn = Mathf.Lerp(capeTurn, turn, 1f - Mathf.Exp(-dt * 3f));
            float t = DisplayOnly ? Time.unscaledTime : Time.time;
            if (capeMid) capeMid.localRotation = capeMidBase * Quaternion.Euler(
                capeBend * 0.45f + Mathf.Sin(t * 1.7f) * 1.2f,
                capeTurn * 0.5f,
                Mathf.Sin(t * 1.3f) * 0.8f);
            if (capeHem) capeHem.localRotation = capeHemBase * Quaternion.Euler(
                capeBend + Mathf.Sin(t * 2.1f - 0.8f) * 2.2f,
                capeTurn,
                Mathf.Sin(t * 1.3f - 0.6f) * 1.8f);
        }

        /// <summary>
        /// Builds an orientation whose up points back along the forearm and whose forward is the
        /// model's forward flattened against it. The model's up is used when those two are
        /// parallel.
        /// </summary>
        Quaternion NaturalPalm(Transform fore, Transform hand)
        {
            Vector3 along = (hand.position - fore.position).normalized;
            Vector3 across = Vector3.ProjectOnPlane(transform.forward, along).normalized;
            if (across.sqrMagnitude < 0.01f)
                across = Vector3.ProjectOnPlane(transform.up, along).normalized;
            Quaternion open = Quaternion.LookRotation(across, -along);
            // During the entrance the palm turns up to 180° about its up axis. The turn ramps in
            // over pose time 1.75–2.3 and back out over 3.0–3.4.
            float spin = DisplayOnly
                ? Ease(1.75f, 2.3f, EntrancePoseTime)
                  * (1f - Ease(3f, 3.4f, EntrancePoseTime))
                : 0f;
            return open * Quaternion.AngleAxis(180f * spin, Vector3.up);
        }

        /// <summary>
        /// The grip is a child offset from the hand, and moving the arm changes where it lands. The
        /// loop repeats orientation and reach ten times so the grip converges on the target.
        /// </summary>
        void PlacePalm(Transform upper, Transform fore, Transform hand, Transform grip,
            Vector3 target, Vector3 pole, Quaternion orientation)
        {
            if (!grip || !hand) return;
            Remember(hand);
            Quaternion bind = hand == handR ? rightPalmBind : leftPalmBind;
            for (int pass = 0; pass < 10; pass++)
            {
                // Multiplying by the inverse bind makes a grip that keeps its Start-time local
                // rotation face along NaturalPalm.
                hand.rotation = NaturalPalm(fore, hand) * Quaternion.Inverse(bind);
                Vector3 offset = grip.position - hand.position;
                Reach(upper, fore, hand, target - offset, pole, 1f);
            }
            hand.rotation = NaturalPalm(fore, hand) * Quaternion.Inverse(bind);
            Vector3 final = target - grip.position;
            // Any error left under 0.08 is snapped out by moving the hand. Update later puts the
            // hand position back.
            if (final.magnitude < 0.08f) hand.position += final;
            // Sets the grip's world rotation directly, so a held staff keeps the given orientation
            // whatever the hand ends up doing.
            grip.rotation = orientation;
        }

        void DisplayPose()
        {
            float entrance = EntrancePoseTime;
            // Entrance windows in pose time: materialize from 0.45 to 1.4, turn from 1.75 to 2.95,
            // cast from 2.05 to 2.75 and back out from 3.0 to 3.8.
            float turn = Ease(1.75f, 2.95f, entrance);
            float cast = Ease(2.05f, 2.75f, entrance) * (1f - Ease(3f, 3.8f, entrance));
            float materialize = Ease(0.45f, 1.4f, entrance);
            foreach (var info in model.baseRendererInfos)
                if (info.renderer)
                {
                    // Renderers stay hidden until materialize rises above zero. After that, _Fade
                    // carries the reveal through a shared property block.
                    info.renderer.enabled = materialize > 0f;
                    info.renderer.GetPropertyBlock(revealBlock);
                    revealBlock.SetFloat("_Fade", materialize);
                    info.renderer.SetPropertyBlock(revealBlock);
                }

            transform.localPosition = displayPosition;
            // Local position and scale are re-applied every frame. Rotation starts 180° away and
            // turns to the stored display rotation as turn reaches 1.
            transform.localRotation = displayRotation * Quaternion.Euler(0f, 180f * (1f - turn), 0f);
            transform.localScale = displayScale;
            Vector3 chestPoint = chest ? chest.position : transform.position + transform.up;

            Vector3 up = transform.up, side = transform.right, forward = transform.forward;
            float grip = Ease(2.9f, 3.4f, entrance);
            // A 0.13 lift of the staff target that rises over 3.05–3.3 and falls back over
            // 3.38–3.6, so the staff appears to tap down.
            float staffSeating = 0.13f * Ease(3.05f, 3.3f, entrance)
                * (1f - Ease(3.38f, 3.6f, entrance));
            Vector3 staffTarget = transform.TransformPoint(
                staffRest + Vector3.up * staffSeating);
            Vector3 staff = Vector3.Lerp(
                chestPoint + side * (0.28f + cast * 0.52f)
                    - up * (0.33f - cast * 0.4f)
                    + forward * (0.18f + cast * 0.08f), staffTarget, grip);
            PlacePalm(upperR, foreR, handR, staffGrip, staff,
                (-up + side), Quaternion.AngleAxis(-(12f + 18f * cast) * (1f - grip), forward) * transform.rotation);
            // Reads staffGrip.position after the right palm has been placed this frame, so the
            // left hand follows the staff, not last frame's pose.
            Vector3 other = Vector3.Lerp(
                chestPoint - side * (0.25f + cast * 0.58f)
                    - up * (0.32f - cast * 0.39f) + forward * 0.22f,
                staffGrip.position + up * 0.035f - side * 0.06f, grip);
            PlacePalm(upperL, foreL, handL, leftGrip, other,
                (-up - side + forward * 0.25f),
                Quaternion.AngleAxis(-15f * (1f - grip), forward) * transform.rotation);
            Add(head, Quaternion.Euler(17f * Ease(3.15f, 3.6f, entrance)
                * (1f - Ease(4.05f, 5.5f, entrance)), 0f, 0f), 1f);

            // The cape is given a near-still base first. The side flaps are then overwritten and
            // the mid and hem composed with the cast sweep.
            CapePose(0.015f);
            if (capeL) capeL.localRotation = capeLeftBase
                * Quaternion.Euler(-12f * cast, -46f * cast, -78f * cast);
            if (capeR) capeR.localRotation = capeRightBase
                * Quaternion.Euler(-5f * cast, -26f * cast, -28f * cast);
            if (capeMid) capeMid.localRotation *= Quaternion.Euler(0f, -18f * cast, -16f * cast);
            if (capeHem) capeHem.localRotation *= Quaternion.Euler(0f, -35f * cast, -30f * cast);
            // The entrance strike sound plays once per entrance, at pose time 3.6 (real age 4.2).
            // OnEnable clears the flag.
            if (entrance >= 3.6f && !staffStruck)
            {
                staffStruck = true;
                WeaponAudio.PlayStaffStrike(this);
            }
        }

        void OnEnable()
        {
            // OnEnable runs before Start on the first enable, so this guard restarts the entrance
            // only on later re-enables.
            if (!displayInitialized) return;
            staffStruck = false;
            displayStart = Time.unscaledTime;
            WeaponAudio.PlayEntrance(this);
        }

        void OnDisable()
        {
            WeaponAudio.StopEntrance(this);
            // Re-enables renderers that the materialize step may have hidden, so a disabled
            // display model is not left invisible.
            if (DisplayOnly && model)
                foreach (var info in model.baseRendererInfos)
                    if (info.renderer) info.renderer.enabled = true;
            if (!displayInitialized) return;
            transform.localPosition = displayPosition;
            transform.localRotation = displayRotation;
            transform.localScale = displayScale;
            // A spread of zero returns the side flaps exactly to their base rotations.
            CapePose(0f);
        }

        void OnDestroy()
        {
            if (petals == null) return;
            foreach (Transform petal in petals)
                if (petal)
                {
                    Renderer renderer = petal.GetComponent<Renderer>();
                    // Destroys each petal's material as well as the petal object.
                    if (renderer.sharedMaterial) Destroy(renderer.sharedMaterial);
                    Destroy(petal.gameObject);
                }
        }
    }
}
