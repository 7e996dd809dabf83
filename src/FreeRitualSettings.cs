/*
 * Holds the on/off switches for each relaxed ritual rule as static fields, which the patches and
 * the settings page read directly, and saves them with the mod's settings.
 */
using Verse;

namespace FreeRitual
{
    public class FreeRitualSettings : ModSettings
    {
        /// <summary>
        /// Each switch is stored under its own key with a default of true, so a key missing on load
        /// leaves that rule relaxed.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref RoleFreeChild, "RoleFreeChild", true);
            Scribe_Values.Look(ref RoleFreeBaby, "RoleFreeBaby", true);
            Scribe_Values.Look(ref RoleFreeSkill, "RoleFreeSkill", true);
            Scribe_Values.Look(ref RoleColonistFreeGuest, "RoleColonistFreeGuest", true);
            Scribe_Values.Look(ref RolePrisonerOrSlaveFreeGuest, "RolePrisonerOrSlaveFreeGuest", true);
            Scribe_Values.Look(ref RoleSpectatorFreeGuest, "RoleSpectatorFreeGuest", true);
            Scribe_Values.Look(ref RolePrisonerFreeGuest, "RolePrisonerFreeGuest", true);
        }
        public static bool RoleFreeChild = true;
        public static bool RoleFreeBaby = true;
        public static bool RoleFreeSkill = true;
        public static bool RoleColonistFreeGuest = true;
        public static bool RolePrisonerOrSlaveFreeGuest = true;
        public static bool RoleSpectatorFreeGuest = true;
        public static bool RolePrisonerFreeGuest = true;
    }
}
