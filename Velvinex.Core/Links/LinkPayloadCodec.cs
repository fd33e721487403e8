/*
 * Turns link and end updates into pipe-separated strings that begin with the version field "1",
 * and parses them back. A link payload has five fields: version, tied flag, tie id, writer actor
 * and sequence. An end payload has four: version, tie id, held flag and reel. The key never goes
 * into the payload; the caller passes it to the decoder, which copies it into the rebuilt update.
 */
using System.Globalization;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    /// <summary>
    /// Wire format for rope updates. Kept out of the domain code so the format
    /// can gain fields without touching callers.
    /// </summary>
    public sealed class LinkPayloadCodec
    {
        private const char Separator = '|';
        private const string Version = "1";
        private const string True = "1";
        private const string False = "0";

        private const int LinkParts = 5;
        private const int EndParts = 4;

        public string EncodeLink(LinkUpdate update)
        {
            return string.Join(
                Separator.ToString(),
                Version,
                update.State.IsTied ? True : False,
                update.State.TieId.ToString(CultureInfo.InvariantCulture),
                update.WriterActor.ToString(CultureInfo.InvariantCulture),
                update.Sequence.ToString(CultureInfo.InvariantCulture));
        }

        public bool TryDecodeLink(string key, string payload, out LinkUpdate update)
        {
            update = default;
            var parts = payload?.Split(Separator);
            // A null payload leaves parts null through the ?. operator and is rejected here, as is
            // any version text other than "1".
            if (parts == null || parts.Length != LinkParts || parts[0] != Version) return false;

            if (!long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var tieId)) return false;
            if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var writer)) return false;
            if (!int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var sequence)) return false;

            // Only the exact text "1" means tied; "0" or any other text decodes as untied instead
            // of failing.
            update = new LinkUpdate(key, new LinkState(parts[1] == True, tieId), writer, sequence);
            return true;
        }

        public string EncodeEnd(EndState state)
        {
            return string.Join(
                Separator.ToString(),
                Version,
                state.TieId.ToString(CultureInfo.InvariantCulture),
                state.IsHeld ? True : False,
                state.Reel.ToString("R", CultureInfo.InvariantCulture));
        }

        public bool TryDecodeEnd(string key, string payload, out EndUpdate update)
        {
            update = default;
            var parts = payload?.Split(Separator);
            if (parts == null || parts.Length != EndParts || parts[0] != Version) return false;

            if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var tieId)) return false;
            if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var reel)) return false;

            // As with links, the held flag is true only for exactly "1"; anything else decodes as
            // not held.
            update = new EndUpdate(key, new EndState(tieId, parts[2] == True, reel));
            return true;
        }
    }
}
