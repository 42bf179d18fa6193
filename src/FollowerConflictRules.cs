/*
 * Rules for a follower's conflict score: which modes and effects are valid, how an effect moves
 * the score, how the score maps to a named level, and when departure is allowed.
 */
namespace FollowerTalk;

internal static class FollowerConflictRules
{
    public static readonly string[] Modes = { "off", "feelings", "may_leave" };
    public const string Off = "off", Feelings = "feelings", MayLeave = "may_leave";

    public static bool IsValidMode(string mode)
    {
        return System.Array.IndexOf(Modes, mode) >= 0;
    }

    public static int Apply(int score, string effect)
    {
        int change = effect switch
        {
            "hurt" => 10,
            "deep_hurt" => 20,
            "repair" => -12,
            "deep_repair" => -24,
            _ => 0
        };
        // The result is clamped to 0..100. For example, 95 after hurt gives 100, and 5 after
        // repair gives 0. "same" and unknown effects change nothing.
        return System.Math.Max(0, System.Math.Min(100, score + change));
    }

    public static bool IsValidEffect(string effect)
    {
        return effect == "same" || effect == "hurt" || effect == "deep_hurt" || effect == "repair" || effect == "deep_repair";
    }

    public static string Level(int score)
    {
        if (score >= 75) return "ready_to_leave";
        if (score >= 45) return "resentful";
        // Bands: 75 and above is ready_to_leave, 45 to 74 is resentful, 20 to 44 is hurt, and
        // below 20 is calm.
        return score >= 20 ? "hurt" : "calm";
    }

    public static bool AllowDeparture(string mode, int score, string intent, bool imprisoned)
    {
        // All four conditions must hold: may_leave mode, a score of at least 75 (the
        // ready_to_leave band), a leave intent, and not imprisoned.
        return mode == MayLeave && score >= 75 && intent == "leave" && !imprisoned;
    }
}
