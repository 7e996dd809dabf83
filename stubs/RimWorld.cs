/*
 * A plain stand-in for the game's RimWorld types that the mod calls, so that it builds and runs
 * outside the game. It is not the game: each method the mod patches does a plain version of the
 * rule that the patch relaxes, and everything the mod only reads is a field the host sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI.Group;

namespace RimWorld
{
    public enum GuestStatus { Guest, Prisoner, Slave }

    public class FactionIdeosTracker
    {
        public List<Ideo> all = new();
        public bool Has(Ideo ideo) => all.Contains(ideo);
    }

    public class Faction
    {
        public static Faction OfPlayer = new();
        public FactionIdeosTracker ideos = new();
    }

    public static class FactionUtility
    {
        public static bool IsPlayerSafe(this Faction faction) => faction != null && faction == Faction.OfPlayer;
    }

    public static class WorkTypeDefOf
    {
        public static WorkTypeDef Warden = new() { defName = "Warden", gerundLabel = "wardening" };
    }

    public class Ideo
    {
        public List<Precept_Role> roles = new();
        public Dictionary<Pawn, Precept_Role> roleHolders = new();
        public Precept_Role GetRole(Pawn p) => roleHolders.TryGetValue(p, out Precept_Role role) ? role : null;
    }

    public class PreceptDef : Def
    {
        public List<RoleRequirement> roleRequirements = new();
        public bool allowSpectatorsFromOtherIdeos;
    }

    public class Precept
    {
        public PreceptDef def = new();
        public Ideo ideo;
    }

    public abstract class RoleRequirement
    {
        public abstract bool Met(Pawn p, Precept_Role role);
    }

    /// <summary>Met when any of the skills reaches the level.</summary>
    public class RoleRequirement_MinSkillAny : RoleRequirement
    {
        public List<SkillDef> skills = new();
        public int minLevel;
        public override bool Met(Pawn p, Precept_Role role) => skills.Any(skill => p.skills.GetSkill(skill).Level >= minLevel);
    }

    public class Precept_Role : Precept
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RequirementsMet(Pawn p) => def.roleRequirements.All(requirement => requirement.Met(p, this));
    }

    public class RitualSpectatorFilter
    {
        public Func<Pawn, bool> accepts = p => true;
        public bool Allowed(Pawn p) => accepts(p);
    }

    public class RitualBehaviorDef : Def
    {
        public string spectatorGerund;
        public RitualSpectatorFilter spectatorFilter;
        public bool spectatorsIgnoreBleeding;
    }

    public class RitualBehaviorWorker
    {
        public RitualBehaviorDef def = new();

        public virtual bool PawnCanFillRole(Pawn pawn, RitualRole role, out string reason, TargetInfo ritualTarget)
        {
            reason = null;
            return true;
        }
    }

    public class Precept_Ritual : Precept
    {
        public bool ritualOnlyForIdeoMembers;
        public RitualBehaviorWorker behavior = new();
    }

    public static class GatheringsUtility
    {
        /// <summary>A pawn keeps attending while it is alive and on its feet.</summary>
        public static bool ShouldPawnKeepAttendingRitual(Pawn p, Precept_Ritual ritual, bool ignoreBleeding = false) => !p.Dead && !p.Downed;
    }

    public class LordJob_Ritual
    {
        public List<Pawn> pawns = new();
        public Precept_Ritual Ritual;
        public RitualRoleAssignments assignments;

        /// <summary>A pawn that loses its mind leaves the ritual.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Notify_InMentalState(Pawn pawn, MentalStateDef stateDef) => pawns.Remove(pawn);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool ShouldRemovePawn(Pawn p, PawnLostCondition reason) => true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Notify_PawnLost(Pawn p, PawnLostCondition condition) => pawns.Remove(p);
    }

    public class LordJob_Ritual_Duel : LordJob_Ritual
    {
        /// <summary>Losing a duelist ends the duel for everyone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Notify_PawnLost(Pawn p, PawnLostCondition condition) => pawns.Clear();
    }

    public class RitualRoleAssignments
    {
        private Precept_Ritual ritual;
        private TargetInfo ritualTarget;
        public Dictionary<string, List<Pawn>> assigned = new();

        public RitualRoleAssignments(Precept_Ritual ritual, TargetInfo ritualTarget)
        {
            this.ritual = ritual;
            this.ritualTarget = ritualTarget;
        }

        public Precept_Ritual Ritual => ritual;

        public IEnumerable<Pawn> AssignedPawns(string roleId) =>
            assigned.TryGetValue(roleId, out List<Pawn> pawns) ? pawns : Enumerable.Empty<Pawn>();

        /// <summary>A prisoner can't spectate, a baby can't take a role that disallows babies, and a role refuses whom it doesn't apply to.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string PawnNotAssignableReason(Pawn p, RitualRole role, Precept_Ritual ritual, RitualRoleAssignments assignments, TargetInfo ritualTarget, out bool stillAddToPawnList)
        {
            stillAddToPawnList = false;
            if (role == null)
            {
                if (p.IsPrisoner)
                    return "MessageRitualRoleMustNotBePrisonerToSpectate".Translate(ritual?.behavior?.def.spectatorGerund ?? "Spectate".Translate()).CapitalizeFirst();
                return null;
            }
            if (ModsConfig.BiotechActive && !role.allowBaby && p.DevelopmentalStage.Baby())
                return "MessageRitualRoleCannotBeBaby".Translate(role.LabelCap);
            return role.AppliesToPawn(p, out string reason, ritualTarget, null, assignments, ritual) ? null : reason;
        }

        /// <summary>Only a free humanlike pawn that could keep attending may spectate.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanEverSpectate(Pawn pawn) =>
            pawn.RaceProps.Humanlike && !pawn.IsPrisoner && GatheringsUtility.ShouldPawnKeepAttendingRitual(pawn, ritual);
    }

    public class RitualRole
    {
        public string Label = "role";
        public string LabelCap => Label.CapitalizeFirst();
        public bool allowChild;
        public bool allowBaby;
        public string customChildDisallowMessage;

        /// <summary>Whether the pawn's ideology role suits this ritual role; here any does.</summary>
        public virtual bool AppliesToRole(Precept_Role role, ref string reason, Precept_Ritual ritual, Pawn p, bool skipReason) => true;

        /// <summary>A child is refused where the role disallows children; the rest is up to AppliesToRole.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool AppliesToPawn(Pawn p, out string reason, TargetInfo selectedTarget, LordJob_Ritual ritual = null, RitualRoleAssignments assignments = null, Precept_Ritual precept = null, bool skipReason = false)
        {
            reason = null;
            if (ForbidsChild(p)) return Refuse(ChildMessage, skipReason, out reason);
            return AppliesToRole(p.Ideo?.GetRole(p), ref reason, ritual?.Ritual ?? assignments?.Ritual ?? precept, p, skipReason);
        }

        protected bool ForbidsChild(Pawn p) => ModsConfig.BiotechActive && !allowChild && p.DevelopmentalStage.Juvenile();

        protected string ChildMessage => customChildDisallowMessage ?? "MessageRitualRoleCannotBeChild".Translate(Label).CapitalizeFirst();

        protected static bool Refuse(string message, bool skipReason, out string reason)
        {
            reason = skipReason ? null : message;
            return false;
        }
    }

    public class RitualRoleColonist : RitualRole
    {
        public WorkTypeDef requiredWorkType;
        public SkillDef usedSkill;

        /// <summary>A free colonist, of age where the role asks it, able to do the role's work.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool AppliesToPawn(Pawn p, out string reason, TargetInfo selectedTarget, LordJob_Ritual ritual = null, RitualRoleAssignments assignments = null, Precept_Ritual precept = null, bool skipReason = false)
        {
            reason = null;
            if (requiredWorkType != null && p.WorkTypeIsDisabled(requiredWorkType))
                return Refuse("MessageRitualRoleMustBeCapableOfGeneric".Translate(LabelCap, requiredWorkType.gerundLabel), skipReason, out reason);
            if (ForbidsChild(p)) return Refuse(ChildMessage, skipReason, out reason);
            if (!p.Faction.IsPlayerSafe()) return Refuse("MessageRitualRoleMustBePlayer".Translate(Label), skipReason, out reason);
            if (p.IsPrisoner) return Refuse("MessageRitualRoleMustBeFree".Translate(Label), skipReason, out reason);
            return true;
        }
    }

    public class RitualRolePrisonerOrSlave : RitualRole
    {
        public bool disallowWildManPrisoner;
        public bool mustBeCapableToFight;

        /// <summary>Only the colony's prisoners and slaves, of age where the role asks it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool AppliesToPawn(Pawn p, out string reason, TargetInfo selectedTarget, LordJob_Ritual ritual = null, RitualRoleAssignments assignments = null, Precept_Ritual precept = null, bool skipReason = false)
        {
            reason = null;
            if (ForbidsChild(p)) return Refuse(ChildMessage, skipReason, out reason);
            if (!p.IsPrisonerOfColony && !p.IsSlaveOfColony)
                return Refuse("MessageRitualRoleMustBePrisonerOrSlave".Translate(LabelCap), skipReason, out reason);
            return true;
        }
    }

    public class RitualRoleIdeoRoleChanger : RitualRole
    {
        /// <summary>A pawn with an ideology, of age where the role asks it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool AppliesToPawn(Pawn p, out string reason, TargetInfo selectedTarget, LordJob_Ritual ritual = null, RitualRoleAssignments assignments = null, Precept_Ritual precept = null, bool skipReason = false)
        {
            reason = null;
            if (ForbidsChild(p)) return Refuse(ChildMessage, skipReason, out reason);
            return p.Ideo != null;
        }
    }

    public class RitualRoleWarden : RitualRole
    {
        /// <summary>A colonist, of age where the role asks it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool AppliesToPawn(Pawn p, out string reason, TargetInfo selectedTarget, LordJob_Ritual ritual = null, RitualRoleAssignments assignments = null, Precept_Ritual precept = null, bool skipReason = false)
        {
            reason = null;
            if (ForbidsChild(p)) return Refuse(ChildMessage, skipReason, out reason);
            if (!p.Faction.IsPlayerSafe()) return Refuse("MessageRitualRoleMustBeColonist".Translate(Label), skipReason, out reason);
            return true;
        }
    }

    public class RitualRolePrisoner : RitualRole
    {
        /// <summary>Only the colony's prisoners, of age where the role asks it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool AppliesToPawn(Pawn p, out string reason, TargetInfo selectedTarget, LordJob_Ritual ritual = null, RitualRoleAssignments assignments = null, Precept_Ritual precept = null, bool skipReason = false)
        {
            reason = null;
            if (ForbidsChild(p)) return Refuse(ChildMessage, skipReason, out reason);
            if (!p.IsPrisonerOfColony) return Refuse("MessageRitualRoleMustBePrisoner".Translate(LabelCap), skipReason, out reason);
            return true;
        }
    }

    public class RitualStage_InteractWithPrisoner
    {
        /// <summary>The pawn assigned as the prisoner, when it is the colony's prisoner and spawned.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual TargetInfo GetSecondFocus(LordJob_Ritual ritual) =>
            ritual.assignments.AssignedPawns("prisoner").FirstOrDefault(p => p.IsPrisonerOfColony && p.Spawned);
    }

    public class Ability
    {
        public Pawn pawn;

        /// <summary>An incapacitated pawn can't use its abilities.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool GizmoDisabled(out string reason)
        {
            reason = pawn.Downed ? "IsIncapped".Translate(pawn.LabelShort, pawn) : (string)null;
            return reason != null;
        }
    }
}
