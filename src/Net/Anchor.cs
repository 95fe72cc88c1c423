/*
 * Byte-backed set of five named anchors, numbered from zero.
 */
namespace TootForTat.Net
{
    internal enum Anchor : byte
    {
        World = 0,
        Ship = 1,
        FollowYaw = 2,
        FollowWorld = 3,
        Head = 4
    }
}
