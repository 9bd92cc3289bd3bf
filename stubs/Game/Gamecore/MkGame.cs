// Stand-in for the game core (Mk.Common.Gamecore.MkGame, its ActionReader, RealTimeMessaging and Battle):
// plain rules in turns of TurnMs. The messaging's first tick starts the action reader, each tick runs the
// turns up to the game time, and a turn's actions are stamped with its end time. Positions are grid
// coordinates.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Mk.Common.Json;
using Mk.Common.Util;
using UnityEngine;
using static Mk.Common.Gamecore.MkAttackTargetType;

namespace Mk.Common.Gamecore
{
    public class MkBattle
    {
        /// <summary>One team per player; the index is the client number.</summary>
        public readonly MkTeam[] Teams;
        internal MkBattle(int nTeams) { Teams = Enumerable.Range(0, nTeams).Select(i => new MkTeam(i)).ToArray(); }
    }

    public class MkActionReader
    {
        private readonly Queue<MkGameAction2> queue = new Queue<MkGameAction2>();
        public bool IsStarted { get; internal set; }
        /// <summary>The end time of the last turn run (game time, ms).</summary>
        public long TTurnEnd { get; internal set; }
        /// <summary>The next action stamped at or before tRender, else null.</summary>
        public MkGameAction2 DequeueActionForPlayback(long tRender) => queue.Count > 0 && queue.Peek().TTurnEnd <= tRender ? queue.Dequeue() : null;
        internal void Add(MkGameAction2 action) { action.TTurnEnd = TTurnEnd; queue.Enqueue(action); }
    }

    public class MkGame : IMkRealTimeMessaging
    {
        private static readonly MkLog log = new MkLog(typeof(MkGame));

        public delegate void SendMessageToOthers(string message);

        public const int TurnMs = 100, ProtectMs = 5000;
        private const int UnderAttackMs = 2000, AIDecisionMs = 4000;
        private const float CastleObserverRange = 31f, StartAhead = 8f, StartSpacing = 6f;

        private class Hit
        {
            public MkId Id;
            public MkCharacter Caster, Target;
            public MkAttack Attack;
            public Vector2 From, Aim;
            public long THit;
        }

        private readonly MkDbGame gameInfo;
        private readonly MkDropLocation[] dropLocations;
        private readonly Vector2[] castles, castleObservers;
        private readonly bool vsAi;
        private readonly Func<long> getGameTime;
        private readonly Action sendFlush;
        private readonly SendMessageToOthers sendMessageToOthers;
        private readonly List<MkCharacter>[] chosenTeams;
        private readonly List<MkCharacter> units = new List<MkCharacter>();
        private readonly List<Action<long>> commands = new List<Action<long>>();
        private readonly List<Hit> hits = new List<Hit>();
        private int nextId = 1, lastAttackerTeam;
        private bool isOver;

        public readonly int ClientNumber;
        public readonly MkBattle Battle;
        public readonly IMkRealTimeMessaging RealTimeMessaging;
        public readonly MkActionReader ActionReader = new MkActionReader();
        /// <summary>When set, gets every unit's grid position after each turn.</summary>
        public Action<MkAStarUnitPosition[]> debugUpdateUnitMovement;
        /// <summary>When set, the other teams' units stand where it says and UpdateAIs leaves them passive.</summary>
        public MkAITutorial TutorialAI;
        /// <summary>MkUtil.TimeElapsedMs when the last turn ran.</summary>
        public long TLastExecuteTurn { get; private set; }
        /// <summary>Milliseconds each turn took to run.</summary>
        public readonly MkSamplerInt ExecuteTurnTime = new MkSamplerInt(100);

        /// <summary>Castle positions are world x and z, one per team. UpdateAIs plays every team but myClientNumber's; with vsAi TeamInfo marks them as the AI.</summary>
        public MkGame(MkDbGame gameInfo, int myClientNumber, MkAStar aStar, MkDropLocation[] dropLocations, MkVector2[] castlePositions, MkVector2[] castleObserverPositions,
            bool vsAi, Func<long> getGameTime, Action sendFlush, SendMessageToOthers sendMessageToOthers, IMkAIGameState aiGameState)
        {
            this.gameInfo = gameInfo;
            ClientNumber = myClientNumber;
            this.dropLocations = dropLocations;
            castles = castlePositions.Select(p => V(aStar.WorldToGrid(p.toVector3))).ToArray();
            castleObservers = castleObserverPositions.Select(p => V(aStar.WorldToGrid(p.toVector3))).ToArray();
            this.vsAi = vsAi;
            this.getGameTime = getGameTime;
            this.sendFlush = sendFlush;
            this.sendMessageToOthers = sendMessageToOthers;
            Battle = new MkBattle(gameInfo.NPlayers);
            chosenTeams = new List<MkCharacter>[gameInfo.NPlayers];
            RealTimeMessaging = this;
        }

        /// <summary>A client's team, entries of MkCharacter.Catalogue; the turn after every team is set adds the units. This client's team goes to the others.</summary>
        public void SetTeam(int clientNumber, IEnumerable<IMkUnitStats> team)
        {
            chosenTeams[clientNumber] = team.Cast<MkCharacter>().ToList();
            if (clientNumber == ClientNumber) sendMessageToOthers?.Invoke(TeamMessage(clientNumber, chosenTeams[clientNumber]));
        }

        /// <summary>The message that tells the others a client's team.</summary>
        public static string TeamMessage(int clientNumber, IEnumerable<MkCharacter> team) => "Team " + clientNumber + " " + string.Join(" ", team);

        /// <summary>A team message sets that client's team; the others' orders are not played, UpdateAIs plays their units.</summary>
        void IMkRealTimeMessaging.ReceiveMessage(string message)
        {
            string[] words = message.Split(' ');
            if (words[0] == "Team") chosenTeams[int.Parse(words[1])] = words.Skip(2).Select(name => MkCharacter.Catalogue.First(c => c.Name == name)).ToList();
        }

        /// <summary>
        /// From the next turn the caster (a unit of this game) takes uiStateCount, which its snapshots report as
        /// UiStateCount, walks into range for a Unit or Position ability and casts once the ability is ready.
        /// targetPositionOrDirection: the grid point of a Position ability, the direction of a Direction ability.
        /// </summary>
        public void SendTriggerAbility(MkCharacter caster, MkAttack attack, int uiStateCount, MkCharacter target, MkVector2 targetPositionOrDirection)
        {
            sendMessageToOthers?.Invoke("TriggerAbility " + caster + " " + attack + " " + uiStateCount + " " + target + " " + targetPositionOrDirection);
            commands.Add(t =>
            {
                caster.UiStateCount = Math.Max(caster.UiStateCount, uiStateCount);
                if (caster.IsDead || !caster.Abilities.Contains(attack) || (attack.TargetType == Unit && target == null))
                {
                    log.Error("SendTriggerAbility refused ", caster, " ", attack, " ", target);
                    return;
                }
                caster.OrderAttack = attack;
                caster.OrderTarget = attack.TargetType == Unit ? target : null;
                caster.OrderPoint = V(targetPositionOrDirection);
            });
        }

        /// <summary>From the next turn the unit drops its order and stands.</summary>
        public void SendIdle(MkCharacter caster)
        {
            sendMessageToOthers?.Invoke("Idle " + caster);
            commands.Add(t => { if (!caster.IsDead) Idle(caster); });
        }

        /// <summary>Against the AI, and online for the others' units: each live unit of another team without an order uses, at most every AIDecisionMs, its first ready ability that fits on the nearest live enemy.</summary>
        public void UpdateAIs(long tRender)
        {
            if (isOver || TutorialAI != null) return;
            long t = ActionReader.TTurnEnd;
            foreach (MkCharacter unit in units.Where(u => u.Team != ClientNumber && !u.IsDead && u.OrderAttack == null && tRender >= u.TNextAI).ToList())
            {
                MkCharacter enemy = units.Where(u => u.Team != unit.Team && !u.IsDead).OrderBy(u => (u.Position - unit.Position).magnitude).FirstOrDefault();
                if (enemy == null) return;
                float distance = (enemy.Position - unit.Position).magnitude;
                MkAttack attack = unit.Abilities.Where((a, i) => t >= unit.TReady[i] && (a.TargetType == Unit || a.TargetType == Position
                    || (a.TargetType == Self ? t < unit.TUnderAttackEnd : distance <= a.Range + a.Radius))).FirstOrDefault();
                if (attack == null) continue;
                unit.TNextAI = tRender + AIDecisionMs;
                SendTriggerAbility(unit, attack, unit.UiStateCount, enemy, Mk(attack.TargetType == Direction ? enemy.Position - unit.Position : enemy.Position));
            }
        }

        void IMkRealTimeMessaging.TickConnected()
        {
            long now = getGameTime();
            if (!ActionReader.IsStarted)
            {
                ActionReader.TTurnEnd = now;
                ActionReader.IsStarted = true;
            }
            while (ActionReader.TTurnEnd + TurnMs <= now) ExecuteTurn(ActionReader.TTurnEnd + TurnMs);
            sendFlush?.Invoke();
        }

        private void ExecuteTurn(long t)
        {
            Stopwatch watch = Stopwatch.StartNew();
            ActionReader.TTurnEnd = t;
            foreach (Action<long> command in commands) command(t);
            commands.Clear();
            if (units.Count == 0 && chosenTeams.All(team => team != null)) AddUnits(t);
            else if (units.Count > 0 && !isOver) PlayTurn(t);
            ActionReader.Add(new MkGameAction2(MkGameAction2Type.EndTurn));
            ExecuteTurnTime.Add((int)watch.ElapsedMilliseconds);
            TLastExecuteTurn = MkUtil.TimeElapsedMs;
            debugUpdateUnitMovement?.Invoke(units.Select(u => new MkAStarUnitPosition(u.Id, Mk(u.Position))).ToArray());
        }

        private void AddUnits(long t)
        {
            for (int team = 0; team < chosenTeams.Length; team++)
            {
                Vector2 castle = castles[team];
                float ahead = castle.x < MkAStar.GridSize / 2 ? StartAhead : -StartAhead;
                List<MkCharacter> chosen = chosenTeams[team];
                for (int k = 0; k < chosen.Count; k++)
                {
                    MkCharacter unit = chosen[k].NewUnit(new MkId(nextId++), team, 
                        TutorialAI != null && team != ClientNumber ? V(TutorialAI.Positions[k]) : castle + new Vector2(ahead, (k - (chosen.Count - 1) / 2f) * StartSpacing));
                    units.Add(unit);
                    Battle.Teams[team].Units.Add(unit);
                }
            }
            foreach (MkCharacter unit in units)
            {
                MkUnitSnapshot snapshot = Snapshot(unit, t);
                unit.LastSnapshot = snapshot.ToString();
                ActionReader.Add(new MkGameAction2AddUnit { UnitId = unit.Id, Character = unit, Position = Mk(unit.Position), Snapshot = snapshot });
            }
            ActionReader.Add(new MkGameAction2TeamInfo { UserIds = gameInfo.Slots.Select(s => s.UserId).ToArray(), IsAI = Battle.Teams.Select(team => vsAi && team.ClientNumber != ClientNumber).ToArray() });
            ActionReader.Add(new MkGameAction2Drops { Locations = dropLocations, NDrops = dropLocations.Select(d => 1).ToArray() });
        }

        private void PlayTurn(long t)
        {
            foreach (MkCharacter unit in units.Where(u => !u.IsDead && u.OrderAttack != null).ToList()) Step(unit, t);
            foreach (Hit hit in hits.Where(h => h.THit <= t).ToList())
            {
                hits.Remove(hit);
                Resolve(hit, t);
            }
            foreach (MkCharacter unit in units)
            {
                MkUnitSnapshot snapshot = Snapshot(unit, t);
                if (snapshot.ToString() == unit.LastSnapshot) continue;
                unit.LastSnapshot = snapshot.ToString();
                ActionReader.Add(new MkGameAction2UnitSnapshot { UnitId = unit.Id, Snapshot = snapshot });
            }
            List<MkTeam> alive = Battle.Teams.Where(team => team.Units.Any(u => !u.IsDead)).ToList();
            if (alive.Count > 1) return;
            isOver = true;
            MkTeam winner = alive.Count == 1 ? alive[0] : Battle.Teams[lastAttackerTeam];
            log.Info("Victory ", winner);
            ActionReader.Add(new MkGameAction2Victory { TeamThatWon = winner });
        }

        private void Step(MkCharacter unit, long t)
        {
            MkAttack attack = unit.OrderAttack;
            MkCharacter target = unit.OrderTarget;
            if (target != null && target.IsDead)
            {
                Idle(unit);
                return;
            }
            bool walks = attack.TargetType == Unit || attack.TargetType == Position;
            Vector2 point = target != null ? target.Position : unit.OrderPoint, from = unit.Position;
            float distance = (point - from).magnitude;
            if (walks && distance > attack.Range)
            {
                unit.Position += (point - from) * (Math.Min(unit.Speed * TurnMs / 1000f, distance - attack.Range + 0.01f) / distance);
                ActionReader.Add(new MkGameAction2AnimateMovePath { UnitId = unit.Id, Points = new[] { Mk(from), Mk(unit.Position) }, Times = new[] { t, t + TurnMs } });
                return;
            }
            int i = unit.Abilities.IndexOf(attack);
            if (t < unit.TReady[i]) return;
            unit.TReady[i] = t + attack.CooldownMs;
            unit.OrderAttack = null;
            Vector2 aim = attack.TargetType == Direction ? from + unit.OrderPoint.normalized * attack.Range : walks ? point : from;
            Hit hit = new Hit { Id = new MkId(nextId++), Caster = unit, Target = target, Attack = attack, From = from, Aim = aim, THit = t + attack.CastMs };
            hits.Add(hit);
            ActionReader.Add(new MkGameAction2EffectStart { EffectId = hit.Id, CasterId = unit.Id, Attack = attack, TargetId = target?.Id, TargetPosition = Mk(aim), TStart = t, THit = hit.THit });
        }

        private void Resolve(Hit hit, long t)
        {
            MkCharacter caster = hit.Caster;
            MkAttack attack = hit.Attack;
            Vector2 center = attack.TargetType == Direction ? hit.From : hit.Aim;
            List<MkCharacter> struck = attack.TargetType == Self ? new List<MkCharacter> { caster }
                : attack.TargetType == Unit ? units.Where(u => u == hit.Target && !u.IsDead).ToList()
                : units.Where(u => u.Team != caster.Team && !u.IsDead && DistanceToSegment(u.Position, center, hit.Aim) <= attack.Radius).ToList();
            if (attack.TargetType == Self) caster.TProtectedEnd = t + ProtectMs;
            foreach (MkCharacter unit in struck.Where(u => u != caster))
            {
                unit.Health = Math.Max(0, unit.Health - (t < unit.TProtectedEnd ? attack.Damage / 2 : attack.Damage));
                unit.TUnderAttackEnd = t + UnderAttackMs;
                lastAttackerTeam = caster.Team;
                if (unit.IsDead) unit.OrderAttack = null;
                if (unit.IsDead || attack.Knockback <= 0f) continue;
                Vector2 from = unit.Position, to = from + (from - center).normalized * attack.Knockback;
                unit.Position = new Vector2(Mathf.Clamp(to.x, 0f, MkAStar.GridSize), Mathf.Clamp(to.y, 0f, MkAStar.GridSize));
                ActionReader.Add(new MkGameAction2AnimateBatchMotion { UnitId = unit.Id, Points = new[] { Mk(from), Mk(unit.Position) }, Times = new[] { t, t + TurnMs } });
            }
            ActionReader.Add(new MkGameAction2EffectPlay { EffectId = hit.Id, Attack = attack, Position = Mk(hit.Aim), HitUnitIds = struck.Select(u => u.Id).ToArray() });
            ActionReader.Add(new MkGameAction2EffectEnd { EffectId = hit.Id });
            if (!caster.IsDead && caster.OrderAttack == null) Idle(caster);
        }

        private void Idle(MkCharacter unit)
        {
            unit.OrderAttack = null;
            ActionReader.Add(new MkGameAction2AnimateIdle { UnitId = unit.Id, Position = Mk(unit.Position) });
        }

        private MkUnitSnapshot Snapshot(MkCharacter unit, long t) => new MkUnitSnapshot
        {
            Health = unit.Health, MaxHealth = unit.MaxHealth, IsDead = unit.IsDead, IsOnMap = !unit.IsDead,
            IsUnderAttack = t < unit.TUnderAttackEnd, IsVisibleToEnemy = !unit.IsDead && IsSeenByEnemy(unit),
            ObservationRange = unit.ObservationRange, UiStateCount = unit.UiStateCount,
            Conditions = t < unit.TProtectedEnd ? MkSpecialConditionFlags.Protected : MkSpecialConditionFlags.None,
            Abilities = unit.Abilities.Select((a, i) => new MkAbilitySnapshot { Attack = a, TReady = unit.TReady[i], IsReady = t >= unit.TReady[i] }).ToArray(),
        };

        private bool IsSeenByEnemy(MkCharacter unit) =>
            units.Any(u => u.Team != unit.Team && !u.IsDead && (u.Position - unit.Position).magnitude <= u.ObservationRange)
            || castleObservers.Where((c, team) => team != unit.Team).Any(c => (c - unit.Position).magnitude <= CastleObserverRange);

        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a, ap = p - a;
            float f = ab.sqrMagnitude > 0f ? Mathf.Clamp01((ap.x * ab.x + ap.y * ab.y) / ab.sqrMagnitude) : 0f;
            return (ap - ab * f).magnitude;
        }

        private static Vector2 V(MkVector2 v) => new Vector2(v.x, v.y);

        private static MkVector2 Mk(Vector2 v) => new MkVector2(v.x, v.y);
    }
}
