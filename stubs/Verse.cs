/*
 * A plain stand-in for the game's Verse, Verse.AI, Verse.AI.Group and UnityEngine types, written
 * from what the mod calls so that it builds and runs outside the game. It is not the game: it holds
 * only what the mod uses, settings are saved to a plain XML file in the folder the host names, and
 * the settings page draws nothing but keeps its rows for the host.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Verse.AI;

namespace UnityEngine
{
    /// <summary>
    /// Holds nothing here, unlike Unity's Rect, which carries a position, a width and a height.
    /// </summary>
    public struct Rect { }
}

namespace Verse.AI
{
    public class MentalState { }
    public class MentalState_BabyFit : MentalState { }
}

namespace Verse.AI.Group
{
    public enum PawnLostCondition { Undefined, IncappedOrKilled, InMentalState }
}

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class Log
    {
        /// <summary>
        /// Writes to the console here, where the game writes to its own log.
        /// </summary>
        public static void Message(string text) => Console.WriteLine(text);
    }

    /// <summary>A mod's folder, known by the packageId in its About/About.xml.</summary>
    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly string PackageId;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            PackageId = XElement.Load(Path.Combine(rootDir, "About", "About.xml")).Element("packageId").Value;
        }
    }

    public abstract class Mod
    {
        /// <summary>The folder the host keeps every mod's settings file in.</summary>
        public static string SettingsFolder = "Settings";
        public readonly ModContentPack Content;
        private ModSettings settings;
        private string settingsFile;

        protected Mod(ModContentPack content) { Content = content; }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (settings == null)
            {
                settingsFile = Path.Combine(SettingsFolder, $"Mod_{Content.PackageId}_{typeof(T).Name}.xml");
                settings = new T();
                Scribe.Run(LoadSaveMode.LoadingVars, File.Exists(settingsFile) ? XElement.Load(settingsFile) : new XElement("SettingsBlock"), settings);
            }
            return (T)settings;
        }

        public void WriteSettings()
        {
            if (settings == null) return;
            var node = new XElement("SettingsBlock");
            Scribe.Run(LoadSaveMode.Saving, node, settings);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settingsFile)));
            node.Save(settingsFile);
        }

        public virtual void DoSettingsWindowContents(UnityEngine.Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData() { }
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;

        internal static void Run(LoadSaveMode runMode, XElement runNode, ModSettings target)
        {
            mode = runMode;
            node = runNode;
            try { target.ExposeData(); }
            finally { mode = LoadSaveMode.Inactive; }
        }
    }

    public static class Scribe_Values
    {
        /// <summary>Saves the value under its label, or loads it back; a missing label loads the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
                Scribe.node.Add(new XElement(label, value));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement element = Scribe.node.Element(label);
                value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Draws nothing: each checkbox row is kept for the host to print, and a row whose label the host
    /// has clicked flips its value. The clicks are used up when the listing ends.
    /// </summary>
    public class Listing_Standard
    {
        public static readonly HashSet<string> Clicked = new();
        public static readonly List<(string label, bool value, string tooltip)> Rows = new();

        public void Begin(UnityEngine.Rect rect) => Rows.Clear();

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (Clicked.Contains(label)) checkOn = !checkOn;
            Rows.Add((label, checkOn, tooltip));
        }

        public void Gap(float gapHeight = 12f) { }
        public void End() => Clicked.Clear();
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public static implicit operator string(TaggedString s) => s.text;
        public override string ToString() => text;
    }

    public static class Translator
    {
        /// <summary>A plain, fixed translation: the key followed by its arguments.</summary>
        public static TaggedString Translate(this string key, params object[] args) =>
            new(args.Length == 0 ? key : $"{key}({string.Join(", ", args)})");

        public static string CapitalizeFirst(this string text) =>
            string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

        public static TaggedString CapitalizeFirst(this TaggedString text) => new(((string)text).CapitalizeFirst());
    }

    public static class ModsConfig
    {
        /// <summary>
        /// Here this is a settable field that is true unless a host changes it, whereas the game
        /// reports whether the Biotech expansion is active.
        /// </summary>
        public static bool BiotechActive = true;
    }

    [Flags]
    public enum DevelopmentalStage { None = 0, Newborn = 1, Baby = 2, Child = 4, Adult = 8 }

    public static class DevelopmentalStageExtensions
    {
        public static bool Baby(this DevelopmentalStage stage) => (stage & (DevelopmentalStage.Newborn | DevelopmentalStage.Baby)) != 0;
        public static bool Juvenile(this DevelopmentalStage stage) => (stage & (DevelopmentalStage.Newborn | DevelopmentalStage.Baby | DevelopmentalStage.Child)) != 0;
    }

    [Flags]
    public enum WorkTags { None = 0, Violent = 1 }

    public class Def
    {
        public string defName;
        public string label;
    }

    public class WorkTypeDef : Def { public string gerundLabel; }
    public class SkillDef : Def { }
    public class PawnCapacityDef : Def { }
    public class MentalStateDef : Def { }

    public static class PawnCapacityDefOf
    {
        public static PawnCapacityDef Manipulation = new() { defName = "Manipulation" };
    }

    public class Thing
    {
        public bool Spawned;
    }

    public struct TargetInfo
    {
        public readonly Thing Thing;
        public TargetInfo(Thing thing) { Thing = thing; }
        public static implicit operator TargetInfo(Thing thing) => new(thing);
    }

    public class RaceProperties
    {
        public bool Humanlike = true;
    }

    public class SkillRecord
    {
        public int Level;
        public bool TotallyDisabled;
    }

    public class Pawn_SkillTracker
    {
        public Dictionary<SkillDef, SkillRecord> records = new();

        public SkillRecord GetSkill(SkillDef def)
        {
            if (!records.TryGetValue(def, out SkillRecord record)) records[def] = record = new SkillRecord();
            return record;
        }
    }

    public class PawnCapacitiesHandler
    {
        public HashSet<PawnCapacityDef> lost = new();
        public bool CapableOf(PawnCapacityDef capacity) => !lost.Contains(capacity);
    }

    public class Pawn_HealthTracker
    {
        public PawnCapacitiesHandler capacities = new();
    }

    public class Pawn_WorkSettings
    {
        public HashSet<WorkTypeDef> active = new();
        public bool WorkIsActive(WorkTypeDef workType) => active.Contains(workType);
    }

    public class Pawn : Thing
    {
        public string LabelShort = "pawn";
        public bool Dead;
        public bool Downed;
        public MentalState MentalState;
        public bool InMentalState => MentalState != null;
        public DevelopmentalStage DevelopmentalStage = DevelopmentalStage.Adult;
        public RaceProperties RaceProps = new();
        public Faction Faction;
        public GuestStatus? GuestStatus;
        public bool IsPrisoner => GuestStatus == RimWorld.GuestStatus.Prisoner;
        /// <summary>
        /// Here any prisoner counts as the colony's, whereas the game also needs the player's
        /// faction to be the one holding it.
        /// </summary>
        public bool IsPrisonerOfColony => IsPrisoner;
        public bool IsSlaveOfColony => GuestStatus == RimWorld.GuestStatus.Slave;
        public bool wildMan;
        public Ideo Ideo;
        public WorkTags disabledWorkTags;
        public HashSet<WorkTypeDef> disabledWorkTypes = new();
        public Pawn_SkillTracker skills = new();
        public Pawn_HealthTracker health = new();
        public Pawn_WorkSettings workSettings = new();

        public bool IsWildMan() => wildMan;
        public bool WorkTagIsDisabled(WorkTags tags) => (disabledWorkTags & tags) != 0;
        public bool WorkTypeIsDisabled(WorkTypeDef workType) => disabledWorkTypes.Contains(workType);
        public IEnumerable<Precept_Role> AllRolesForPawn() => Ideo?.roles ?? Enumerable.Empty<Precept_Role>();
        public override string ToString() => LabelShort;
    }
}
