/*
 * Builds and runs a practice dummy made of a base, a post, a crossbar and a borrowed model, with
 * colliders standing in for what can be hit. Create places the new component in the static Target
 * or Ally slot, builds it, and OnDestroy clears that slot again. On the master client or in single
 * player, hits come in through LateUpdate's HitWatch.Scan, TargetDummyHit, HostHeal or Report.
 * Report adjusts the damage, updates the ally's health and passes every hit to Net.SendHit. Show
 * turns a hit into what players see: it copies the carried ally health, adds wobble, keeps the
 * running total and spawns a popup. Update springs the tilt back, clears the total after quiet
 * time and runs the ally's upkeep.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TargetDummy
{
    /// <summary>
    /// One dummy. There are at most two: the Target that is hit, and the Ally that
    /// keeps health and can be healed.
    /// </summary>
    internal class Dummy : MonoBehaviour
    {
        /// <summary>
        /// The mesh file that MeshLibrary reads the base, post and crossbar pieces from.
        /// </summary>
        private const string ModelFile = "target_dummy.mesh";

        /// <summary>
        /// Height of the base's top above the root. The same value also sets the base hitbox
        /// height, the fallback model depth, the largest capsule radius and the chest's fraction of
        /// the model's height.
        /// </summary>
        private const float BaseTop = 0.6f;

        /// <summary>
        /// Only Create sets these and only OnDestroy clears them, so a second Create of the same
        /// kind replaces the reference while the older object stays in the scene.
        /// </summary>
        internal static Dummy Target { get; private set; }
        internal static Dummy Ally { get; private set; }

        /// <summary>
        /// Every kind other than Ally maps to Target.
        /// </summary>
        internal static Dummy Get(DummyKind kind) =>
            kind == DummyKind.Ally ? Ally : Target;

        /// <summary>
        /// Yields Target first, then Ally, and skips a slot that is null or whose object Unity has
        /// destroyed.
        /// </summary>
        internal static IEnumerable<Dummy> All
        {
            get
            {
                if (Target != null) yield return Target;
                if (Ally != null) yield return Ally;
            }
        }

        internal DummyKind Kind { get; private set; }
        internal bool IsAlly => Kind == DummyKind.Ally;

        /// <summary>Only the ally keeps health; the target just counts what it takes.</summary>
        internal int Health { get; private set; }
        internal int MaxHealth { get; private set; }

        internal Transform Chest { get; private set; }
        internal Bounds WorldBounds { get; private set; }

        /// <summary>
        /// Filled by Build in the order body, crossbar, optional post, base. Owns, ClosestPoint and
        /// UpdateWorldBounds all read from this list.
        /// </summary>
        private readonly List<Collider> hitboxes = new();
        internal readonly Dictionary<HurtCollider, float> NextHit = new();

        private Transform upper;
        /// <summary>
        /// Lean of the upper part in degrees about local X and Z. Show pushes tiltVelocity and
        /// Update springs both back toward zero.
        /// </summary>
        private Vector2 tilt;
        private Vector2 tiltVelocity;
        private Bounds localBounds;
        /// <summary>
        /// The persistent running-total label. Build's local variable of the same name hides it,
        /// which is why Build assigns it through this.
        /// </summary>
        private DamagePopup.Label total;
        private int totalDamage;
        private int totalHealed;
        private int totalHits;
        private HealthBar bar;
        private Collider bodyHitbox;
        /// <summary>
        /// Time of the ally's last health change. HostAllyUpkeep measures its reset delay from it.
        /// </summary>
        private float lastChange;
        private float lastHitTime = -999f;
        /// <summary>
        /// Next time the host shares the ally's state. Setting it to zero makes the next upkeep
        /// share it at once.
        /// </summary>
        private float nextStateSync;

        /// <summary>
        /// Places the root with identity rotation while Build runs, then applies the real rotation.
        /// Build adds an offset computed in root space directly to a world position, and that only
        /// lines up while the root is unrotated. World bounds are taken last so they come from the
        /// rotated colliders. With the default maxHeight of 99 the dummy is never shrunk.
        /// </summary>
        internal static Dummy Create(DummyKind kind, Vector3 position, Quaternion rotation, Material template,
            Transform sceneAnchor, float maxHeight = 99f)
        {
            var go = new GameObject(kind == DummyKind.Ally ? "Ally Dummy" : "Target Dummy");
            // Without an anchor the object stays in whatever scene it was created in.
            if (sceneAnchor != null) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, sceneAnchor.gameObject.scene);
            go.layer = 0;
            go.transform.SetPositionAndRotation(position, Quaternion.identity);
            var dummy = go.AddComponent<Dummy>();
            dummy.Kind = kind;
            if (kind == DummyKind.Ally) Ally = dummy; else Target = dummy;
            dummy.Build(template, maxHeight);
            go.transform.rotation = rotation;
            dummy.UpdateWorldBounds();
            return dummy;
        }

        private void Build(Material template, float maxHeight)
        {
            float total = IsAlly ? Settings.AllyTotalHeight.Value : Settings.TotalHeight.Value;
            float modelHeight = IsAlly ? Settings.DroidHeight.Value : Settings.RobeHeight.Value;
            if (maxHeight < total)
            {
                // The scale never drops below 1.6 m worth of height. For example, total 2.4 with
                // 1.8 m of headroom gives a fit of 0.75. With 1.2 m of headroom the fit is 1.6 /
                // 2.4, so the dummy still ends up 1.6 m tall.
                float fit = Mathf.Max(1.6f, maxHeight) / total;
                Plugin.Log.LogInfo($"{name}: only {maxHeight:0.00} m of headroom, so it's {fit * 100f:0}% of its usual height.");
                total *= fit;
                modelHeight *= fit;
            }
            // Leaves at least the base plus 5 cm beneath the model, so upperLift stays above
            // BaseTop.
            modelHeight = Mathf.Min(modelHeight, total - BaseTop - 0.05f);
            // Where the model's feet stand: whatever height is left under it.
            float upperLift = total - modelHeight;
            // Worked example: total 2.4 and model 1.6 give an upperLift of 0.8, leaving a 0.2 m
            // post between the base and the feet.
            float crossbarHeight = IsAlly ? Settings.AllyCrossbarHeight.Value : Settings.CrossbarHeight.Value;
            float facing = IsAlly ? Settings.DroidYaw.Value : Settings.RobeYaw.Value;
            var model = IsAlly ? BorrowedModel.Droid : BorrowedModel.Robe;

            var baseModel = MeshLibrary.Get(ModelFile, "TD_Base");
            if (baseModel != null)
                MeshLibrary.Attach(baseModel, transform, "Base", template);

            upper = new GameObject("Upper").transform;
            upper.SetParent(transform, false);
            // Upper starts at BaseTop. Parts parented to it subtract BaseTop from their root
            // heights, while colliders hang from the root and use root heights directly. The
            // colliders therefore do not lean when upper wobbles.
            upper.localPosition = new Vector3(0f, BaseTop, 0f);

            // The fallback size for an unmeasured model is 0.9 wide, the model's height tall and
            // BaseTop deep.
            Vector3 modelSize = new(0.9f, modelHeight, BaseTop);
            // Spawn may return null. In that case nothing is drawn and the fallback size drives
            // the rest of the layout.
            var visual = model.Spawn(upper);
            if (visual != null)
            {
                visual.transform.localRotation = Quaternion.Euler(0f, facing, 0f);
                visual.SetActive(true);

                // Fit it to modelHeight and stand its feet at upperLift.
                if (RendererBounds(visual, out var raw) && raw.size.y > 0.01f)
                {
                    // Scales uniformly so the model is exactly modelHeight tall. For example,
                    // a 2 m raw model fitted to 1.5 m gets a scale of 0.75.
                    visual.transform.localScale = Vector3.one * (modelHeight / raw.size.y);
                    // Renderer bounds are world-space, so the model is measured again after
                    // scaling.
                    RendererBounds(visual, out raw);
                    Vector3 center = transform.InverseTransformPoint(raw.center);
                    float bottom = center.y - raw.extents.y;
                    // Centers the bounds on the root's vertical axis and lifts the bottom to
                    // upperLift. For example, a bottom at 0.9 with an upperLift of 0.8 moves the
                    // model down 0.1.
                    visual.transform.position += new Vector3(-center.x, upperLift - bottom, -center.z);
                    // Now the scaled model's world size, which sets the crossbar width and the
                    // capsule radius.
                    modelSize = raw.size;
                }
                else
                {
                    Plugin.Log.LogWarning("Couldn't measure the dummy's model; it may sit at the wrong height.");
                }
            }

            // The post reaches 80% of the model's height and the crossbar sits at the configured
            // fraction of it. Both heights are measured from the dummy's root.
            float top = upperLift + modelHeight * 0.8f;
            // Example: upperLift 0.8, model 1.6 and a fraction of 0.7 put the crossbar at 1.92 m
            // above the root.
            float crossbar = upperLift + modelHeight * crossbarHeight;
            // A 0.9 m wide model gives 0.99, which is clamped up to 1.3. The result is also the
            // crossbar's X scale and hitbox width.
            float bodyWidth = Mathf.Clamp(modelSize.x * 1.1f, 1.3f, 3.2f);

            var post = MeshLibrary.Get(ModelFile, "TD_Post");
            if (post != null)
            {
                var t = MeshLibrary.Attach(post, upper, "Post", template);
                // Stretches the post along Y across the span from the base's top to the post's
                // top.
                t.transform.localScale = new Vector3(1f, top - BaseTop, 1f);
            }
            var crossbarModel = MeshLibrary.Get(ModelFile, "TD_Crossbar");
            if (crossbarModel != null)
            {
                var t = MeshLibrary.Attach(crossbarModel, upper, "Crossbar", template);
                // BaseTop is subtracted because the crossbar hangs from upper, which already sits
                // at BaseTop.
                t.transform.localPosition = new Vector3(0f, crossbar - BaseTop, 0f);
                t.transform.localScale = new Vector3(bodyWidth, 1f, 1f);
            }

            // Where the hit flash lands.
            Chest = new GameObject("Chest").transform;
            Chest.SetParent(upper, false);
            // The chest sits at BaseTop times the model's height above its feet. Example:
            // upperLift 0.8 and model 1.6 give 1.76 m above the root, which is 1.16 in upper's
            // space.
            Chest.localPosition = new Vector3(0f, upperLift + modelHeight * BaseTop - BaseTop, 0f);

            // What you actually shoot: a capsule through the model, so it is not
            // mostly empty air above its head and heels.
            float bodyRadius = Mathf.Clamp(Mathf.Min(modelSize.x, modelSize.z) * 0.5f, 0.25f, BaseTop);
            var body = Hitbox("Hitbox Body").AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, upperLift + modelHeight / 2f, 0f);
            body.radius = bodyRadius;
            // Keeps the height at least the diameter so the capsule is never shorter than its own
            // ends.
            body.height = Mathf.Max(modelHeight, bodyRadius * 2f);
            // 1 is Unity's code for a capsule along the Y axis.
            body.direction = 1;
            hitboxes.Add(body);
            bodyHitbox = body;
            hitboxes.Add(Box("Hitbox Crossbar", new Vector3(0f, crossbar, 0f), new Vector3(bodyWidth, 0.16f, 0.16f)));
            // A post hitbox exists only when there is a gap between the base and the model.
            if (upperLift > BaseTop)
                hitboxes.Add(Box("Hitbox Post", new Vector3(0f, (BaseTop + upperLift) / 2f, 0f),
                    new Vector3(0.14f, upperLift - BaseTop, 0.14f)));
            // The base box spans from the ground up to BaseTop.
            hitboxes.Add(Box("Hitbox Base", new Vector3(0f, 0.3f, 0f), new Vector3(0.9f, BaseTop, 0.9f)));

            // At least 1.3 m wide and deep. UpdateWorldBounds reads only the center's height from
            // it.
            localBounds = new Bounds(new Vector3(0f, total / 2f, 0f),
                new Vector3(Mathf.Max(bodyWidth, 1.3f), total, Mathf.Max(modelSize.z, 1.3f)));

            // The total label floats 0.35 m above the top. With a health bar, which sits at 0.3,
            // the label moves up to 0.75.
            float totalY = total + 0.35f;
            if (IsAlly)
            {
                MaxHealth = Settings.AllyMaxHealth.Value;
                // Start health is kept between 1 and MaxHealth.
                Health = Mathf.Clamp(Settings.AllyStartHealth.Value, 1, MaxHealth);

                // The pseudo player stands at the model's feet and uses the body capsule.
                PseudoPlayer.Create(this, new Vector3(0f, upperLift, 0f), bodyHitbox);

                if (Settings.AllyHealthBar.Value)
                {
                    bar = HealthBar.Create(transform, new Vector3(0f, total + 0.3f, 0f));
                    bar.Set(Health, MaxHealth, instant: true);
                    totalY = total + 0.75f;
                }
            }

            this.total = DamagePopup.Persistent(transform, new Vector3(0f, totalY, 0f));

            Plugin.Log.LogInfo($"{name} built: {total:0.##} m tall, model {modelSize.x:0.##} x {modelSize.y:0.##} x {modelSize.z:0.##} m, crossbar {bodyWidth:0.##} m"
                + (IsAlly ? $", {Health}/{MaxHealth} health." : "."));
        }

        /// <summary>
        /// Colliders hang from the root, not from upper, so they keep still while the model leans.
        /// </summary>
        private GameObject Hitbox(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.layer = 0;
            return go;
        }

        private Collider Box(string name, Vector3 center, Vector3 size)
        {
            var box = Hitbox(name).AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            return box;
        }

        /// <summary>The bounds of everything the renderers draw, or nothing if there are none.</summary>
        private static bool RendererBounds(GameObject go, out Bounds bounds)
        {
            bounds = new Bounds();
            bool have = false;
            foreach (var renderer in go.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled) continue;
                if (!have) { bounds = renderer.bounds; have = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            return have;
        }

        /// <summary>
        /// Starts as a point at the root at localBounds' center height and grows around each
        /// collider's world bounds. It is private and called only from Create, after the rotation
        /// is set.
        /// </summary>
        private void UpdateWorldBounds()
        {
            var bounds = new Bounds(transform.position + Vector3.up * localBounds.center.y, Vector3.zero);
            foreach (var box in hitboxes)
                if (box != null) bounds.Encapsulate(box.bounds);
            WorldBounds = bounds;
        }

        /// <summary>True for anything that belongs to this dummy.</summary>
        internal bool Owns(Collider c) => c != null && hitboxes.Contains(c);

        /// <summary>The closest point on any part of the dummy to p.</summary>
        internal Vector3 ClosestPoint(Vector3 p)
        {
            var best = WorldBounds.center;
            float bestDistance = float.MaxValue;
            foreach (var box in hitboxes)
            {
                if (box == null) continue;
                var point = box.ClosestPoint(p);
                float sq = (point - p).sqrMagnitude;
                if (sq < bestDistance) { bestDistance = sq; best = point; }
            }
            return best;
        }

        private void LateUpdate()
        {
            // Only the host scans for hits, so each hit is counted once.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                HitWatch.Scan(this);
        }

        /// <summary>
        /// Reads damage from data[0], rounded. Direction comes from data[1..3] when present and
        /// knockback from data[4]. The hit point is the dummy's spot nearest to a point 2 m back
        /// along the direction from the center, so it lands on the side the hit came from. Example:
        /// a direction of +X picks the nearest point on the -X side. A zero direction uses the
        /// center itself.
        /// </summary>
        public void TargetDummyHit(float[] data)
        {
            if (data == null || data.Length < 1 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            Vector3 direction = data.Length >= 4 ? new Vector3(data[1], data[2], data[3]) : Vector3.zero;
            Report(new HitInfo
            {
                Type = HitInfo.Kind.Direct,
                Damage = Mathf.RoundToInt(data[0]),
                Direction = direction,
                Knockback = data.Length >= 5 ? data[4] : 0f,
                Point = ClosestPoint(WorldBounds.center - direction.normalized * 2f),
            });
        }

        /// <summary>Heals the ally from a source at the given point. Host only.</summary>
        internal void HostHeal(int amount, Vector3 from)
        {
            if (!IsAlly || amount <= 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // A source standing exactly at the chest leaves the direction at zero.
            Vector3 toward = Chest.position - from;
            Report(new HitInfo
            {
                Type = HitInfo.Kind.Heal,
                Damage = amount,
                Point = Chest.position,
                Direction = toward.sqrMagnitude > 0.0001f ? toward.normalized : Vector3.zero,
            });
        }

        /// <summary>
        /// Stamps the hit with this dummy's kind before sending it, for every kind of hit.
        /// </summary>
        internal void Report(HitInfo hit)
        {
            hit.Dummy = Kind;

            if (!IsAlly)
            {
                // The target keeps no health. Hits other than impacts can take the
                // robe's resistance off their damage.
                if (Settings.ApplyRobeResistance.Value && hit.Type != HitInfo.Kind.Impact)
                    hit.Damage = (int)(hit.Damage * (1f - System.Math.Min(BorrowedModel.RobeDamageResistance, 1f)));
            }
            else
            {
                int before = Health;

                if (hit.Type == HitInfo.Kind.Heal)
                {
                    Health = Mathf.Min(MaxHealth, Health + hit.Damage);
                }
                else
                {
                    // Kill removes all current health. Health never drops below 1, so the ally
                    // only reports WouldDie and never dies. Example: 20 health hit for 25 sets
                    // WouldDie, leaves 1 health and an Effective of 19.
                    int loss = hit.Kill ? before : hit.Damage;
                    hit.WouldDie = hit.Kill || (loss > 0 && before - loss <= 0);
                    Health = Mathf.Max(1, before - loss);
                }

                PseudoPlayer.SyncHealth(Health, MaxHealth);
                // The actual change, so a heal at full health counts as 0.
                hit.Effective = Mathf.Abs(Health - before);
                hit.Health = Health;
                hit.MaxHealth = MaxHealth;
                lastChange = Time.time;
            }

            if (Settings.DebugLog.Value && hit.Type != HitInfo.Kind.None && hit.Type != HitInfo.Kind.Push)
                Plugin.Log.LogInfo($"{name}: {hit.Type} {hit.Damage}" + (IsAlly ? $", health now {Health}/{MaxHealth}." : "."));

            Net.SendHit(hit);
        }

        /// <summary>Resets the ally's health once it has been left alone, and shares its state every few seconds.</summary>
        private void HostAllyUpkeep()
        {
            // After wait seconds without a change, health returns to the start value and a state
            // sync is forced. A wait of 0 or less turns the reset off. Example: a wait of 10
            // resets 10 s after the last hit.
            float wait = Settings.AllyResetAfter.Value;
            int start = Mathf.Clamp(Settings.AllyStartHealth.Value, 1, MaxHealth);
            if (wait > 0f && Health != start && Time.time - lastChange > wait)
            {
                Health = start;
                PseudoPlayer.SyncHealth(Health, MaxHealth);
                lastChange = Time.time;
                nextStateSync = 0f;
            }
            if (Time.time < nextStateSync) return;
            // In multiplayer, state goes out every 3 s. In single player the bar is refreshed
            // directly instead.
            nextStateSync = Time.time + 3f;
            if (SemiFunc.IsMultiplayer())
                Net.SendHit(new HitInfo { Dummy = Kind, Type = HitInfo.Kind.State, Health = Health, MaxHealth = MaxHealth });
            else if (bar != null)
                bar.Set(Health, MaxHealth, instant: false);
        }

        /// <summary>
        /// State hits only carry health. Every other hit also wobbles the dummy, adds to the total
        /// and spawns a popup.
        /// </summary>
        internal void Show(HitInfo hit)
        {
            // The ally's health comes from the host, or it would drift apart on
            // every client that missed a report.
            if (IsAlly && hit.MaxHealth > 0)
            {
                Health = hit.Health;
                MaxHealth = hit.MaxHealth;
                PseudoPlayer.SyncHealth(Health, MaxHealth);
                // A State hit snaps the bar, while any other hit animates it.
                if (bar != null) bar.Set(Health, MaxHealth, hit.Type == HitInfo.Kind.State);
            }

            if (hit.Type == HitInfo.Kind.State) return;

            Vector3 flat = hit.Direction;
            flat.y = 0f;
            if (hit.Type != HitInfo.Kind.Heal && flat.sqrMagnitude > 0.0001f && Settings.Wobble.Value > 0f)
            {
                Vector3 local = transform.InverseTransformDirection(flat.normalized);
                // Example: knockback 10 and damage 20 with no torque or impact give 6 + 8 + 1 =
                // 15. The result is capped at 70 and then scaled by the Wobble setting.
                float amount = Mathf.Clamp(6f + hit.Knockback * 0.8f + hit.Torque * 0.2f + hit.Damage * 0.05f + hit.ImpactForce * 0.1f, 0f, 70f);
                // Local Z feeds rotation about X and negative local X feeds rotation about Z,
                // tilting the upper part along the push.
                tiltVelocity += new Vector2(local.z, -local.x) * amount * Settings.Wobble.Value;
            }

            // The ally counts what a heal actually restored.
            if (hit.Type == HitInfo.Kind.Heal) totalHealed += IsAlly ? hit.Effective : hit.Damage;
            else totalDamage += hit.Damage;
            totalHits++;
            lastHitTime = Time.time;

            if (total != null && Settings.ShowTotal.Value)
                total.Set(TotalText(), Color.white);

            DamagePopup.SpawnHit(hit);
        }

        /// <summary>The running total shown above the dummy.</summary>
        private string TotalText()
        {
            // Uses TextMeshPro rich text. A single hit reads "1 hit" and any other count gets the
            // plural.
            string hits = $"<size=60%>({totalHits} hit{(totalHits == 1 ? "" : "s")})</size>";
            if (!IsAlly)
                return $"<size=70%>Total</size> {totalDamage:N0}  {hits}";

            // The ally shows damage and healing apart.
            string colored = "";
            if (totalDamage > 0) colored += $"<color=#ff6a5c>-{totalDamage:N0}</color>  ";
            // With no damage the healed amount shows even when it is 0, so the ally's label is
            // never empty.
            if (totalHealed > 0 || totalDamage == 0) colored += $"<color=#7dff5a>+{totalHealed:N0}</color>  ";
            return colored + hits;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A damped spring with stiffness 70 and damping 7. Velocity is integrated first, then
            // the tilt, and the tilt is capped at 14 degrees.
            tiltVelocity += (-70f * tilt - 7f * tiltVelocity) * dt;
            tilt += tiltVelocity * dt;
            tilt = Vector2.ClampMagnitude(tilt, 14f);
            if (upper != null)
                upper.localRotation = Quaternion.Euler(tilt.x, 0f, tilt.y);

            // Three seconds after the last shown hit the counters are zeroed and the label fades.
            if (total != null && totalHits > 0 && Time.time - lastHitTime > 3f)
            {
                totalDamage = totalHealed = totalHits = 0;
                total.Fade();
            }

            if (IsAlly)
            {
                // Vision updates on every client each frame. The health upkeep runs on the host
                // only.
                PseudoPlayer.UpdateVision(Camera.main);
                if (SemiFunc.IsMasterClientOrSingleplayer()) HostAllyUpkeep();
            }
        }

        private void OnDestroy()
        {
            // Clears only the slot that still points at this object, so a newer dummy of the same
            // kind stays registered.
            if (Target == this) Target = null;
            if (Ally == this)
            {
                Ally = null;
                PseudoPlayer.Forget();
            }
        }
    }
}
