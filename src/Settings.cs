/*
 * Holds one run's options as an immutable record; only input and seed are required, and every
 * other option has a default. The nested enums pick how doors and spawn points are handled.
 * SpawnPointAddMode is a flags enum, so Powerup | Robot (3) asks for both kinds.
 */
using LibDescent.Data;

namespace DescentRandomizer
{
    /// <summary>
    /// saveFile defaults to a path with no extension, while the output naming elsewhere assumes a
    /// four-character extension.
    /// </summary>
    public record Settings(string input, int seed, Settings.DoorRandomizationMode doorMode = Settings.DoorRandomizationMode.None,
        bool lockDoors = false, bool randomizeObjects = false, bool randomDrops = false, Settings.SpawnPointMode spawnMode = Settings.SpawnPointMode.AddBasic,
        Settings.SpawnPointAddMode addMode = Settings.SpawnPointAddMode.Powerup, bool freeInvuln = true, string saveFile = "./_random_", bool tryLevel7Hack = false, bool debug = false)
    {
        /// <summary>
        /// Values are bit flags, so None (0) means nothing is added and the two others can be
        /// combined.
        /// </summary>
        [Flags]
        public enum SpawnPointAddMode
        {
            None = 0,
            Powerup = 1,
            Robot = 2
        }
        public enum SpawnPointMode
        {
            None = 0,
            Remove = 1,
            AddBasic = 2,
            AddFromLevel = 3,
            AddFromAny = 4
        }
        public enum DoorRandomizationMode
        {
            None = 0,
            Increase = 1,
            All = 2,
            Unlock = 3
        }
    }
}
