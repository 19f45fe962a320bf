/*
 * Two enums: the actions a bot can take, and the behavior modes that the menu stores and applies
 * to the AI.
 */
namespace MimicMod
{
    internal enum MimicAction
    {
        Observe = 0,
        Stalk = 1,
        TakeCover = 2,
        Investigate = 3,
        Rush = 4,
        Attack = 5,
        Jumpscare = 6,
        Ignore = 7
    }

    public enum MimicBehaviorMode
    {
        AdaptiveStalker = 0,
        Jumpscare = 1,
        RuthlessAttacker = 2,
        NonHostile = 3
    }
}
