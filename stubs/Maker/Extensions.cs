// Stand-in for the maker's extension helpers (Milestone.DotNet.Extensions): text to bool.
namespace Milestone.DotNet.Extensions
{
    public static class StringExtensions
    {
        // "true", "yes", "on", "1" (any case, trimmed) are true; anything else, null included, is false.
        public static bool ToBool(this string s)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "on":
                case "1":
                    return true;
                default:
                    return false;
            }
        }
    }
}
