/*
 * Holds a side with its start and end rooms, a lock type and a key room.
 */
using LibDescent.Data;

namespace DescentRandomizer
{
    public class Connection
    {
        public Side side;
        public Room start;
        public Room end;
        public Room.LockType lock_;
        public Room key;

        /// <summary>
        /// Stores each argument in its same-named field without checks, so null values are kept as
        /// given.
        /// </summary>
        public Connection(Side side, Room start, Room end, Room.LockType lock_, Room key)
        {
            this.side = side;
            this.start = start;
            this.end = end;
            this.lock_ = lock_;
            this.key = key;
        }
    }
}
