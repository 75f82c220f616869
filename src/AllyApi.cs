using UnityEngine;

namespace TargetDummy;

/**<summary>A wrapper for safe access to the ally dummy from other mods.</summary>*/
public static class AllyApi
{
    /**<summary>Whether an ally dummy currently exists.</summary>*/
    public static bool Exists => Dummy.Ally != null;

    /**<summary>The chest of the ally dummy, or null if none exists.</summary>*/
    public static Transform Chest => Dummy.Ally != null ? Dummy.Ally.Chest : null;

    /**<summary>The root transform of the ally dummy, or null if none exists.</summary>*/
    public static Transform Root => Dummy.Ally != null ? Dummy.Ally.transform : null;

    /**<summary>The current health of the ally dummy, or 0 if none exists.</summary>*/
    public static int Health => Dummy.Ally != null ? Dummy.Ally.Health : 0;

    /**<summary>The maximum health of the ally dummy, or 0 if none exists.</summary>*/
    public static int MaxHealth => Dummy.Ally != null ? Dummy.Ally.MaxHealth : 0;

    /**<summary>Whether the ally dummy is at full health.</summary>*/
    public static bool IsFullHealth => Dummy.Ally != null && Dummy.Ally.Health >= Dummy.Ally.MaxHealth;

    /**<summary>Whether a collider is part of the ally dummy.</summary>*/
    public static bool IsAllyCollider(Collider c) => Dummy.Ally != null && c != null && c.transform.IsChildOf(Dummy.Ally.transform);

    /**<summary>Heals the ally dummy for amount, coming from the point from.</summary>*/
    public static void Heal(int amount, Vector3 from)
    {
        // Does nothing when no ally dummy exists, so other mods can call it at any time without
        // checking Exists first.
        if (Dummy.Ally != null)
            Dummy.Ally.HostHeal(amount, from);
    }

    /**<summary>Hurts the ally dummy for damage hit points, with the hit coming from direction. The damage and the x, y and z of the direction are passed on as one array.</summary>*/
    public static void Hurt(int damage, Vector3 direction)
    {
        // The int damage is widened to float so it fits the same array as the direction; the order
        // is damage, x, y, z. Does nothing when no ally exists.
        if (Dummy.Ally != null)
            Dummy.Ally.TargetDummyHit(new[] { (float)damage, direction.x, direction.y, direction.z });
    }
}
