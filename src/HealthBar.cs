/*
 * Draws the ally's health as three quads (back, trail and fill) with a TextMeshPro number above
 * them. Set records the target fraction and the text. It snaps on the first call or when asked,
 * and flashes when health rises. Update eases the fill toward the target, lets the trail follow
 * more slowly, colors the fill by the fraction, and turns and scales the bar toward the camera.
 * The three materials are made in Build and destroyed in OnDestroy.
 */
using TMPro;
using UnityEngine;

namespace TargetDummy
{
    /// <summary>
    /// An ally's health: a bar that drains and a number above it.
    ///
    /// It is three quads that belong to the dummy, drawn above the total.
    /// </summary>
    internal class HealthBar : MonoBehaviour
    {
        private const float Width = 1.1f;
        private const float Height = 0.12f;

        private Transform fill;
        private Transform trail;
        private Material fillMat;
        private Material trailMat;
        private Material backMat;
        private TextMeshPro text;
        /// <summary>
        /// Fractions from 0 to 1: the fill as drawn, the trail as drawn, and where both are
        /// heading.
        /// </summary>
        private float shown;
        private float trailShown;
        private float target;
        private float flash;
        /// <summary>
        /// -1 means Set has not run yet, so the first call snaps instead of animating.
        /// </summary>
        private int lastHealth = -1;

        internal static HealthBar Create(Transform parent, Vector3 localPosition)
        {
            var go = new GameObject("Health Bar");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            var bar = go.AddComponent<HealthBar>();
            bar.Build();
            return bar;
        }

        private void Build()
        {
            var shader = Shader.Find("Sprites/Default");
            backMat = new Material(shader) { color = new Color(0f, 0f, 0f, 0.65f) };
            trailMat = new Material(shader) { color = new Color(1f, 0.95f, 0.85f, 0.9f) };
            fillMat = new Material(shader) { color = Color.green };

            // The last argument is local Z. Back sits furthest behind and fill in front, and the
            // sorting orders agree with that layering.
            Quad("Back", backMat, new Vector3(Width + 0.04f, Height + 0.04f, 1f), 0.002f, 0);
            trail = Quad("Trail", trailMat, new Vector3(Width, Height, 1f), 0.001f, 1);
            fill = Quad("Fill", fillMat, new Vector3(Width, Height, 1f), 0f, 2);

            var go = new GameObject("Text");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, Height + 0.07f, 0f);
            text = DamagePopup.MakeText(go, 1.6f);
        }

        private Transform Quad(string name, Material mat, Vector3 scale, float back, int order)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad primitive comes with a collider. Removing it keeps the bar out of physics.
            Object.Destroy(go.GetComponent<Collider>());
            go.name = name;
            go.layer = 0;
            go.transform.SetParent(transform, false);
            go.transform.localScale = scale;
            go.transform.localPosition = new Vector3(0f, 0f, back);
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = 90 + order;
            return go.transform;
        }

        internal void Set(int health, int max, bool instant)
        {
            // A max of 0 or less shows an empty bar. Example: 30 of 120 gives 0.25.
            target = max > 0 ? Mathf.Clamp01((float)health / max) : 0f;
            if (instant || lastHealth < 0)
            {
                shown = trailShown = target;
            }
            else if (health > lastHealth)
            {
                // A heal flashes the bar and the number green.
                flash = 1f;
            }
            lastHealth = health;
            text.text = $"{health:N0} <size=70%>/ {max:N0}</size>";
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // The fill moves 1.5 of its width per second, so a full drain takes about 0.67 s.
            shown = Mathf.MoveTowards(shown, target, dt * 1.5f);
            // The trail catches up more slowly, which makes the drain readable.
            trailShown = trailShown > shown ? Mathf.MoveTowards(trailShown, shown, dt * 0.4f) : shown;

            Place(fill, shown);
            Place(trail, trailShown);

            // Blends one color at empty to a middle color at half and a third at full. Example: a
            // target of 0.75 is halfway along the upper blend.
            Color section = target > 0.5f
                ? Color.Lerp(new Color(1f, 0.85f, 0.15f), new Color(0.3f, 0.95f, 0.3f), (target - 0.5f) * 2f)
                : Color.Lerp(new Color(0.95f, 0.2f, 0.15f), new Color(1f, 0.85f, 0.15f), target * 2f);
            // The heal flash fades out over half a second.
            flash = Mathf.MoveTowards(flash, 0f, dt * 2f);
            fillMat.color = Color.Lerp(section, new Color(0.75f, 1f, 0.5f), flash);
            text.color = Color.Lerp(Color.white, new Color(0.6f, 1f, 0.45f), flash);

            var cam = Camera.main;
            if (cam == null) cam = Object.FindAnyObjectByType<Camera>();
            if (cam != null)
            {
                // Points the bar's forward axis from the camera toward the bar, so the quads face
                // the viewer.
                transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
                // Grows with distance so it stays readable, up to twice its size.
                transform.localScale = Vector3.one * Mathf.Clamp(
                    Vector3.Distance(cam.transform.position, transform.position) / 6f, 1f, 2f);
            }
        }

        private static void Place(Transform t, float fraction)
        {
            fraction = Mathf.Clamp01(fraction);
            // Keeps the scale slightly above zero so an empty bar never collapses to zero size.
            t.localScale = new Vector3(Mathf.Max(0.0001f, Width * fraction), Height, 1f);
            // Anchored on the left, so it drains rather than shrinking in place.
            t.localPosition = new Vector3(-Width * (1f - fraction) / 2f, 0f, t.localPosition.z);
        }

        private void OnDestroy()
        {
            // The materials were created with new in Build, so the bar destroys them itself.
            Object.Destroy(fillMat);
            Object.Destroy(trailMat);
            Object.Destroy(backMat);
        }
    }
}
