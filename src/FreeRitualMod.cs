/*
 * Changes the game's ritual rules through Harmony patches, which a static constructor applies at
 * startup, while a settings page binds checkboxes straight to the static toggles in
 * FreeRitualSettings. Patches that depend on a toggle read it each time they run, so a change made
 * in the page applies at once. The role checks are prefixes that, when their toggles allow it,
 * replace the game's AppliesToPawn logic with a shorter set of tests and skip the original;
 * otherwise they return true and the game's own method runs. Other patches keep a baby's fit from
 * removing it from a ritual, let prisoners spectate, clear the baby rejection reasons, and let a
 * baby use abilities while incapacitated.
 */
using HarmonyLib;
using RimWorld;
using System;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace FreeRitual
{
    public class FreeRitualMod : Mod
    {
        private FreeRitualSettings Settings;

        public FreeRitualMod(ModContentPack content) : base(content)
        {
            // Loading the settings runs ExposeData, which writes the saved values into the static
            // fields that the patches read.
            this.Settings = GetSettings<FreeRitualSettings>();
        }

        /// <summary>
        /// Each checkbox writes by ref into a static field, and the field names do not all match
        /// the labels: the escort label drives RoleColonistFreeGuest, the duelist label drives
        /// RolePrisonerOrSlaveFreeGuest, the spectator label drives RoleSpectatorFreeGuest, and the
        /// execution label drives RolePrisonerFreeGuest.
        /// </summary>
        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listingStandard = new Listing_Standard();
            listingStandard.Begin(inRect);
            // RoleFreeChild also gates the base role, ideology role changer, warden and
            // RequirementsMet patches, not only child checks.
            listingStandard.CheckboxLabeled("Allow Child Attend Ritual", ref FreeRitualSettings.RoleFreeChild, "允许儿童参与仪式，如决斗");
            listingStandard.Gap();
            // RoleFreeBaby also gates the prisoner-spectator branch of the assignment patch and
            // the ability gizmo patch.
            listingStandard.CheckboxLabeled("Allow Baby Attend Ritual/Using Ability (Need Allow Child)", ref FreeRitualSettings.RoleFreeBaby, "允许婴儿参与仪式和释放技能，通常需要与‘允许儿童’一同开启，配合Toddlers效果更佳");
            listingStandard.Gap();
            // Only takes effect while the child toggle is on, because the RequirementsMet patch
            // that reads it returns early otherwise.
            listingStandard.CheckboxLabeled("Roles No Skill Required", ref FreeRitualSettings.RoleFreeSkill, "文化职位变更仪式无视技能需求");
            listingStandard.Gap();
            listingStandard.CheckboxLabeled("Allow Prisoner Escorte", ref FreeRitualSettings.RoleColonistFreeGuest, "允许囚犯押送决斗者");
            listingStandard.Gap();
            listingStandard.CheckboxLabeled("Allow Colonist Duelist", ref FreeRitualSettings.RolePrisonerOrSlaveFreeGuest, "允许非囚犯参与决斗");
            listingStandard.Gap();
            listingStandard.CheckboxLabeled("Allow Prisoner Spectator", ref FreeRitualSettings.RoleSpectatorFreeGuest, "允许囚犯作为仪式观众");
            listingStandard.Gap();
            listingStandard.CheckboxLabeled("Allow Non-Prisoner To Be Execute", ref FreeRitualSettings.RolePrisonerFreeGuest, "允许将非囚犯作为处决仪式的处决对象");
            listingStandard.End();
            base.DoSettingsWindowContents(inRect);
        }
        public override string SettingsCategory()
        {
            return "Free Ritual Settings";
        }
    }

    /// <summary>
    /// The game runs this static constructor once at startup, and that is when every patch below is
    /// applied.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class HarmonyInit
    {
        static HarmonyInit()
        {
            Harmony harmony = new Harmony("LorreTor.FreeRitual");
            // PatchAll applies every class in this assembly marked with HarmonyPatch, including
            // the classes nested in this one, under the id given above.
            harmony.PatchAll();

            Log.Message("[FreeRitual] Patches applied");
        }

        [HarmonyPatch(typeof(LordJob_Ritual), "Notify_InMentalState")]
        public class Patch_LordJob_Ritual_Notify_InMentalState
        {
            /// <summary>
            /// Returning false skips the lord job's reaction to a living pawn in a baby fit, so the
            /// fit does not disturb the ritual. Any other mental state, or a dead pawn, goes
            /// through the original. None of the baby-fit patches read a setting.
            /// </summary>
            private static bool Prefix(Pawn pawn, MentalStateDef stateDef, LordJob_Ritual __instance)
            {
                if (!pawn.Dead && pawn.InMentalState && pawn.MentalState is MentalState_BabyFit)
                {
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(LordJob_Ritual), "ShouldRemovePawn")]
        public class Patch_LordJob_Ritual_ShouldRemovePawn
        {
            /// <summary>
            /// Reports that a baby in a fit should stay in the ritual. Only the InMentalState
            /// reason is intercepted, so every other loss reason still goes to the original.
            /// </summary>
            private static bool Prefix(Pawn p, PawnLostCondition reason, ref bool __result)
            {
                if (reason == PawnLostCondition.InMentalState)
                {
                    // 检查是否是BabyFit状态
                    if (p.InMentalState && p.MentalState is MentalState_BabyFit)
                    {
                        __result = false;
                        return false;
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(LordJob_Ritual), "Notify_PawnLost")]
        public class Patch_LordJob_Ritual_Notify_PawnLost
        {
            /// <summary>
            /// Skips the ritual's pawn-lost handling when the loss is a baby fit, matching the
            /// ShouldRemovePawn patch so that both paths treat the fit the same way.
            /// </summary>
            private static bool Prefix(Pawn p, PawnLostCondition condition)
            {
                // 如果是因为BabyFit被移除，完全跳过原方法
                if (condition == PawnLostCondition.InMentalState)
                {
                    if (p.InMentalState && p.MentalState is MentalState_BabyFit)
                    {
                        // 这个Pawn不会真正离开
                        return false; // 跳过原方法
                    }
                }
                return true; // 继续原方法
            }
        }

        // 为LordJob_Ritual_Duel也添加相同的补丁
        [HarmonyPatch(typeof(LordJob_Ritual_Duel), "Notify_PawnLost")]
        public class Patch_LordJob_Ritual_Duel_Notify_PawnLost
        {
            /// <summary>
            /// Applies the same baby-fit check to the duel lord job's Notify_PawnLost.
            /// </summary>
            private static bool Prefix(Pawn p, PawnLostCondition condition)
            {
                if (condition == PawnLostCondition.InMentalState)
                {
                    if (p.InMentalState && p.MentalState is MentalState_BabyFit)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// <para>允许婴儿担任仪式职位（stillAddToPawnList设为true）;</para>
        /// <para>允许囚犯作为观众</para>
        /// </summary>
        [HarmonyPatch(typeof(RitualRoleAssignments), "PawnNotAssignableReason",
            new Type[] { typeof(Pawn), typeof(RitualRole), typeof(Precept_Ritual), typeof(RitualRoleAssignments), typeof(TargetInfo), typeof(bool) },
            new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal,  ArgumentType.Normal, ArgumentType.Out })]
        public class Patch_RitualRoleAssignments_PawnNotAssignableReason
        {
            // Runs after the game has computed its rejection reason and overrides only two exact
            // messages. The reason is compared with a freshly translated string, so any other
            // rejection stays as it is. Setting __result to null marks the pawn as assignable, and
            // stillAddToPawnList keeps it in the list.
            private static void Postfix(
            Pawn p,
            RitualRole role,
            Precept_Ritual ritual,
            RitualRoleAssignments assignments,
            TargetInfo ritualTarget,
            ref bool stillAddToPawnList,
            ref string __result)
            {
                // This early return also covers the prisoner-spectator branch below, so that
                // branch needs RoleFreeBaby on as well.
                if (!FreeRitualSettings.RoleFreeBaby) return;
                if (ModsConfig.BiotechActive)
                {
                    // For a newborn picked for a role with allowBaby false, the game returns the
                    // cannot-be-baby message with the role's label. The same message is rebuilt
                    // here, it matches, and the reason is cleared.
                    if (role != null
                        && !role.allowBaby
                        && (p.DevelopmentalStage == DevelopmentalStage.Baby || p.DevelopmentalStage == DevelopmentalStage.Newborn)
                        && __result == "MessageRitualRoleCannotBeBaby".Translate(role.LabelCap))
                    {
                        stillAddToPawnList = true;
                        __result = null;
                    }
                }
                // A null role means the pawn is being placed as a spectator. The expected text
                // uses the behavior's spectator gerund, or the generic Spectate word when the
                // ritual or its behavior is missing.
                if (p.IsPrisoner
                    && role == null
                    && __result ==
                    ("MessageRitualRoleMustNotBePrisonerToSpectate"
                    .Translate(ritual?.behavior?.def.spectatorGerund 
                    ?? "Spectate".Translate()).CapitalizeFirst()))
                {
                    stillAddToPawnList = true;
                    __result = null;

                }

            }
        }

        [HarmonyPatch(typeof(RitualRoleAssignments), "CanEverSpectate")]
        public class Patch_RitualRoleAssignments_CanEverSpectate
        {
            /// <summary>
            /// Replaces the spectate check whenever RoleSpectatorFreeGuest is on, applying the
            /// ideology, spectator filter, role-fill and attendance tests below. No prisoner test
            /// is among them, so a prisoner who passes these tests is allowed to spectate.
            /// </summary>
            private static bool Prefix(Pawn pawn, ref bool __result, RitualRoleAssignments __instance)
            {
                // 通过反射获取实例字段：ritual、ritualTarget
                var ritual = (Precept_Ritual)AccessTools.Field(typeof(RitualRoleAssignments), "ritual").GetValue(__instance);
                var ritualTarget = (TargetInfo)AccessTools.Field(typeof(RitualRoleAssignments), "ritualTarget").GetValue(__instance);
                string resultMessage;
                if (!FreeRitualSettings.RoleSpectatorFreeGuest) return true;
                // 原始逻辑
                if (ritual != null &&
                    ritual.ritualOnlyForIdeoMembers &&
                    pawn.Ideo != ritual.ideo &&
                    !ritual.def.allowSpectatorsFromOtherIdeos)
                {
                    // A ritual limited to members of its ideology turns away spectators of another
                    // ideology unless the ritual def allows them.
                    __result = false;
                    return false;
                }

                if (ritual != null &&
                    ritual.behavior.def.spectatorFilter != null &&
                    !ritual.behavior.def.spectatorFilter.Allowed(pawn))
                {
                    // The behavior's spectator filter can still exclude the pawn.
                    __result = false;
                    return false;
                }

                if (ritual != null &&
                    !ritual.behavior.PawnCanFillRole(pawn, null, out resultMessage, ritualTarget))
                {
                    // PawnCanFillRole is called with a null role, the slot that spectators use,
                    // and its message is discarded.
                    __result = false;
                    return false;
                }

                if (pawn.RaceProps.Humanlike)
                {
                    // For a humanlike pawn, the answer comes from whether it could keep attending;
                    // with no ritual, the bleeding flag passed is false.
                    __result = GatheringsUtility.ShouldPawnKeepAttendingRitual(
                        pawn,
                        ritual,
                        ritual?.behavior.def.spectatorsIgnoreBleeding == true);
                    return false;
                }

                // Animals and other non-humanlike pawns never spectate.
                __result = false;
                return false;
            }
        }


        /// <summary>
        /// <para>允许未成年人担任职位，只按职位本身的要求判断</para>
        /// </summary>
        [HarmonyPatch(typeof(RitualRole), "AppliesToPawn")]
        public class Patch_RitualRole_AppliesToPawn
        {
            /// <summary>
            /// With RoleFreeChild on, the base role check is decided entirely by AppliesToRole,
            /// using the pawn's current ideology role (null when it has no ideology or no role),
            /// and the original method is skipped.
            /// </summary>
            private static bool Prefix(
            Pawn p,
            ref string reason,
            TargetInfo selectedTarget,
            LordJob_Ritual ritual,
            RitualRoleAssignments assignments,
            Precept_Ritual precept,
            bool skipReason,
            RitualRole __instance,
            ref bool __result )
            {
                if (!FreeRitualSettings.RoleFreeChild) return true;
                
                Precept_Role role = p.Ideo?.GetRole(p);
                // The ritual is taken from the running lord job first, then from the assignments,
                // then from the precept argument, and stays null if none of them supplies one.
                Precept_Ritual providedRitual = ritual?.Ritual ?? assignments?.Ritual ?? precept;

                __result = __instance.AppliesToRole(role, ref reason, providedRitual, p, skipReason);
                return false;
            }
        }


        /// <summary>
        /// <para>允许囚犯担任殖民者职位，如押送决斗者</para>
        /// <para>允许未成年人参与职位</para>
        /// </summary>
        [HarmonyPatch(typeof(RitualRoleColonist), "AppliesToPawn")]
        public class Patch_RitualRoleColonist_AppliesToPawn
        {
            /// <summary>
            /// Runs its own colonist-role check whenever either the child or the colonist toggle is
            /// on. Each relaxed rule is dropped only if its own toggle is on, while the humanlike,
            /// work type and skill checks stay in force.
            /// </summary>
            private static bool Prefix(
                Pawn p,
                ref bool __result,
                ref string reason,
                bool skipReason,
                RitualRoleColonist __instance)
            {
                if (!FreeRitualSettings.RoleColonistFreeGuest && !FreeRitualSettings.RoleFreeChild) return true;
                // Non-humanlike pawns are refused before any toggle-dependent check.
                if (!p.RaceProps.Humanlike)
                {
                    if (!skipReason)
                        reason = "MessageRitualRoleMustBeHumanlike".Translate(__instance.Label);
                    __result = false;
                    return false;
                }
                // A role that needs a work type or a skill still refuses a pawn who cannot do it;
                // skipReason only suppresses building the message.
                if (__instance.requiredWorkType != null && p.WorkTypeIsDisabled(__instance.requiredWorkType))
                {
                    if (!skipReason)
                        reason = "MessageRitualRoleMustBeCapableOfGeneric".Translate(__instance.LabelCap, __instance.requiredWorkType.gerundLabel);
                    return false;
                }
                if (__instance.usedSkill != null && p.skills.GetSkill(__instance.usedSkill).TotallyDisabled)
                {
                    if (!skipReason)
                        reason = "MessageRitualRoleMustBeCapableOfGeneric".Translate(__instance.LabelCap, __instance.usedSkill.label);
                    return false;
                }
                if (!FreeRitualSettings.RoleFreeChild)
                {
                    if (ModsConfig.BiotechActive
                        && !__instance.allowChild
                        && p.DevelopmentalStage.Juvenile())
                    {

                        if (!skipReason)
                            reason = __instance.customChildDisallowMessage ?? "MessageRitualRoleCannotBeChild".Translate(__instance.Label).CapitalizeFirst();
                        __result = false;
                        return false;
                    }
                }

                // With RoleColonistFreeGuest off and RoleFreeChild on, a colonist child passes,
                // while a pawn outside the player's faction fails the faction test before the
                // prisoner test is reached.
                if (!FreeRitualSettings.RoleColonistFreeGuest)
                {
                    if (!p.Faction.IsPlayerSafe())
                    {
                        if (!skipReason)
                            reason = "MessageRitualRoleMustBePlayer".Translate(__instance.Label);
                        __result = false;
                        return false;
                    }
                    if (p.GuestStatus == GuestStatus.Prisoner)
                    {
                        if (!skipReason)
                            reason = "MessageRitualRoleMustBeFree".Translate(__instance.Label);
                        __result = false;
                        return false;
                    }
                }

                // Reaching this point means every active check passed, and the reason is cleared
                // alongside the true result.
                reason = null;
                __result = true;
                return false;
            }
        }


        /// <summary>
        /// <para>允许非囚犯作为决斗者；允许未成年囚犯作为决斗者</para>
        /// </summary>
        [HarmonyPatch(typeof(RitualRolePrisonerOrSlave), "AppliesToPawn")]
        public class Patch_RitualRolePrisonerOrSlave_AppliesToPawn
        {
            /// <summary>
            /// Follows the same pattern for the prisoner-or-slave role: the wild man and fighting
            /// checks always apply, the child rule applies only with RoleFreeChild off, and the
            /// captive rule applies only with RolePrisonerOrSlaveFreeGuest off.
            /// </summary>
            private static bool Prefix(
                Pawn p,
                ref bool __result,
                ref string reason,
                bool skipReason,
            RitualRolePrisonerOrSlave __instance
                )
            {
                if (!FreeRitualSettings.RolePrisonerOrSlaveFreeGuest && !FreeRitualSettings.RoleFreeChild) return true;

                // An imprisoned wild man is refused when the role disallows one.
                if (__instance.disallowWildManPrisoner && p.IsWildMan() && p.IsPrisoner)
                {
                    if (!skipReason)
                        reason = "MessageRitualRoleMustNotBeImprisonedWildMan".Translate(__instance.LabelCap);
                    __result = false;
                    return false;
                }

                // A fighter needs violence enabled and the Manipulation capacity.
                if (__instance.mustBeCapableToFight && (
                    p.WorkTagIsDisabled(WorkTags.Violent) ||
                    !p.health.capacities.CapableOf(PawnCapacityDefOf.Manipulation)))
                {
                    if (!skipReason)
                        reason = "MessageRitualRoleMustBeCapableOfFighting".Translate(__instance.Label);
                    __result = false;
                    return false;
                }
                if (!FreeRitualSettings.RoleFreeChild)
                {
                    if (ModsConfig.BiotechActive
                        && !__instance.allowChild
                        && p.DevelopmentalStage.Juvenile())
                    {

                        if (!skipReason)
                            reason = __instance.customChildDisallowMessage ?? "MessageRitualRoleCannotBeChild".Translate(__instance.Label).CapitalizeFirst();
                        __result = false;
                        return false;
                    }
                }
                // With this toggle on, a free colonist can fill the role, as in a duel between
                // colonists.
                if (!FreeRitualSettings.RolePrisonerOrSlaveFreeGuest)
                {
                    if (!p.IsPrisonerOfColony && !p.IsSlaveOfColony)
                    {
                        if (!skipReason)
                            reason = "MessageRitualRoleMustBePrisonerOrSlave".Translate(__instance.LabelCap);
                        __result = false;
                        return false;
                    }
                }

                reason = null;
                __result = true;
                return false;
            }
        }


        [HarmonyPatch(typeof(RitualRoleIdeoRoleChanger), "AppliesToPawn")]
        public class Patch_RitualRoleIdeoRoleChanger_AppliesToPawn
        {
            /// <summary>
            /// With RoleFreeChild on, a pawn qualifies for a role change if the player's faction
            /// holds its ideology and it either already has a role or meets the requirements of at
            /// least one role. The RequirementsMet call below goes through the patched version, so
            /// skill requirements may be waived.
            /// </summary>
            private static bool Prefix(
                Pawn p,
                ref string reason,
                TargetInfo selectedTarget,
                LordJob_Ritual ritual,
                RitualRoleAssignments assignments,
                Precept_Ritual precept,
                bool skipReason,
                ref bool __result,
                RitualRoleIdeoRoleChanger __instance)
            {
                if (!FreeRitualSettings.RoleFreeChild) return true;
                // A pawn with no ideology is refused without any reason text.
                if (p.Ideo == null)
                {
                    __result = false;
                    return false;
                }

                // 检查是否有可用的角色需求
                if (p.Ideo.GetRole(p) == null && !p.AllRolesForPawn().Any((Precept_Role r) => r.RequirementsMet(p)))
                {
                    reason = "MessageRitualNoRolesAvailable".Translate(p);
                    __result = false;
                    return false;
                }

                // Only ideologies held by the player's faction can be changed here.
                if (!Faction.OfPlayer.ideos.Has(p.Ideo))
                {
                    reason = "MessageRitualNotOfPlayerIdeo".Translate(p);
                    __result = false;
                    return false;
                }
                if (!FreeRitualSettings.RoleFreeChild)
                {
                    if (ModsConfig.BiotechActive
                        && !__instance.allowChild
                        && p.DevelopmentalStage.Juvenile())
                    {

                        if (!skipReason)
                            reason = __instance.customChildDisallowMessage ?? "MessageRitualRoleCannotBeChild".Translate(__instance.Label).CapitalizeFirst();
                        __result = false;
                        return false;
                    }
                }
                reason = null;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(RitualRoleWarden), "AppliesToPawn")]
        public class Patch_RitualRoleWarden_AppliesToPawn
        {
            /// <summary>
            /// With RoleFreeChild on, a warden is accepted when it is humanlike and belongs to the
            /// player's faction.
            /// </summary>
            private static bool Prefix(
                Pawn p,
                ref string reason,
                TargetInfo selectedTarget,
                LordJob_Ritual ritual,
                RitualRoleAssignments assignments,
                Precept_Ritual precept,
                bool skipReason,
                ref bool __result,
                RitualRoleWarden __instance)
            {
                if (!FreeRitualSettings.RoleFreeChild) return true;
                if (!p.RaceProps.Humanlike)
                {
                    if (!skipReason)
                        reason = "MessageRitualRoleMustBeHumanlike".Translate(__instance.LabelCap);

                    __result = false;
                    return false;
                }

                if (!FreeRitualSettings.RoleFreeChild)
                {
                    if (ModsConfig.BiotechActive
                        && !__instance.allowChild
                        && p.DevelopmentalStage.Juvenile())
                    {

                        if (!skipReason)
                            reason = __instance.customChildDisallowMessage ?? "MessageRitualRoleCannotBeChild".Translate(__instance.Label).CapitalizeFirst();
                        __result = false;
                        return false;
                    }
                    if (!p.workSettings.WorkIsActive(WorkTypeDefOf.Warden))
                    {
                        if (!skipReason)
                            reason = "MessageRitualRoleMustBeCapableOfWardening".Translate(p);
                        __result = false;
                        return false;
                    }
                    if (p.WorkTagIsDisabled(WorkTags.Violent))
                    {
                        if (!skipReason)
                            reason = "MessageRitualRoleMustBeCapableOfViolence".Translate(p);
                        __result = false;
                        return false;
                    }
                }


                // Membership in the player's faction is required whatever the toggles are.
                if (!p.Faction.IsPlayerSafe())
                {
                    if (!skipReason)
                        reason = "MessageRitualRoleMustBeColonist".Translate(__instance.Label);

                    __result = false;
                    return false;
                }

                reason = null;
                __result = true;
                return false;

            }
        }


        [HarmonyPatch(typeof(RitualRolePrisoner), "AppliesToPawn")]
        public class Patch_RitualRolePrisoner_AppliesToPawn
        {
            /// <summary>
            /// Runs when either the child or the execution toggle is on. With RolePrisonerFreeGuest
            /// on, any humanlike pawn, colonists included, can be picked as the prisoner.
            /// </summary>
            private static bool Prefix(
                Pawn p,
                ref string reason,
                TargetInfo selectedTarget,
                LordJob_Ritual ritual,
                RitualRoleAssignments assignments,
                Precept_Ritual precept,
                bool skipReason,
                ref bool __result,
                RitualRolePrisoner __instance)
            {
                if (!FreeRitualSettings.RoleFreeChild && !FreeRitualSettings.RolePrisonerFreeGuest) return true;
                if (!p.RaceProps.Humanlike)
                {
                    if (!skipReason)
                        reason = "MessageRitualRoleMustBeHumanlike".Translate(__instance.LabelCap);

                    __result = false;
                    return false;
                }
                if (!FreeRitualSettings.RoleFreeChild)
                {
                    if (ModsConfig.BiotechActive
                        && !__instance.allowChild
                        && p.DevelopmentalStage.Juvenile())
                    {

                        if (!skipReason)
                            reason = __instance.customChildDisallowMessage ?? "MessageRitualRoleCannotBeChild".Translate(__instance.Label).CapitalizeFirst();

                        __result = false;
                        return false;
                    }
                }
                // When the execution toggle is off, only a prisoner of the colony passes, so
                // turning on just the child toggle admits child prisoners.
                if (!FreeRitualSettings.RolePrisonerFreeGuest)
                {
                    if (!p.IsPrisonerOfColony)
                    {
                        if (!skipReason)
                            reason = "MessageRitualRoleMustBePrisoner".Translate(__instance.LabelCap);

                        __result = false;
                        return false;
                    }
                }
                reason = null;
                __result = true;
                return false;

            }
        }

        /// <summary>
        /// <para>将被处决的对象作为第二焦点，使其在仪式中作为互动目标</para>
        /// </summary>
        [HarmonyPatch(typeof(RitualStage_InteractWithPrisoner), "GetSecondFocus")]
        public class Patch_RitualStage_InteractWithPrisoner_GetSecondFocus
        {
            /// <summary>
            /// With RolePrisonerFreeGuest on, the second focus is the first pawn assigned to the
            /// role with id "prisoner", whatever its guest status. If nobody is assigned, or that
            /// pawn is not spawned, the game's own method decides.
            /// </summary>
            private static bool Prefix(
                LordJob_Ritual ritual,
                ref TargetInfo __result)
            {
                if (!FreeRitualSettings.RolePrisonerFreeGuest)
                {
                    return true; 
                }

                Pawn pawn = ritual.assignments.AssignedPawns("prisoner").FirstOrDefault<Pawn>();
                if (pawn != null && pawn.Spawned)
                {
                    __result = pawn;
                    return false;
                }
                
                return true;
            }
        }

        [HarmonyPatch(typeof(Precept_Role), "RequirementsMet")]
        public class Patch_Precept_Role_RequirementsMet
            {
            /// <summary>
            /// Rebuilds the requirement test when RoleFreeChild is on. Every requirement must pass
            /// except a failing RoleRequirement_MinSkillAny, which is ignored while RoleFreeSkill
            /// is on. A role with no requirements yields true.
            /// </summary>
            private static bool Prefix(
                Precept_Role __instance,
                Pawn p,
                ref bool __result)
            {
                if (!FreeRitualSettings.RoleFreeChild) return true;

                foreach (RoleRequirement requirement in __instance.def.roleRequirements)
                {
                    
                    if (!requirement.Met(p, __instance))
                    {
                        // For a role with a MinSkillAny requirement and one other requirement, a
                        // pawn that misses only the skill passes with RoleFreeSkill on and fails
                        // with it off; the first failing requirement that is not waived ends the
                        // loop.
                        if (FreeRitualSettings.RoleFreeSkill && requirement is RoleRequirement_MinSkillAny)
                        {
                            continue; 
                        }
                        __result = false;
                        return false;
                    }
                }

                __result = true;
                return false;
            }

        }

        /// <summary>
        /// <para>允许婴儿在无行动能力时仍可使用能力</para>
        /// </summary>
        [HarmonyPatch(typeof(Ability), "GizmoDisabled")]
        public class Patch_Ability_GizmoDisabled
        {
            /// <summary>
            /// Lets a baby use an ability while incapacitated. The gizmo is re-enabled only when it
            /// was disabled for exactly the translated incapacitated message, so any other reason
            /// still disables it.
            /// </summary>
            private static void Postfix(Ability __instance, ref bool __result, ref string reason)
            {
                if (!FreeRitualSettings.RoleFreeBaby) return;
                if (__result &&
                    __instance.pawn.DevelopmentalStage.Baby() &&
                    reason == "IsIncapped".Translate(__instance.pawn.LabelShort, __instance.pawn))
                {
                    reason = null;
                    __result = false;
                }
                
            }
        }
    }



}
