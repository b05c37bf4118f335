// Stand-in for the LibDescent.Data library: the game's numbers, under the names that src/ uses.
namespace LibDescent.Data
{
    public enum ObjectType : sbyte
    {
        None = -1,
        Robot = 2,
        Hostage = 3,
        PlayerStart = 4,
        PlayerSpawnPoint = PlayerStart,
        Weapon = 5,
        Camera = 6,
        Powerup = 7,
        Debris = 8,
        Reactor = 9,
        ReactorTrigger = Reactor,
        Coop = 14,
        CoopSpawnPoint = Coop,
    }

    public enum WallType : byte
    {
        Normal = 0,
        Destroyable = 1,
        Door = 2,
        Illusion = 3,
        Open = 4,
        Closed = 5,
        Cloaked = 7,
    }

    [Flags]
    public enum WallFlags : byte
    {
        BlastOpened = 0x01,
        DoorOpened = 0x02,
        /// <summary>
        /// A bit that Descent 1 leaves unused.
        /// </summary>
        HiddenAutomap = 0x04,
        Locked = 0x08,
    }

    [Flags]
    public enum WallKeyFlags : byte
    {
        None = 1,
        Blue = 2,
        Red = 4,
        Gold = 8,
        Yellow = Gold,
    }

    public enum SegFunction : byte
    {
        None = 0,
        Reactor = 3,
    }

    public enum SegSide
    {
        Left, Top, Right, Bottom, Back, Front
    }

    [Flags]
    public enum D1TriggerFlags : ushort
    {
        DoorTrigger = 0x001,
        ExitTrigger = 0x008,
        SecretExitTrigger = 0x100,
    }

    [Flags]
    public enum TriggerType : ushort
    {
        DoorTrigger = 0x001,
        ExitTrigger = 0x008,
        SecretExitTrigger = 0x100,
    }
}
