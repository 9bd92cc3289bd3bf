// Stand-in for the game core's units and abilities (Mk.Common.Gamecore.MkCharacter, MkAttack,
// MkAttackTargetType) with the unit catalogue.
using System.Collections.ObjectModel;
using UnityEngine;
using T = Mk.Common.Gamecore.MkAttackTargetType;

namespace Mk.Common.Gamecore
{
    /// <summary>
    /// Whom an ability hits: the target unit; the enemies within Radius of the point (for both the caster
    /// first walks into Range), of the line Range long from the caster, or of the caster; the caster itself,
    /// which then takes half damage for MkGame.ProtectMs.
    /// </summary>
    public enum MkAttackTargetType { None, Self, Direction, Unit, Position }

    public class MkAttack
    {
        public readonly string Name;
        public readonly MkAttackTargetType TargetType;
        public readonly float Range, Radius, Knockback;
        public readonly int Damage, CooldownMs;
        public readonly bool IsStim, IsInstantCast;

        public MkAttack(string name, MkAttackTargetType targetType, float range, float radius, int damage, int cooldownMs, float knockback = 0f, bool isStim = false, bool isInstantCast = false)
        {
            Name = name; TargetType = targetType; Range = range; Radius = radius; Damage = damage; CooldownMs = cooldownMs;
            Knockback = knockback; IsStim = isStim; IsInstantCast = isInstantCast;
        }

        public int CastMs => IsInstantCast ? 0 : 500;

        public override string ToString() => Name;
    }

    /// <summary>
    /// A unit of the catalogue, or (with an Id) a unit in a game, made by the core from a catalogue entry.
    /// </summary>
    public class MkCharacter : IMkUnitStats
    {
        private const long Never = 0L, Always = long.MaxValue;

        public static readonly ReadOnlyCollection<MkCharacter> Catalogue = new ReadOnlyCollection<MkCharacter>(new[] {
            new MkCharacter("Orc", 1000, 18f, 4.5f, Always,
                new MkAttack("Cataclysm_Orc", T.Position, 12f, 6f, 150, 8000, knockback: 3f),
                new MkAttack("Smash_Orc", T.Unit, 3f, 0f, 90, 3000)),
            new MkCharacter("DarkKnight", 900, 18f, 5f, Always,
                new MkAttack("DarkProtection_DarkKnight", T.Self, 0f, 0f, 0, 12000, isStim: true),
                new MkAttack("DarkSmash_DarkKnight", T.Unit, 3f, 0f, 110, 3500)),
            new MkCharacter("Warlock", 600, 22f, 4.5f, Always,
                new MkAttack("FireStrike_Warlock", T.Direction, 20f, 2f, 120, 6000),
                new MkAttack("Fireball_Warlock", T.Unit, 16f, 0f, 70, 2500)),
            new MkCharacter("Ranger", 650, 26f, 5.5f, Always,
                new MkAttack("Arrow_Ranger", T.Unit, 20f, 0f, 60, 2000),
                new MkAttack("Volley_Ranger", T.None, 0f, 8f, 50, 7000, isInstantCast: true)),
            new MkCharacter("Golem", 1400, 14f, 3.5f, Never,
                new MkAttack("Quake_Golem", T.None, 0f, 7f, 100, 7000, knockback: 4f),
                new MkAttack("Slam_Golem", T.Unit, 3f, 0f, 100, 3500)),
            new MkCharacter("Assassin", 550, 20f, 6.5f, Never,
                new MkAttack("Backstab_Assassin", T.Unit, 3f, 0f, 160, 4000)),
        });

        public string Name { get; }
        public readonly int MaxHealth;
        public readonly float ObservationRange, Speed;
        public readonly ReadOnlyCollection<MkAttack> Abilities;
        /// <summary>The stand-in's user owns no unit.</summary>
        public bool IsOwned => false;
        public long TFreeStart => 0L;
        public long TFreeEnd { get; }

        /// <summary>Null for a catalogue entry.</summary>
        public MkId Id { get; private set; }
        /// <summary>The client number of its team in a game.</summary>
        public int Team { get; private set; } = -1;

        internal Vector2 Position, OrderPoint;
        internal int Health, UiStateCount;
        internal long[] TReady;
        internal long TUnderAttackEnd, TProtectedEnd, TNextAI;
        internal MkAttack OrderAttack;
        internal MkCharacter OrderTarget;
        internal string LastSnapshot;

        private MkCharacter(string name, int maxHealth, float observationRange, float speed, long tFreeEnd, params MkAttack[] abilities)
        {
            Name = name; MaxHealth = maxHealth; ObservationRange = observationRange; Speed = speed; TFreeEnd = tFreeEnd;
            Abilities = new ReadOnlyCollection<MkAttack>(abilities);
        }

        internal bool IsDead => Health <= 0;

        internal MkCharacter NewUnit(MkId id, int team, Vector2 position)
        {
            MkCharacter unit = (MkCharacter)MemberwiseClone();
            unit.Id = id; unit.Team = team; unit.Position = position; unit.Health = MaxHealth;
            unit.TReady = new long[Abilities.Count];
            return unit;
        }

        public override string ToString() => Id == null ? Name : Name + Id;
    }
}
