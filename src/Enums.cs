/*
 * Declares two mode enums, one for hiding and one for restoring, which share four member names,
 * and a class of fixed integer item type ids.
 */
namespace QuickPocket
{
    internal enum HideMode
    {
        Local,
        HostHosted,
        OwnerAck,
        Remote,
        LateJoin,
        Cleanup
    }

    internal enum RestoreMode
    {
        Local,
        HostHosted,
        OwnerAck,
        Remote,
        SafeDefaults,
        Cleanup
    }

    /// <summary>
    /// RepoCompat.GetItemType returns -1 when its field is absent, and none of these constants is
    /// -1.
    /// </summary>
    internal static class ItemTypeIds
    {
        public const int DRONE = 0;
        public const int ORB = 1;
        public const int GRENADE = 6;
        public const int MELEE = 7;
        public const int GUN = 9;
        public const int MINE = 11;
        public const int LAUNCHER = 15;
    }
}
