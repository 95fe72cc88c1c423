/*
 * Two byte-backed enums for trumpet event kinds and trumpet scripts, both numbered from one.
 */
namespace TootForTat.Net
{
    internal enum TrumpetEventType : byte
    {
        Blast = 1,
        Dismiss = 2
    }

    internal enum TrumpetScript : byte
    {
        Sneak = 1,
        Lurk = 2,
        Turnaround = 3,
        Face = 4,
        ChoirVoice = 5,
        Peekaboo = 6,
        KillLunge = 7
    }
}
