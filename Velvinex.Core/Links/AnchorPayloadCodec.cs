/*
 * Converts an anchor placement (position, forward and up vectors) to and from a pipe-separated
 * string of nine invariant-culture floats, and builds and parses the string key that pairs a
 * payload with an owner id. The "R" format writes each float so that it parses back to the same
 * value, so TryDecode of Encode's output rebuilds the same placement.
 */
using System.Globalization;
using System.Numerics;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    /// <summary>
    /// Wire format for anchor placements. Floats carry the round-trip format.
    /// </summary>
    public sealed class AnchorPayloadCodec
    {
        public const string KeyPrefix = "rkb.anchor.";

        private const char Separator = '|';
        private const int Fields = 9;
        private const string RoundTrip = "R";

        public string KeyOf(int owner) => KeyPrefix + owner.ToString(CultureInfo.InvariantCulture);

        public bool TryParseKey(string key, out int owner)
        {
            owner = 0;
            // An owner that parses but is zero or negative still makes the result false, and owner
            // then keeps that parsed value.
            return key.StartsWith(KeyPrefix) &&
                   int.TryParse(key.Substring(KeyPrefix.Length), NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out owner) && owner > 0;
        }

        public string Encode(AnchorPlacement placement)
        {
            var values = new[]
            {
                placement.Position.X, placement.Position.Y, placement.Position.Z,
                placement.Forward.X, placement.Forward.Y, placement.Forward.Z,
                placement.Up.X, placement.Up.Y, placement.Up.Z
            };

            var encoded = new string[Fields];
            // Order is position, forward, up, each as X, Y, Z; TryDecode reads indices 0 to 8 in
            // this same order.
            for (var i = 0; i < Fields; i++)
                encoded[i] = values[i].ToString(RoundTrip, CultureInfo.InvariantCulture);
            return string.Join(Separator.ToString(), encoded);
        }

        public bool TryDecode(string payload, out AnchorPlacement placement)
        {
            placement = default;
            if (string.IsNullOrEmpty(payload)) return false;

            var parts = payload.Split(Separator);
            // A trailing separator adds an empty tenth part, so it is rejected here like any other
            // count besides nine.
            if (parts.Length != Fields) return false;

            var values = new float[Fields];
            for (var i = 0; i < Fields; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    return false;
            }

            placement = new AnchorPlacement(
                new Vector3(values[0], values[1], values[2]),
                new Vector3(values[3], values[4], values[5]),
                new Vector3(values[6], values[7], values[8]));
            return true;
        }
    }
}
