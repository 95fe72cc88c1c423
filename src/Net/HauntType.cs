/*
 * Byte-backed haunt kinds numbered from one, so zero names none.
 */
namespace TootForTat.Net
{
    internal enum HauntType : byte
    {
        Sneak = 1,
        Lurk = 2,
        LurkDouble = 3,
        Turnaround = 4,
        Face = 5,
        Choir = 6,
        Peekaboo = 7,
        Kill = 8
    }
}
