using UnityEngine;

namespace Velvinex.Plugin.Links
{
    // A sandbag built out of one capsule, for trying ropes out solo: something to
    // brace off of, a body to swing, with no teammate to grab. Nothing animates it,
    // so it behaves as well as the vanilla physics plus gravity and its own momentum.
    public sealed class TestDummy
    {
        /// <summary>
        /// Negative, so it never equals a Photon actor number, which is positive, or zero, which
        /// means no actor.
        /// </summary>
        public const int Actor = -1000000;

        public bool IsPlaced
        {
            get { return _body != null; }
        }

        /// <summary>
        /// Center, RopePoint and Velocity need IsPlaced; with no body they throw.
        /// </summary>
        public Vector3 Center
        {
            get { return _body.position; }
        }

        // A point on the upper body, along the dummy's own up axis.
        public Vector3 RopePoint
        {
            // Example: an upright dummy with its centre 0.8 m above ground has its rope point 1.25
            // m above ground.
            get { return _body.position + _body.transform.up * RopePointHeight; }
        }

        public Vector3 Velocity
        {
            get { return _body.linearVelocity; }
        }

        public bool IsGrounded { get; private set; }

        private const string ObjectName = "Velvinex Test Dummy";
        private const string BodyShader = "Universal Render Pipeline/Lit";
        private const float HalfHeight = 0.8f;
        private const float Radius = 0.3f;
        private const float Mass = 60f; // kg, close to a crewmate
        private const float AngularDamping = 2f; // per second
        private const float RopePointHeight = 0.45f; // m, above the centre
        private const float GroundProbe = 0.15f;
        private static readonly Color BodyColor = new Color(0.9f, 0.55f, 0.15f);

        private Rigidbody _body;
        private Collider _collider;

        // Once a frame, for the view: whether the dummy rests on the ground.
        public void Refresh()
        {
            // The ray reaches 0.8 + 0.15 = 0.95 m down from the centre, which is 15 cm past the
            // bottom of an upright capsule.
            IsGrounded = IsPlaced
                && Physics.Raycast(_body.position, Vector3.down,
                    HalfHeight + GroundProbe, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMapAndMapObjects));
        }

        /// <summary>
        /// Expects no dummy to be placed; TestDummyInput calls it only then.
        /// </summary>
        public void Place(Vector3 groundPoint)
        {
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = ObjectName;
            // Raised by HalfHeight so the bottom of the capsule rests on the ground point.
            body.transform.position = groundPoint + Vector3.up * HalfHeight;
            // The Unity capsule is 2 m tall and 1 m wide. Scaling y by 0.8 makes it 1.6 m tall,
            // and scaling x and z by 0.6 makes it 0.6 m across.
            body.transform.localScale = new Vector3(Radius * 2f, HalfHeight, Radius * 2f);

            _collider = body.GetComponent<Collider>();

            Material material = body.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(BodyShader));
            material.color = BodyColor;

            _body = body.AddComponent<Rigidbody>();
            _body.mass = Mass;
            _body.angularDamping = AngularDamping;
            _body.interpolation = RigidbodyInterpolation.Interpolate;
        }

        public bool IsHitBy(Ray ray, float maxDistance)
        {
            RaycastHit hit;
            return _collider.Raycast(ray, out hit, maxDistance);
        }

        public void Push(Vector3 acceleration)
        {
            // Acceleration mode ignores mass, so the caller passes m/s² directly.
            _body.AddForce(acceleration, ForceMode.Acceleration);
        }

        public void Remove()
        {
            // The object is destroyed at the end of the frame, but IsPlaced turns false at once.
            Object.Destroy(_body.gameObject);
            _body = null;
        }
    }
}
