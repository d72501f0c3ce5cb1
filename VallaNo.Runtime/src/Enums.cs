/*
 * Declares four public enums whose members have explicit values starting at zero, so each member
 * keeps its number even if members are reordered.
 */
namespace VallaNo.Runtime
{
    public enum IndexedDBState
    {
        Unsupported = 0,
        Uninitialized = 1,
        Initializing = 2,
        Ready = 3,
        Error = 4,
    }

    public enum KeyMAadSource
    {
        None = 0,
        BuildGUID = 1,
        Custom = 2,
    }

    public enum RamToDiskOnSceneChange
    {
        Off = 0,
        Always = 1,
    }

    public enum SaveStorageTarget
    {
        LocalDisk = 0,
        SteamCloud = 1,
    }
}
