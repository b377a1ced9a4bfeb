/*
 * Stand-in for the game's Vintagestory.API.Util: matching a code against a pattern whose '*'
 * stands for any run of characters, domain by domain.
 */
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util;

public static class WildcardUtil
{
    public static bool Match(AssetLocation pattern, AssetLocation code)
        => pattern.Domain == code.Domain && Match(pattern.Path, code.Path);

    public static bool Match(string pattern, string text)
        => Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
}
