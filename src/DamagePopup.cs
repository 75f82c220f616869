using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TargetDummy;

/**<summary>Numbers that pop up on hits and fade away on their own.</summary>*/
internal class DamagePopup : MonoBehaviour
{
    /**<summary>Pops a number up from a hit and fades it away.</summary>*/
    internal static void SpawnHit(HitInfo hit)
    {
        string text;
        Color color;
        var lines = new List<string>();

        var ally = hit.Dummy == DummyKind.Ally;
        if (hit.Type == HitInfo.Kind.Heal)
        {
            // The ally shows only the healing that took effect; other dummies show the full
            // amount.
            var shown = ally ? hit.Effective : hit.Damage;
            text = "+" + shown.ToString("N0");
            color = new Color(0.45f, 1f, 0.3f);
            // An Effective of 0 means the whole heal was wasted, so a different line is used.
            if (ally && hit.Effective < hit.Damage)
                lines.Add(hit.Effective == 0 ? $"Full health ({hit.Damage:N0} wasted)" : $"Full health (of {hit.Damage:N0})");
        }
        else if (ally)
        {
            text = hit.Kill ? "KILL" : "-" + hit.Damage.ToString("N0");
            // Grey marks a hit that dealt nothing and didn't kill.
            color = hit.Damage <= 0 && !hit.Kill
                ? new Color(0.75f, 0.75f, 0.75f)
                : new Color(1f, 0.38f, 0.3f);
            // The dealt number can be 0 and the hit still down a player, so say what the number alone hides
            if (hit.WouldDie)
                lines.Add("<color=#ff4040>Would have downed a player</color>");
        }
        else if (hit.Kill)
        {
            text = "KILL";
            color = new Color(1f, 0.2f, 0.45f);
        }
        else
        {
            text = hit.Damage.ToString("N0");
            // Colour steps at 50, 150 and 400 damage, so 120 shows yellow.
            color = hit.Damage <= 0 ? new Color(0.75f, 0.75f, 0.75f)      // no damage got through
                : hit.Damage < 50 ? Color.white :
                  hit.Damage < 150 ? new Color(1f, 0.9f, 0.3f) :
                  hit.Damage < 400 ? new Color(1f, 0.55f, 0.15f) :
                                     new Color(1f, 0.22f, 0.18f);
        }

        var content = new StringBuilder(text);
        if (Settings.ShowForce.Value)
        {
            // Only what the hit actually has is listed, so a hit without knockback doesn't show as 'Knockback 0'. Freeze and torque are named Tumble on the ally.
            if (hit.Type == HitInfo.Kind.Impact)
            {
                lines.Add($"Impact {hit.ImpactForce:0}");
                lines.Add($"{hit.Speed:0.0} m/s");
            }
            if (hit.Type == HitInfo.Kind.Push)
                lines.Add("Push");
            if (hit.Knockback > 0)
                lines.Add($"Knockback {hit.Knockback:0.#}");
            if (hit.Torque > 0)
                lines.Add(ally ? $"Tumble force {hit.Torque:0.#}" : $"Torque {hit.Torque:0.#}");
            if (hit.Stun > 0)
                lines.Add($"Stun {hit.Stun:0.#}s");
            if (hit.Freeze > 0)
                lines.Add(ally ? $"Tumble {hit.Freeze:0.#}s" : $"Freeze {hit.Freeze:0.#}s");
        }
        if (lines.Count > 0)
            content.Append("\n<size=45%><color=#9fd8ff>").Append(string.Join("   ", lines)).Append("</color></size>");

        var view = ViewCamera();
        // Raised a little and moved 0.35 toward the camera so the number sits in front of the
        // surface it hit.
        var position = hit.Point + Vector3.up * 0.15f;
        if (view != null)
            position += (view.transform.position - position).normalized * 0.35f;
        // Scale grows from 0.85 at 0 damage to 1.35 at 400 or more; a 200 hit gives 1.1.
        var scale = Mathf.Lerp(0.85f, 1.35f, Mathf.InverseLerp(0f, 400f, Mathf.Abs(hit.Damage)));

        Spawn(content.ToString(), color, position, scale, Settings.NumberLifetime.Value);
    }

    private static void Spawn(string content, Color color, Vector3 position, float scale, float lifetime)
    {
        var go = new GameObject("Target Dummy Number");
        go.transform.position = position;

        var popup = go.AddComponent<DamagePopup>();
        popup.text = MakeText(go, 3.2f * scale * Settings.NumberSize.Value);
        popup.text.text = content;
        popup.color = color;
        popup.text.color = color;
        popup.life = lifetime;

        popup.start = position;
        popup.drift = new Vector3(
            Random.Range(-0.25f, 0.25f), 0f,
            Random.Range(-0.25f, 0.25f));
        // Faces the camera right away, so the first frame isn't drawn at the default rotation.
        popup.Face();
    }

    private void Update()
    {
        age += Time.deltaTime;
        var t = age / life;
        if (t >= 1f)
        {
            Destroy(gameObject);
            return;
        }

        // Ease-out: t = 0.5 gives 0.75 of the rise, so the number slows as it rises.
        var ease = 1f - (1f - t) * (1f - t);
        transform.position = start + Vector3.up * (0.9f * ease) + drift * ease;

        // A fast pop up to size, then easing down
        var pop = t < 0.12f ? Mathf.Lerp(1.6f, 1f, t / 0.12f) : 1f;
        transform.localScale = Vector3.one * pop * DistanceScale(transform.position);

        var fadeColor = color;
        // Fully solid until 65% of its life, then fades in a straight line to 0 at the end.
        fadeColor.a = t < 0.65f ? 1f : 1f - (t - 0.65f) / 0.35f;
        text.color = fadeColor;

        Face();
    }

    /**<summary>Turns the number to face the camera.</summary>*/
    private void Face()
    {
        var view = ViewCamera();
        if (view != null)
            transform.rotation = Quaternion.LookRotation(transform.position - view.transform.position);
    }

    /**<summary>Grows what's far away from the camera so it stays readable.</summary>*/
    private static float DistanceScale(Vector3 p)
    {
        var view = ViewCamera();
        if (view == null)
            return 1f;
        // Scale is distance/5, clamped to 1–2.5: 10 m gives 2.
        return Mathf.Clamp(Vector3.Distance(view.transform.position, p) / 5f, 1f, 2.5f);
    }

    /**<summary>The camera the numbers face, kept for as long as it stays active.</summary>*/
    private static Camera ViewCamera()
    {
        // The camera is searched for again only when the cached one is gone or inactive.
        if (cachedCamera != null && cachedCamera.isActiveAndEnabled)
            return cachedCamera;
        cachedCamera = Camera.main;
        if (cachedCamera == null)
            cachedCamera = Object.FindAnyObjectByType<Camera>();
        return cachedCamera;
    }

    /**<summary>Makes a text object in the game's font, so the numbers look like the rest of the game.</summary>*/
    internal static TextMeshPro MakeText(GameObject go, float size)
    {
        var t = go.AddComponent<TextMeshPro>();

        var f = GameFont();
        if (f != null)
            t.font = f;

        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Center;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.richText = true;
        t.fontStyle = FontStyles.Bold;
        t.outlineWidth = 0.18f;
        t.outlineColor = new Color32(0, 0, 0, 220);
        t.rectTransform.sizeDelta = new Vector2(8f, 2f);

        if (Settings.NumbersThroughWalls.Value)
        {
            var mat = t.fontMaterial;
            if (mat != null && mat.HasProperty("unity_GUIZTestMode"))
                mat.SetFloat("unity_GUIZTestMode", 8f); // CompareFunction.Always

            t.renderer.sortingOrder = 100;
        }

        return t;
    }

    /**<summary>A font the game already has loaded, preferring the cosmetic shop's own letters.</summary>*/
    private static TMP_FontAsset GameFont()
    {
        // The search runs once; if nothing is found, null is returned each time after that without
        // searching again.
        if (font != null || fontSearched)
            return font;
        fontSearched = true;

        var shop = CosmeticShopMachine.instance;
        if (shop != null && shop.screenCosmeticTexts != null)
            foreach (var t in shop.screenCosmeticTexts)
                if (t != null && t.font != null)
                {
                    font = t.font;
                    break;
                }

        if (font == null)
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                font = f;
                break;
            }

        if (font == null)
            Plugin.Log.LogWarning("No TextMeshPro font found; numbers use TextMeshPro's default.");
        return font;
    }

    /**<summary>A number the dummy shows over itself that stays until it's faded away.</summary>*/
    internal static Label Persistent(Transform parent, Vector3 localPosition)
    {
        var go = new GameObject("Target Dummy Total");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;

        var label = go.AddComponent<Label>();
        label.Text = MakeText(go, 2.4f * Settings.NumberSize.Value);
        label.Text.text = "";
        // Starts hidden until Set is called.
        go.SetActive(false);
        return label;
    }

    /**<summary>A number that stays above the dummy until it's told to fade, and hides itself when it has.</summary>*/
    internal class Label : MonoBehaviour
    {
        internal TextMeshPro Text;

        /**<summary>Shows a number (and brings it back if it'd started to fade).</summary>*/
        internal void Set(string content, Color c)
        {
            Text.text = content;
            Text.color = c;
            // Setting alpha as well as target shows the number at full strength right away instead
            // of fading it in.
            alpha = target = 1f;
            gameObject.SetActive(true);
        }

        /**<summary>Starts fading it away.</summary>*/
        internal void Fade() => target = 0f;

        private void Update()
        {
            // Fades at 1.5 per second, so going from solid to hidden takes about 0.67 s.
            alpha = Mathf.MoveTowards(alpha, target, Time.deltaTime * 1.5f);
            var c = Text.color;
            c.a = alpha;
            Text.color = c;
            var view = ViewCamera();
            if (view != null)
                transform.rotation = Quaternion.LookRotation(transform.position - view.transform.position);
            transform.localScale = Vector3.one * DistanceScale(transform.position);

            // Hides only once the fade has finished and the target is still 0, so a Set during the
            // fade keeps it shown.
            if (alpha <= 0f && target <= 0f)
                gameObject.SetActive(false);
        }

        private float alpha;
        private float target;
    }

    private static TMP_FontAsset font;
    private static bool fontSearched;
    private static Camera cachedCamera;

    private TextMeshPro text;
    private float age;
    private float life;
    private Vector3 start;
    private Vector3 drift;
    private Color color;
}
