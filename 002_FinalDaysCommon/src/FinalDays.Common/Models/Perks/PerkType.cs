/*
 * Player perk choices, numbered from Normal 0 to CombatEngineer 4.
 */
namespace FinalDays.Common.Models.Perks
{
    public enum PerkType
    {
        Normal,
        Commando,
        Scout,
        Marksman,
        CombatEngineer
    }
}
