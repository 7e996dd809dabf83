/*
 * Does the game's part for the mod, through the stand-in in stubs/: loads the mod from its folder,
 * runs the static constructors of its [StaticConstructorOnStartup] classes as the game does at
 * startup, then shows the settings page once with the given labels clicked and saves it.
 * Usage: dotnet run --project example -- [--settings FOLDER] ["checkbox label" ...]
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;

var clicks = args.ToList();
int settingsAt = clicks.IndexOf("--settings");
Mod.SettingsFolder = settingsAt >= 0 ? clicks[settingsAt + 1] : Path.Combine(AppContext.BaseDirectory, "Settings");
if (settingsAt >= 0) clicks.RemoveRange(settingsAt, 2);

// The mod's folder is the one above this program that holds About/About.xml.
string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root));

var content = new ModContentPack(root);
Assembly assembly = Assembly.LoadFrom(Path.Combine(root, "Assemblies", "FreeRitual.dll"));
var mod = (Mod)Activator.CreateInstance(assembly.GetTypes().Single(type => type.IsSubclassOf(typeof(Mod))), content);
foreach (Type type in assembly.GetTypes().Where(type => type.IsDefined(typeof(StaticConstructorOnStartup))))
    RuntimeHelpers.RunClassConstructor(type.TypeHandle);

Console.WriteLine(mod.SettingsCategory());
Listing_Standard.Clicked.UnionWith(clicks);
mod.DoSettingsWindowContents(new Rect());
foreach (var row in Listing_Standard.Rows)
    Console.WriteLine($"[{(row.value ? "x" : " ")}] {row.label}");
mod.WriteSettings();
