/*
 * Converts rival, settler and world enums to the lowercase strings written into saves, and back
 * again. Each ToKey and Parse pair shares one fallback value. An enum value with no key here is
 * written as the fallback key, and a null, unknown or differently cased string reads back as the
 * fallback.
 */
using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Sim
{
    // Enum <-> save-key strings, in the style of TraitUtil / FocusUtil (Infra.cs): ToKey and Parse
    // fall back to the same default, so unknown data settles on one value both ways.

    /// <summary>Rival shelter disposition.</summary>
    public static class RivalDispositionUtil
    {
        /// <summary>
        /// Neutral is the fallback both ways: any value other than Friendly or Hostile is written
        /// as "neutral".
        /// </summary>
        public static string ToKey(RivalDisposition d) => d switch
        {
            RivalDisposition.Friendly => "friendly",
            RivalDisposition.Hostile => "hostile",
            _ => "neutral",
        };
        /// <summary>
        /// Matching is exact and case-sensitive, so "Hostile" or null parses as Neutral.
        /// </summary>
        public static RivalDisposition Parse(string s) => s switch
        {
            "friendly" => RivalDisposition.Friendly,
            "hostile" => RivalDisposition.Hostile,
            _ => RivalDisposition.Neutral,
        };
    }

    /// <summary>Settler aptitude.</summary>
    public static class AptitudeUtil
    {
        public static string ToKey(Aptitude a) => a switch
        {
            Aptitude.Build => "build",
            Aptitude.Combat => "combat",
            Aptitude.Farm => "farm",
            Aptitude.Life => "life",
            _ => "gather",
        };
        /// <summary>
        /// Gather is the fallback, so an empty or unrecognised aptitude key loads as Gather.
        /// </summary>
        public static Aptitude Parse(string s) => s switch
        {
            "build" => Aptitude.Build,
            "combat" => Aptitude.Combat,
            "farm" => Aptitude.Farm,
            "life" => Aptitude.Life,
            _ => Aptitude.Gather,
        };
    }

    /// <summary>Settler job order.</summary>
    public static class WorkerJobUtil
    {
        public static string ToKey(WorkerJob j) => j switch
        {
            WorkerJob.Wood => "wood",
            WorkerJob.Stone => "stone",
            WorkerJob.Ore => "ore",
            _ => "auto",
        };
        /// <summary>
        /// Auto is the fallback, so a null or unknown job key loads as Auto.
        /// </summary>
        public static WorkerJob Parse(string s) => s switch
        {
            "wood" => WorkerJob.Wood,
            "stone" => WorkerJob.Stone,
            "ore" => WorkerJob.Ore,
            _ => WorkerJob.Auto,
        };
    }

    /// <summary>Settler gender: "m" / "f".</summary>
    public static class GenderUtil
    {
        /// <summary>
        /// Only Gender.F writes "f", and only the exact string "f" reads back as F; every other
        /// value or string becomes M.
        /// </summary>
        public static string ToKey(Gender g) => g == Gender.F ? "f" : "m";
        public static Gender Parse(string s) => s == "f" ? Gender.F : Gender.M;
    }

    /// <summary>Settler specialty.</summary>
    public static class WorkerSpecUtil
    {
        public static string ToKey(WorkerSpec s) => s switch
        {
            WorkerSpec.Mining => "mining",
            WorkerSpec.Quarry => "quarry",
            _ => "logging",
        };
        /// <summary>
        /// Logging is the fallback for null or unrecognised specialty keys.
        /// </summary>
        public static WorkerSpec Parse(string s) => s switch
        {
            "mining" => WorkerSpec.Mining,
            "quarry" => WorkerSpec.Quarry,
            _ => WorkerSpec.Logging,
        };
    }

    /// <summary>World difficulty, keys as the new-world screen writes them.</summary>
    public static class DifficultyUtil
    {
        public static string ToKey(Difficulty d) => d switch
        {
            Difficulty.Gentle => "gentle",
            Difficulty.Steep => "steep",
            _ => "normal",
        };
        /// <summary>
        /// Normal is the fallback, so a null or unknown difficulty key loads as Normal.
        /// </summary>
        public static Difficulty Parse(string s) => s switch
        {
            "gentle" => Difficulty.Gentle,
            "steep" => Difficulty.Steep,
            _ => Difficulty.Normal,
        };
    }
}
