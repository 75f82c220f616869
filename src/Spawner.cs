/*
 * Waits for level generation, then measures the machine this component sits on and places up to
 * two dummies beside it. Survey fills the shared fields (body, bodyKnown, anchor, front, right,
 * floorY) that Place, Search and Check all read, so it must finish before any placement. Place
 * works out an ideal spot on one side, then either searches a grid of candidates around it
 * (AutoPlace) or only drops it to the floor. It passes the spot and its headroom to Dummy.Create.
 * Every physics query here uses LevelMask and ignores triggers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TargetDummy
{
    /// <summary>
    /// Puts the dummies in the shop, beside the gacha machine, where there is room for them.
    /// </summary>
    internal class Spawner : MonoBehaviour
    {
        /// <summary>
        /// When this lookup gives null, the ?. in Survey yields no trigger, and the machine's own
        /// transform stands in for the use spot.
        /// </summary>
        private static readonly FieldInfo InfoTriggerField = AccessTools.Field(typeof(CosmeticShopMachine), "infoTextTrigger");

        /// <summary>
        /// Only bit 0 is set, so colliders on any other layer are invisible to the floor,
        /// clearance, headroom and wall tests.
        /// </summary>
        private const int LevelMask = 1; // Default
        /// <summary>
        /// Check rejects candidates with less clear height than this above their floor.
        /// </summary>
        private const float MinHeadroom = 2f;

        /// <summary>
        /// Union of the machine's renderer bounds in world space; meaningful only while bodyKnown
        /// is true.
        /// </summary>
        private Bounds body;
        private bool bodyKnown;
        /// <summary>
        /// Floor point in front of the machine where players stand; Check tests line of sight from
        /// candidates to it.
        /// </summary>
        private Vector3 anchor;
        /// <summary>
        /// Horizontal unit vectors; right is up × front, so for front (0,0,1) right is (1,0,0).
        /// </summary>
        private Vector3 front;
        private Vector3 right;
        private float floorY;

        private IEnumerator Start()
        {
            // Waits for the level to finish generating, for at most a minute.
            float waited = 0f;
            // The wait is skipped when there is no LevelGenerator, and otherwise ends at
            // generation or after 60 s of frame time.
            while (LevelGenerator.Instance != null && !LevelGenerator.Instance.Generated && waited < 60f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);

            if (Settings.OnlyInShop.Value && !SemiFunc.RunIsShop())
            {
                yield break;
            }

            // Without a survey the shared fields are unset, so the coroutine stops rather than
            // placing anything.
            try
            {
                Survey();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Looking around the gacha machine failed: {e}");
                yield break;
            }
            Material template = TemplateMaterial();

            if (Settings.Enabled.Value && Dummy.Target == null)
            {
                Place(DummyKind.Target, template);
            }
            if (Settings.AllyEnabled.Value && Dummy.Ally == null)
            {
                Place(DummyKind.Ally, template);
            }
        }

        // What the machine is standing on, and where "beside it" is.
        private void Survey()
        {
            Component trigger = InfoTriggerField?.GetValue(GetComponent<CosmeticShopMachine>()) as Component;
            Vector3 machinePos = trigger != null ? trigger.transform.position : transform.position;

            bodyKnown = false;
            // Disabled, particle and line renderers are skipped because their bounds do not
            // describe the machine's body.
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r is ParticleSystemRenderer || r is LineRenderer)
                {
                    continue;
                }
                Bounds b = r.bounds;
                if (b.size.x > 5f || b.size.z > 5f || b.size.y > 5f)
                {
                    continue; // A wall, not the machine.
                }
                // Drops near-zero bounds and anything whose centre is over 4 m from the use spot,
                // such as props elsewhere in the room.
                if (b.size.sqrMagnitude < 0.0001f || Vector3.Distance(b.center, machinePos) > 4f)
                {
                    continue;
                }
                if (!bodyKnown)
                {
                    body = b;
                    bodyKnown = true;
                }
                else
                {
                    body.Encapsulate(b);
                }
            }
            // Each piece passed the 5 m test, but their union can still grow large; past 6 m it is
            // dropped and the transform is used instead.
            if (bodyKnown && (body.size.x > 6f || body.size.z > 6f || body.size.y > 6f))
            {
                bodyKnown = false; // An encapsulated wall would move the spot clear across the room.
            }

            Vector3 centre = bodyKnown ? body.center : transform.position;
            Vector3 facing = trigger != null ? trigger.transform.position : centre;
            // Front points from the body centre towards the use spot; under 0.2 m apart
            // (sqrMagnitude 0.04), e.g. 0.1 m giving 0.01, it falls back to the transform's
            // forward, then world forward.
            front = facing - centre;
            front.y = 0f;
            if (front.sqrMagnitude < 0.04f)
            {
                front = transform.forward;
                front.y = 0f;
            }
            if (front.sqrMagnitude < 0.0001f)
            {
                front = Vector3.forward;
            }
            front.Normalize();
            right = Vector3.Cross(Vector3.up, front).normalized;

            // Where players stand to use the machine, just in front of it.
            Vector3 anchored = centre + front * ((bodyKnown ? Extent(body, front) : 0.5f) + 0.7f);
            // The floor ray starts 1.4 m above this base and reaches 3 m down, covering from 1.4 m
            // above to 1.6 m below it.
            float baseY = bodyKnown ? body.min.y : Mathf.Min(machinePos.y, transform.position.y + 1f);
            floorY = FloorAt(anchored, baseY + 1.4f, 3f, out float f) ? f : baseY;
            anchor = new Vector3(anchored.x, floorY, anchored.z);

            Debug($"Gacha machine: object at {transform.position}, body {(bodyKnown ? $"centre {body.center} size {body.size}" : "not found")}, "
                + $"use spot {facing}, players stand at {anchor}, facing {front}.");
        }

        // How far from the centre the footprint reaches towards dir.
        private static float Extent(Bounds b, Vector3 dir)
        {
            // Half-width of the box footprint along a horizontal direction; extents (0.5, y, 0.8)
            // along (0.6, 0, 0.8) give 0.3 + 0.64 = 0.94 m. Height is ignored.
            return Mathf.Abs(dir.x) * b.extents.x + Mathf.Abs(dir.z) * b.extents.z;
        }

        // One place for one dummy.
        private void Place(DummyKind kind, Material template)
        {
            try
            {
                // PreferRightSide true gives +1 for the Target and −1 for the Ally, so the two
                // always go to opposite sides.
                float side = (Settings.PreferRightSide.Value ? 1f : -1f) * (kind == DummyKind.Ally ? -1f : 1f);
                // Without bounds, the centre is taken back 1.2 m from the anchor, the guessed 0.5 m
                // half-depth and the 0.7 m gap the anchor was put forward by.
                Vector3 centre = bodyKnown ? new Vector3(body.center.x, floorY, body.center.z) : anchor - front * 1.2f;
                float radius = bodyKnown ? Extent(body, right) : 0.6f;

                // With radius 0.6 and SideDistance 0.5, a +1 side puts the ideal spot 1.1 m along
                // right from the centre, then ForwardDistance along front.
                Vector3 ideal = centre + right * (side * (radius + Settings.SideDistance.Value)) + front * Settings.ForwardDistance.Value;
                Vector3 spot = ideal;

                float headroom = MinHeadroom + 2f;
                if (Settings.AutoPlace.Value)
                {
                    if (!Search(centre, ideal, side, out spot, out headroom))
                    {
                        // Nowhere clear to the side: at the front corner instead.
                        Vector3 frontCorner = anchor + front * 1.6f + right * (side * 1.2f);
                        // If no floor is found at the corner, it is set at the surveyed floor
                        // height.
                        spot = FloorAt(frontCorner, floorY + 1.4f, 3.0f, out float y) ? new Vector3(frontCorner.x, y, frontCorner.z) : new Vector3(frontCorner.x, floorY, frontCorner.z);
                        headroom = Headroom(spot);
                        Plugin.Log.LogWarning($"No clear spot beside the gacha machine for the {kind} Dummy; it stands in front of the machine instead. "
                            + "Adjust SideGap / ForwardOffset in TargetDummy.cfg if it's in the way.");
                    }
                }
                else
                {
                    if (FloorAt(ideal, floorY + 1.4f, 3.0f, out float y))
                    {
                        spot.y = y;
                    }
                    headroom = Headroom(spot);
                }

                // The dummy faces along front, turned a further ExtraYaw degrees about the
                // vertical.
                Quaternion rotation = Quaternion.LookRotation(front, Vector3.up)
                    * Quaternion.Euler(0f, Settings.ExtraYaw.Value, 0f);

                // The measured headroom goes to Dummy.Create minus 0.15 m.
                Dummy.Create(kind, spot, rotation, template, transform, headroom - 0.15f);
                Plugin.Log.LogInfo($"{kind} Dummy placed at {spot} ({Vector3.Distance(spot, ideal):0.0} m from the ideal spot, headroom {headroom:0.0} m).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Placing the {kind} Dummy failed: {e}");
            }
        }

        // The free spot nearest the ideal one, or nothing.
        private bool Search(Vector3 centre, Vector3 ideal, float sign, out Vector3 best, out float bestHeadroom)
        {
            best = ideal;
            bestHeadroom = 4f;
            float bestScore = float.MaxValue;
            Dictionary<string, int> rejected = new Dictionary<string, int>();

            // A 21 × 19 grid of 399 candidates, 0.35 m apart, reaching 3.5 m either side and from
            // 2.8 m back to 3.5 m forward of the ideal spot.
            for (int i = -10; i <= 10; i++)
            {
                for (int j = -8; j <= 10; j++)
                {
                    Vector3 candidate = ideal + right * (i * 0.35f) + front * (j * 0.35f);
                    string why = Check(candidate, centre, out Vector3 candidateFloor, out float candidateHeadroom);
                    if (why != null)
                    {
                        // Counts each rejection reason so the debug line can report how many
                        // candidates failed for which cause.
                        rejected[why] = rejected.TryGetValue(why, out int n) ? n + 1 : 1;
                        continue;
                    }
                    // Horizontal distance only; height differences between candidates do not
                    // affect the score.
                    float score = Vector3.Distance(new Vector3(candidate.x, 0f, candidate.z), new Vector3(ideal.x, 0f, ideal.z));
                    // Candidates less than 0.3 m onto the chosen side take a 3 m penalty, so one 1
                    // m from ideal on the wrong side (score 4) loses to one 3.5 m away on the
                    // right side.
                    if (Vector3.Dot(candidate - centre, right) * sign < 0.3f)
                    {
                        score += 3f; // The side the spot was picked on is better.
                    }
                    // Strict less-than keeps the first of equal scores in loop order, lowest i
                    // then lowest j.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        // The floor-snapped point is kept, not the raw grid point.
                        best = candidateFloor;
                        bestHeadroom = candidateHeadroom;
                    }
                }
            }

            List<string> reasons = new List<string>();
            foreach (KeyValuePair<string, int> kv in rejected)
            {
                reasons.Add($"{kv.Key} {kv.Value}");
            }
            Debug("Spot search: " + (bestScore < float.MaxValue ? $"best {best}, score {bestScore:0.00}" : "nothing clear") + "; rejected: " + string.Join(", ", reasons) + ".");
            // The score stays at MaxValue only when every candidate was rejected.
            return bestScore < float.MaxValue;
        }

        // Checks one candidate and names the reason if it fails.
        private string Check(Vector3 p, Vector3 centre, out Vector3 floor, out float headroom)
        {
            headroom = 0f;
            floor = p;
            if (!FloorAt(p, floorY + 1.4f, 3f, out float y))
            {
                return "no floor";
            }
            // A floor over 0.3 m above or below the machine's floor counts as another level, such
            // as a step or shelf.
            if (Mathf.Abs(y - floorY) > 0.3f)
            {
                return "different level";
            }
            floor = new Vector3(p.x, y, p.z);

            if (bodyKnown)
            {
                Bounds clearance = body;
                // Bounds.Expand grows the size, so this adds 0.55 m on each horizontal side;
                // testing at the body's centre height makes it a footprint check.
                clearance.Expand(new Vector3(1.1f, 0f, 1.1f));
                if (clearance.Contains(new Vector3(p.x, body.center.y, p.z)))
                {
                    return "on the machine";
                }
            }
            foreach (Dummy other in Dummy.All)
            {
                // Height is flattened, so a dummy within 1.7 m horizontally blocks the spot at any
                // level.
                if (Vector3.Distance(new Vector3(other.transform.position.x, y, other.transform.position.z), floor) < 1.7f)
                {
                    return "next to the other dummy";
                }
            }
            // The box spans 0.08 to 0.58 m above the floor, so the floor itself is not caught by
            // it.
            if (Physics.CheckBox(floor + Vector3.up * 0.33f, new Vector3(0.5f, 0.25f, 0.5f), Quaternion.LookRotation(front), LevelMask, QueryTriggerInteraction.Ignore))
            {
                return "base blocked";
            }
            // The capsule's radius carries it from 0.5 to 2.05 m above the floor.
            if (Physics.CheckCapsule(floor + Vector3.up * 0.95f, floor + Vector3.up * 1.6f, 0.45f, LevelMask, QueryTriggerInteraction.Ignore))
            {
                return "body blocked";
            }
            headroom = Headroom(floor);
            if (headroom < MinHeadroom)
            {
                return "low ceiling";
            }
            Vector3 eye = floor + Vector3.up * 1.1f;
            Vector3 anchorEye = anchor + Vector3.up * 1.1f;
            // Tested both ways because raycasts do not hit mesh back faces by default; hits within
            // 0.5 m of the far end are ignored.
            if (Physics.Linecast(eye, anchorEye, out RaycastHit hit, LevelMask, QueryTriggerInteraction.Ignore) && hit.distance < Vector3.Distance(eye, anchorEye) - 0.5f)
            {
                return "behind a wall";
            }
            if (Physics.Linecast(anchorEye, eye, out hit, LevelMask, QueryTriggerInteraction.Ignore) && hit.distance < Vector3.Distance(eye, anchorEye) - 0.5f)
            {
                return "behind a wall";
            }
            return null;
        }

        // The top of the topmost floor below (p, fromY), within distance.
        private static bool FloorAt(Vector3 p, float fromY, float distance, out float y)
        {
            y = 0f;
            // RaycastAll returns hits in no set order, so the highest qualifying one is found by
            // scanning.
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(p.x, fromY, p.z), Vector3.down, distance, LevelMask, QueryTriggerInteraction.Ignore);
            float top = float.MinValue;
            foreach (RaycastHit h in hits)
            {
                // Normals with y of at least 0.7, slopes up to about 45°, count as floor; walls
                // and undersides are skipped.
                if (h.normal.y >= 0.7f && h.point.y > top)
                {
                    top = h.point.y;
                }
            }
            if (top == float.MinValue)
            {
                return false;
            }
            y = top;
            return true;
        }

        // How much room there is above the floor there.
        private static float Headroom(Vector3 floor)
        {
            // Starting 0.3 m up keeps the ray off the floor itself; with no hit within 5 m the
            // headroom is reported as 5.
            return Physics.Raycast(floor + Vector3.up * 0.3f, Vector3.up, out RaycastHit hit, 5f, LevelMask, QueryTriggerInteraction.Ignore)
                ? hit.point.y - floor.y
                : 5f;
        }

        /// <summary>
        /// Writes only when the DebugLog setting is on; inside this class the name hides
        /// UnityEngine.Debug.
        /// </summary>
        private static void Debug(string message)
        {
            if (Settings.DebugLog.Value)
            {
                Plugin.Log.LogInfo(message);
            }
        }

        // The first usable material on the machine, skipping text.
        private Material TemplateMaterial()
        {
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true))
            {
                Material m = r.sharedMaterial;
                // Materials on TextMeshPro shaders are skipped; if nothing qualifies, null is
                // passed on to Dummy.Create.
                if (m != null && m.shader != null && !m.shader.name.Contains("TextMeshPro"))
                {
                    return m;
                }
            }
            return null;
        }
    }
}
