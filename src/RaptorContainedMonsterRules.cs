/*
 * Picks which contained monster to use from counts of masked, cadaver and living monsters plus two
 * rolls.
 */
namespace LethalRaptor;
internal static class RaptorContainedMonsterRules
{
    internal static ContainedMonsterChoice Choose(int masked, int cadaver, int living, float creatureRoll, int individualRoll)
    {
        if (masked < 0 || cadaver < 0 || living < 0) return ContainedMonsterChoice.None;
        int dead = masked + cadaver;
        if (dead == 0) return living > 0 ? ContainedMonsterChoice.Living : ContainedMonsterChoice.None;
        // A creatureRoll of 0.5 or more picks Living when any exist; otherwise a dead one is
        // picked.
        if (living > 0 && creatureRoll >= 0.5f) return ContainedMonsterChoice.Living;
        // The remainder is kept non-negative; for example, masked 2, cadaver 3 and roll -7 give
        // -2, then 3, so Cadaver.
        int pick = individualRoll % dead; if (pick < 0) pick += dead;
        return pick >= masked ? ContainedMonsterChoice.Cadaver : ContainedMonsterChoice.Masked;
    }
}
