/*
 * Stores a Unity asset with the meadow station layout, spawn timing, effect durations, trick
 * tuning and artwork for each power-up kind. Runtime code reads stations through `Position`,
 * models through `Model`, and the icon table through `Icons`.
 */
using System;
using UnityEngine;

namespace TheLastJump.PowerUps
{
    [CreateAssetMenu(menuName = "The Last Jump/Meadow power-ups")]
    public sealed class PowerUpSettings : ScriptableObject
    {
        [Header("Four stations on the flat part of the meadow")]
        [Min(1)] public float FirstSpawnSeconds = 8;
        [Min(1)] public float RespawnSeconds = 15;
        [Min(0.25f)] public float PickupRadius = 0.95f;
        [Min(0.5f)] public float FloatHeight = 1.03f;
        [Range(0.01f, 0.25f)] public float BobDistance = 0.105f;
        /// <summary>
        /// Each Vector2 holds world (x, z). `PowerEffects` refuses any array that does not hold
        /// exactly four stations.
        /// </summary>
        public Vector2[] Stations = new[]
        {
            new Vector2(-16, -15), new Vector2(16, -15),
            new Vector2(-16, 15), new Vector2(16, 15)
        };
        [Header("Effects in active round seconds")]
        [Min(0.01f)] public float TurboSeconds = 8;
        internal const int MaxTurboPercent = 100;
        /// <summary>
        /// Sets how much faster the rope turns while turbo runs, as a percentage.
        /// </summary>
        [Range(1, MaxTurboPercent)] public int TurboPercent = 35;
        [Min(0.01f)] public float DoubleSeconds = 8;

        [Header("Optional multiplayer tricks")]
        public TrickTuning Tricks = new();

        [Serializable]
        struct Badge
        {
            public PowerUpKind Kind;
            public GameObject Model;
            public Sprite Icon;
        }

        /// <summary>
        /// Artwork is looked up by a linear search, and the first entry with the matching kind
        /// wins.
        /// </summary>
        [SerializeField] Badge[] _badges;

        [SerializeField] internal GameObject RollingApple;
        [SerializeField] internal GameObject HoneyPot;
        [SerializeField] internal GameObject BreezeCloud;
        [SerializeField] internal GameObject ThunderCap;
        [SerializeField] internal GameObject LeafPile;
        [SerializeField] internal GameObject AutumnLeaf;
        [SerializeField] internal Material Telegraph;

        internal Vector3 Position(int station)
        {
            var at = Stations[station];
            // Station 0 with the defaults gives (-16, 1.03, -15).
            return new(at.x, FloatHeight, at.y);
        }

        internal GameObject Model(PowerUpKind kind) => GetBadge(kind).Model;

        internal Sprite[] Icons()
        {
            // Index i holds the icon for kind i + 1. Every kind from 1 to 11 needs a badge, or
            // this throws, even kinds unused in a round.
            var icons = new Sprite[11];
            for (int i = 0; i < icons.Length; i++) icons[i] = GetBadge((PowerUpKind)(i + 1)).Icon;
            return icons;
        }

        Badge GetBadge(PowerUpKind kind)
        {
            foreach (var badge in _badges)
                if (badge.Kind == kind) return badge;
            throw new InvalidOperationException(
                $"Power-up {kind} has no artwork");
        }
    }
}
