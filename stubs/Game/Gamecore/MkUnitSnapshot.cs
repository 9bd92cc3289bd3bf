// Stand-in for the game core's unit snapshot (the state of a unit as a UnitSnapshot action reports it).
using System;
using System.Linq;

namespace Mk.Common.Gamecore
{
    public struct MkAbilitySnapshot
    {
        public MkAttack Attack;
        public bool IsReady;
        /// <summary>The game time from which it may be cast again.</summary>
        public long TReady;
        /// <summary>False for the default value, i.e. an ability the snapshot does not hold.</summary>
        public bool IsSet => Attack != null;
    }

    public class MkUnitSnapshot
    {
        public int Health, MaxHealth;
        public bool IsDead, IsUnderAttack, IsVisibleToEnemy, IsOnMap;
        public int NDropsCarried;
        public float ObservationRange;
        /// <summary>The last ui state count the core has taken for this unit (see SendTriggerAbility).</summary>
        public int UiStateCount;
        public MkSpecialConditionFlags Conditions;
        public MkAbilitySnapshot[] Abilities;

        public bool IsConditionSet(MkSpecialConditionFlags flag) => (Conditions & flag) != 0;

        public int FindAbilityIndex(MkAttack attack) => Array.FindIndex(Abilities, a => a.Attack == attack);

        public override string ToString() => $"{Health}/{MaxHealth} dead {IsDead} attacked {IsUnderAttack} seen {IsVisibleToEnemy} {Conditions} ui {UiStateCount} ready "
            + string.Join(",", Abilities.Select(a => a.IsReady + "@" + a.TReady));
    }
}
