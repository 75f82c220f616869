using HarmonyLib;
using UnityEngine;

namespace TargetDummy
{
    /// <summary>
    /// Stored as a byte, so it stays small when written out.
    /// </summary>
    internal enum DummyKind : byte
    {
        Target,
        Ally,
    }

    /// <summary>
    /// What happened to a dummy.
    /// </summary>
    internal struct HitInfo
    {
        public DummyKind Dummy;
        public Kind Type;
        public Vector3 Point;
        public Vector3 Direction;

        public int Damage;
        public bool Kill;
        public float Knockback;
        public float Torque;
        public float Stun;
        public float Freeze;
        public float ImpactForce;
        public float Speed;

        public int Health;
        public int MaxHealth;
        /// <summary>
        /// Effective and WouldDie are filled in alongside the health values they are worked out
        /// from.
        /// </summary>
        public int Effective;
        public bool WouldDie;

        /// <summary>
        /// A byte, so it stays small; the choices are Hurt, Push, Impact, Direct, Heal, State and None.
        /// </summary>
        internal enum Kind : byte { Hurt, Push, Impact, Direct, Heal, State, None }
    }
}
