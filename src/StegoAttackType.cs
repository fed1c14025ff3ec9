/*
 * Names the three attacks: tail, stomp and special tail.
 */
namespace JPOGStegosaurus;

internal enum StegoAttackType
{
    Tail,
    Stomp,
    SpecialTail
}
