/*
 * One test a job of the mod, through its own code as the game joins it: the patches are applied by
 * running HarmonyInit's static constructor, then the stand-in's game methods are called as the game
 * would call them. The toggles and patches are process-wide, so no two tests run at once.
 */
using FreeRitual;
using HarmonyLib;
using RimWorld;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreeRitual.Tests
{
    public class FreeRitualTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every one. A static
        /// constructor runs at most once per process, so the patches are applied once and later
        /// calls do nothing. SetValue(null, true) on every public field needs them all to be static
        /// bools. Resetting them, BiotechActive and the player faction undoes whatever an earlier
        /// test switched off or added.
        /// </summary>
        public FreeRitualTests()
        {
            RuntimeHelpers.RunClassConstructor(typeof(HarmonyInit).TypeHandle);
            foreach (var toggle in typeof(FreeRitualSettings).GetFields()) toggle.SetValue(null, true);
            ModsConfig.BiotechActive = true;
            Faction.OfPlayer = new Faction();
        }

        /// <summary>A new mod folder whose settings folder is its own, with no settings saved yet.</summary>
        private static ModContentPack NewModFolder()
        {
            // Each call gets a fresh temporary folder, so no settings file is left over from
            // another test, and GetSettings looks for its file in this same folder.
            string folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "About"));
            File.WriteAllText(Path.Combine(folder, "About", "About.xml"), "<ModMetaData><packageId>test.mod</packageId></ModMetaData>");
            Mod.SettingsFolder = folder;
            return new ModContentPack(folder);
        }

        private static Pawn Colonist(DevelopmentalStage stage = DevelopmentalStage.Adult) =>
            new Pawn { Faction = Faction.OfPlayer, DevelopmentalStage = stage };

        private static Pawn Prisoner(DevelopmentalStage stage = DevelopmentalStage.Adult) =>
            new Pawn { GuestStatus = GuestStatus.Prisoner, DevelopmentalStage = stage };

        private static bool Applies(RitualRole role, Pawn p) => role.AppliesToPawn(p, out _, default);

        /// <summary>
        /// Fails the test unless the role refuses the pawn, then returns the reason, which can be
        /// null.
        /// </summary>
        private static string Refusal(RitualRole role, Pawn p)
        {
            Assert.False(role.AppliesToPawn(p, out string reason, default));
            return reason;
        }

        private class RoleNeedingIdeoRole : RitualRole
        {
            public Precept_Ritual seen;

            /// <summary>
            /// Records the ritual it was handed and refuses, with a reason, only a pawn that holds
            /// no role in its ideology.
            /// </summary>
            public override bool AppliesToRole(Precept_Role role, ref string reason, Precept_Ritual ritual, Pawn p, bool skipReason)
            {
                seen = ritual;
                reason = role == null ? "no ideo role" : null;
                return role != null;
            }
        }

        private class Unmet : RoleRequirement
        {
            public override bool Met(Pawn p, Precept_Role role) => false;
        }

        /// <summary>
        /// The saved file holds only RoleFreeChild. RoleFreeBaby is switched off in memory first,
        /// so its coming back true shows that a key missing from the file loads as true rather than
        /// keeping the earlier value.
        /// </summary>
        [Fact]
        public void LoadingReadsSavedTogglesBackAndMissingKeysAsTrue()
        {
            ModContentPack content = NewModFolder();
            File.WriteAllText(Path.Combine(Mod.SettingsFolder, "Mod_test.mod_FreeRitualSettings.xml"),
                "<SettingsBlock><RoleFreeChild>false</RoleFreeChild></SettingsBlock>");
            FreeRitualSettings.RoleFreeBaby = false;

            new FreeRitualMod(content);

            Assert.False(FreeRitualSettings.RoleFreeChild);
            Assert.True(FreeRitualSettings.RoleFreeBaby);
        }

        /// <summary>
        /// The clicked label belongs to RolePrisonerOrSlaveFreeGuest, and one pass of the page
        /// flips it to false. It is then set back to true in memory, and a new mod is built over
        /// the same folder, so reading false again can only come from the file WriteSettings wrote.
        /// </summary>
        [Fact]
        public void SettingsPageFlipsTheClickedLabelsToggleAndSavesIt()
        {
            ModContentPack content = NewModFolder();
            var mod = new FreeRitualMod(content);
            Assert.Equal("Free Ritual Settings", mod.SettingsCategory());

            Listing_Standard.Clicked.Add("Allow Colonist Duelist");
            mod.DoSettingsWindowContents(new Rect());

            Assert.Equal(7, Listing_Standard.Rows.Count);
            Assert.False(FreeRitualSettings.RolePrisonerOrSlaveFreeGuest);
            // Every toggle was true before the click, so exactly one false field shows that the
            // click changed nothing else.
            Assert.Single(typeof(FreeRitualSettings).GetFields(), toggle => !(bool)toggle.GetValue(null));
            mod.WriteSettings();
            FreeRitualSettings.RolePrisonerOrSlaveFreeGuest = true;
            new FreeRitualMod(content);
            Assert.False(FreeRitualSettings.RolePrisonerOrSlaveFreeGuest);
        }

        [Fact]
        public void StartupAppliesEveryPatch()
        {
            int patched = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains("LorreTor.FreeRitual"));
            Assert.Equal(15, patched);
        }

        [Fact]
        public void BabyInAFitStaysInTheRitual()
        {
            var baby = new Pawn { DevelopmentalStage = DevelopmentalStage.Baby, MentalState = new MentalState_BabyFit() };
            var berserk = new Pawn { MentalState = new MentalState() };
            var ritual = new LordJob_Ritual { pawns = { baby, berserk } };

            ritual.Notify_InMentalState(baby, null);
            ritual.Notify_InMentalState(berserk, null);
            Assert.Equal(new[] { baby }, ritual.pawns);
            Assert.False(ritual.ShouldRemovePawn(baby, PawnLostCondition.InMentalState));
            Assert.True(ritual.ShouldRemovePawn(baby, PawnLostCondition.IncappedOrKilled));
            ritual.Notify_PawnLost(baby, PawnLostCondition.InMentalState);
            Assert.Contains(baby, ritual.pawns);
            ritual.Notify_PawnLost(baby, PawnLostCondition.IncappedOrKilled);
            Assert.Empty(ritual.pawns);

            var duel = new LordJob_Ritual_Duel { pawns = { baby, berserk } };
            duel.Notify_PawnLost(baby, PawnLostCondition.InMentalState);
            Assert.Equal(2, duel.pawns.Count);
            duel.Notify_PawnLost(berserk, PawnLostCondition.IncappedOrKilled);
            Assert.Empty(duel.pawns);
        }

        [Fact]
        public void AssignmentClearsTheBabyAndPrisonerSpectatorReasons()
        {
            var role = new RitualRoleColonist { Label = "dancer" };
            Pawn baby = Colonist(DevelopmentalStage.Newborn);
            var ritual = new Precept_Ritual { behavior = { def = { spectatorGerund = "watching" } } };

            Assert.Null(RitualRoleAssignments.PawnNotAssignableReason(baby, role, ritual, null, default, out bool stillAdd));
            Assert.True(stillAdd);
            Assert.Null(RitualRoleAssignments.PawnNotAssignableReason(Prisoner(), null, ritual, null, default, out stillAdd));
            Assert.True(stillAdd);
            Assert.Null(RitualRoleAssignments.PawnNotAssignableReason(Prisoner(), null, null, null, default, out stillAdd));

            FreeRitualSettings.RoleFreeBaby = false;
            Assert.Equal("MessageRitualRoleCannotBeBaby(Dancer)", RitualRoleAssignments.PawnNotAssignableReason(baby, role, ritual, null, default, out stillAdd));
            Assert.False(stillAdd);
            Assert.Equal("MessageRitualRoleMustNotBePrisonerToSpectate(watching)", RitualRoleAssignments.PawnNotAssignableReason(Prisoner(), null, ritual, null, default, out _));
        }

        [Fact]
        public void PrisonersMaySpectateWhileTheOtherSpectatorRulesStay()
        {
            var ideo = new Ideo();
            var ritual = new Precept_Ritual { ideo = ideo, ritualOnlyForIdeoMembers = true };
            var assignments = new RitualRoleAssignments(ritual, default);
            var prisoner = new Pawn { GuestStatus = GuestStatus.Prisoner, Ideo = ideo };

            Assert.True(assignments.CanEverSpectate(prisoner));
            Assert.False(assignments.CanEverSpectate(new Pawn { Ideo = new Ideo() }));
            Assert.False(assignments.CanEverSpectate(new Pawn { Ideo = ideo, RaceProps = { Humanlike = false } }));
            ritual.behavior.def.spectatorFilter = new RitualSpectatorFilter { accepts = p => false };
            Assert.False(assignments.CanEverSpectate(new Pawn { Ideo = ideo }));

            ritual.behavior.def.spectatorFilter = null;
            FreeRitualSettings.RoleSpectatorFreeGuest = false;
            Assert.False(assignments.CanEverSpectate(prisoner));
        }

        [Fact]
        public void BaseRoleIsDecidedByAppliesToRoleAlone()
        {
            var role = new RoleNeedingIdeoRole();
            var ideo = new Ideo();
            var child = new Pawn { DevelopmentalStage = DevelopmentalStage.Child, Ideo = ideo };
            ideo.roleHolders[child] = new Precept_Role();
            var planned = new Precept_Ritual();

            Assert.True(role.AppliesToPawn(child, out _, default, null, new RitualRoleAssignments(planned, default), new Precept_Ritual()));
            Assert.Same(planned, role.seen);
            Assert.Equal("no ideo role", Refusal(role, new Pawn { DevelopmentalStage = DevelopmentalStage.Child }));
        }

        [Fact]
        public void ColonistRoleTakesPrisonersAndChildrenButNotTheUnable()
        {
            var role = new RitualRoleColonist { requiredWorkType = WorkTypeDefOf.Warden, usedSkill = new SkillDef() };
            Pawn unable = Colonist();
            unable.disabledWorkTypes.Add(WorkTypeDefOf.Warden);
            Pawn unskilled = Colonist();
            unskilled.skills.GetSkill(role.usedSkill).TotallyDisabled = true;

            Assert.True(Applies(role, Prisoner()));
            Assert.False(Applies(role, unable));
            Assert.False(Applies(role, unskilled));
            FreeRitualSettings.RoleColonistFreeGuest = false;
            Assert.Equal("MessageRitualRoleMustBePlayer(role)", Refusal(role, Prisoner()));
            Assert.True(Applies(role, Colonist(DevelopmentalStage.Child)));
            FreeRitualSettings.RoleFreeChild = false;
            Assert.False(Applies(role, unable));
        }

        [Fact]
        public void PrisonerOrSlaveRoleTakesColonistsButNotTheUnfitOrWildMen()
        {
            var role = new RitualRolePrisonerOrSlave { mustBeCapableToFight = true, disallowWildManPrisoner = true };
            Pawn pacifist = Colonist();
            pacifist.disabledWorkTags = WorkTags.Violent;
            Pawn wildMan = Prisoner();
            wildMan.wildMan = true;

            Assert.True(Applies(role, Colonist()));
            Assert.Equal("MessageRitualRoleMustBeCapableOfFighting(role)", Refusal(role, pacifist));
            Assert.Equal("MessageRitualRoleMustNotBeImprisonedWildMan(Role)", Refusal(role, wildMan));
            FreeRitualSettings.RolePrisonerOrSlaveFreeGuest = false;
            Assert.Equal("MessageRitualRoleMustBePrisonerOrSlave(Role)", Refusal(role, Colonist()));
            Assert.True(Applies(role, Prisoner(DevelopmentalStage.Child)));
        }

        [Fact]
        public void IdeoRoleChangerTakesChildrenWithARoleToChange()
        {
            var role = new RitualRoleIdeoRoleChanger();
            var ideo = new Ideo();
            Faction.OfPlayer.ideos.all.Add(ideo);
            var holder = new Pawn { DevelopmentalStage = DevelopmentalStage.Child, Ideo = ideo };
            ideo.roleHolders[holder] = new Precept_Role();
            var candidate = new Pawn { DevelopmentalStage = DevelopmentalStage.Child, Ideo = ideo, LabelShort = "Ann" };

            Assert.True(Applies(role, holder));
            Assert.Equal("MessageRitualNoRolesAvailable(Ann)", Refusal(role, candidate));
            ideo.roles.Add(new Precept_Role());
            Assert.True(Applies(role, candidate));
            Assert.Equal("MessageRitualNotOfPlayerIdeo(Bo)", Refusal(role, new Pawn { Ideo = new Ideo { roles = { new Precept_Role() } }, LabelShort = "Bo" }));
            Assert.Null(Refusal(role, new Pawn()));
        }

        [Fact]
        public void WardenRoleTakesChildrenOfThePlayersFactionOnly()
        {
            var role = new RitualRoleWarden();

            Assert.True(Applies(role, Colonist(DevelopmentalStage.Child)));
            Assert.Equal("MessageRitualRoleMustBeColonist(role)", Refusal(role, new Pawn { Faction = new Faction() }));
            Assert.Equal("MessageRitualRoleMustBeHumanlike(Role)", Refusal(role, new Pawn { Faction = Faction.OfPlayer, RaceProps = { Humanlike = false } }));
        }

        [Fact]
        public void ExecutionTakesAColonistAsThePrisoner()
        {
            var role = new RitualRolePrisoner();
            Pawn colonist = Colonist();
            var ritual = new LordJob_Ritual { assignments = new RitualRoleAssignments(null, default) };
            ritual.assignments.assigned["prisoner"] = new List<Pawn> { colonist };
            var stage = new RitualStage_InteractWithPrisoner();

            Assert.True(Applies(role, colonist));
            Assert.Null(stage.GetSecondFocus(ritual).Thing);
            colonist.Spawned = true;
            Assert.Same(colonist, stage.GetSecondFocus(ritual).Thing);
            FreeRitualSettings.RolePrisonerFreeGuest = false;
            Assert.Equal("MessageRitualRoleMustBePrisoner(Role)", Refusal(role, colonist));
            Assert.Null(stage.GetSecondFocus(ritual).Thing);
        }

        /// <summary>
        /// GetSkill creates the record at level 0, below the minimum of 5, so the skill requirement
        /// alone fails unless RoleFreeSkill waives it. The Unmet requirement keeps the result false
        /// even with the toggle on.
        /// </summary>
        [Fact]
        public void SkillRequirementIsWaivedButNoOther()
        {
            var skill = new SkillDef();
            var role = new Precept_Role();
            role.def.roleRequirements.Add(new RoleRequirement_MinSkillAny { skills = { skill }, minLevel = 5 });

            Assert.True(role.RequirementsMet(Colonist()));
            FreeRitualSettings.RoleFreeSkill = false;
            Assert.False(role.RequirementsMet(Colonist()));
            FreeRitualSettings.RoleFreeSkill = true;
            role.def.roleRequirements.Add(new Unmet());
            Assert.False(role.RequirementsMet(Colonist()));
        }

        [Fact]
        public void IncapacitatedBabyMayUseAbilities()
        {
            var baby = new Ability { pawn = new Pawn { DevelopmentalStage = DevelopmentalStage.Baby, Downed = true } };
            var adult = new Ability { pawn = new Pawn { Downed = true, LabelShort = "Cy" } };

            Assert.False(baby.GizmoDisabled(out string reason));
            Assert.Null(reason);
            Assert.True(adult.GizmoDisabled(out reason));
            Assert.Equal("IsIncapped(Cy, Cy)", reason);
            FreeRitualSettings.RoleFreeBaby = false;
            Assert.True(baby.GizmoDisabled(out _));
        }
    }
}
