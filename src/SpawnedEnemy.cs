/*
 * Holds the record of one tracked spawned enemy: its identity, the viewer it was spawned for, its
 * times, its last known position and when it was marked dead; it carries data only.
 */
using System;

namespace RE2DotNet_CC
{
    /// <summary>An enemy spawned for a viewer, as EnemySpawnManager tracks it.</summary>
    public class SpawnedEnemy
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public object? GameObject { get; set; }
        public object? EnemyController { get; set; }
        public string PlayerName { get; set; } = "";
        public DateTime SpawnTime { get; set; }
        public DateTime LastSeen { get; set; }
        public DateTime ActivationTime { get; set; }
        public bool IsInactive { get; set; }
        public float LastX { get; set; }
        public float LastY { get; set; }
        public float LastZ { get; set; }
        /// <summary>
        /// Tells whether LastX, LastY and LastZ have been set, since a zero coordinate alone cannot
        /// show that.
        /// </summary>
        public bool HasLastPosition { get; set; }
        /// <summary>
        /// Null until a time is set.
        /// </summary>
        public DateTime? DeadMarkedTime { get; set; }
    }
}
