using System;
using System.Globalization;

namespace Velvinex.Core.Data
{
    /// <summary>
    /// Room keys of links and their ends, lower actor first: "rkb.link.3.7" and "rkb.end.3.7.7".
    /// Actors may be negative ("rkb.link.-1000000.3"); the transport keeps such keys local.
    /// </summary>
    public static class LinkKeys
    {
        private const string LinkPrefix = "rkb.link.";
        private const string EndPrefix = "rkb.end.";
        private const char Separator = '.';

        /// <summary>
        /// Lower actor in the high half, higher in the low half: one id per unordered pair.
        /// </summary>
        public static long PairId(int firstActor, int secondActor) =>
            ((long)Math.Min(firstActor, secondActor) << 32) | (uint)Math.Max(firstActor, secondActor);

        public static string Build(int firstActor, int secondActor) => LinkPrefix + Pair(firstActor, secondActor);

        public static string BuildEnd(int firstActor, int secondActor, int actor) =>
            EndPrefix + Pair(firstActor, secondActor) + Separator + Number(actor);

        /// <summary>
        /// Accepts only what Build writes: two different actors, lower first, plain integers.
        /// </summary>
        public static bool TryParse(string key, out int first, out int second)
        {
            var numbers = new int[2];
            var ok = TryRead(key, LinkPrefix, numbers) && key == Build(numbers[0], numbers[1]);
            first = ok ? numbers[0] : 0;
            second = ok ? numbers[1] : 0;
            return ok;
        }

        /// <summary>
        /// Accepts only what BuildEnd writes, for an actor that is one of the pair.
        /// </summary>
        public static bool TryParseEnd(string key, out int first, out int second, out int actor)
        {
            var numbers = new int[3];
            var ok = TryRead(key, EndPrefix, numbers) &&
                     (numbers[2] == numbers[0] || numbers[2] == numbers[1]) &&
                     key == BuildEnd(numbers[0], numbers[1], numbers[2]);
            first = ok ? numbers[0] : 0;
            second = ok ? numbers[1] : 0;
            actor = ok ? numbers[2] : 0;
            return ok;
        }

        private static bool TryRead(string key, string prefix, int[] numbers)
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal)) return false;

            var parts = key.Substring(prefix.Length).Split(Separator);
            if (parts.Length != numbers.Length) return false;
            for (var i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                        out numbers[i])) return false;
            }

            return numbers[0] < numbers[1];
        }

        private static string Pair(int firstActor, int secondActor) =>
            Number(Math.Min(firstActor, secondActor)) + Separator + Number(Math.Max(firstActor, secondActor));

        private static string Number(int actor) => actor.ToString(CultureInfo.InvariantCulture);
    }
}
