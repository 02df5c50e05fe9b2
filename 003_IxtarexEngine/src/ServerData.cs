namespace Ixtarex.Engine
{
    /// <summary>
    /// Class used to store serve data and access it later
    /// </summary>
    public class ServerData
    {
        /// <summary>
        /// World to which this ServerData belongs
        /// </summary>
        World World;

        /// <summary>
        /// ID given to each server data during instanciation. Use to access it when need.
        /// </summary>
        public int ID = -1;

        /// <summary>
        /// Automatic ID number generator
        /// </summary>
        static int globalId = 0;

        /// <summary>
        /// Leaves ID at -1 and World null, so IsNull is true, and Data or DeleteCachedData would
        /// throw.
        /// </summary>
        public ServerData() { }
        /// <summary>
        /// Takes the next number from the static counter, so the first instance gets 0, the next 1,
        /// and so on.
        /// </summary>
        public ServerData(World world) { this.World = world; ID = globalId; globalId++; }
        public ServerData(World world, object data) { this.World = world; ID = globalId; globalId++; Data = data; }
        /// <summary>
        /// An explicit ID does not advance the counter, so it may match an ID handed out later.
        /// </summary>
        public ServerData(World world, object data, int ID) { this.World = world; this.ID = ID; Data = data; }
        /// <summary>
        /// Initiate ServerData with a known id
        /// </summary>
        public ServerData(World world, int id) { this.World = world; ID = id; }

        /// <summary>
        /// Delete the cached data;
        /// </summary>
        public void DeleteCachedData() { World.Synchronization.CachedServerData.Remove(ID); }

        /// <summary>
        /// Simple check to know if data is null or not
        /// </summary>
        public bool IsNull { get { return ID == -1; } }

        /// <summary>
        /// A ServerData consists only of an ID, this way the physics world can free references created by the ServerData
        /// </summary>
        public object Data
        {
            get
            {
                return World.Synchronization.CachedServerData[ID];
            }
            set
            {
                // Adds the entry or replaces the one already stored under this ID.
                World.Synchronization.CachedServerData[ID] = value;
            }
        }
    }
}
