using System.Collections.Generic;
using System.Numerics;

namespace Velvinex.Core.Visual
{
    // A leading rope transmits this ordered snapshot of its wrap path, so the far peer
    // rebuilds the same path locally instead of colliding the rope in its own world.
    public sealed class RopePathCodec
    {
        private const int Axes = 3;

        // [0] = interior contact count; then Contacts*3 floats; then Contacts+1 materials.
        public float[] Encode(IReadOnlyList<Vector3> points, IReadOnlyList<float> materials)
        {
            // Only interior contacts are sent; the receiver keeps its own endpoints.
            var contacts = points.Count - 2;
            var data = new float[1 + contacts * Axes + materials.Count];
            data[0] = contacts;
            var at = 1;
            for (var i = 1; i <= contacts; i++)
            {
                data[at++] = points[i].X;
                data[at++] = points[i].Y;
                data[at++] = points[i].Z;
            }

            foreach (var material in materials) data[at++] = material;
            return data;
        }

        public bool TryDecode(float[] data, List<Vector3> contacts, List<float> materials)
        {
            // Both lists are cleared first, so a rejected input leaves them empty.
            contacts.Clear();
            materials.Clear();
            if (data == null || data.Length < 1) return false;

            // The count travels as a float and is truncated here. The size must then match
            // exactly: for 2 contacts that is 1 + 6 + 3 = 10 floats.
            var count = (int)data[0];
            if (count < 0 || count > RopeWrapPath.MaxContacts ||
                data.Length != 1 + count * Axes + (count + 1))
                return false;

            var at = 1;
            for (var i = 0; i < count; i++)
            {
                contacts.Add(new Vector3(data[at], data[at + 1], data[at + 2]));
                at += Axes;
            }

            // Exactly count + 1 materials are read, one per chord including both endpoint legs.
            for (var i = 0; i <= count; i++) materials.Add(data[at++]);
            return true;
        }
    }
}
