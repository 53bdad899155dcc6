// Stand-in for HarmonyX's CodeMatcher.MatchForward, which Lib.Harmony 2.4.3 lacks, on its own matchers.
namespace HarmonyLib;

public static class CodeMatcherExtensions
{
    public static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches) =>
        useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);
}
