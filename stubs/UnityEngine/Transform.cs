// Stand-in for Unity (transforms): Transform hierarchy with local/world pose, RectTransform as data.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        /// <summary>
        /// Scales are multiplied axis by axis and the parent's rotation is ignored, so a rotated
        /// child under a non-uniformly scaled parent gets a different value here than in Unity,
        /// which derives lossy scale from the world matrix.
        /// </summary>
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        /// <summary>
        /// Enumerates a copy of the child list taken when the loop starts, so reparenting or adding
        /// children inside a foreach does not change which children the loop visits, unlike Unity,
        /// whose enumerator reads each child by index from the live list.
        /// </summary>
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Engine.ActiveChanged(gameObject, was);
        }
        private static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { _localPosition = p; localRotation = r; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent is null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (!(_parent is null)) p = _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Rotate(Vector3 euler, Space space = Space.Self)
        {
            Quaternion q = Quaternion.Euler(euler.x, euler.y, euler.z);
            if (space == Space.Self) localRotation = _localRotation * q;
            else rotation = q * rotation;
        }
    }

    // The anchored position is measured from the anchor point in the parent's rect; changing
    // anchors or pivot keeps it, as Unity does.
    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get => _anchorMin; set { Vector2 a = anchoredPosition; _anchorMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => _anchorMax; set { Vector2 a = anchoredPosition; _anchorMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get => _pivot; set { Vector2 a = anchoredPosition; _pivot = value; anchoredPosition = a; } }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition
        {
            get => new Vector2(_localPosition.x, _localPosition.y) - AnchorPoint();
            set { Vector2 p = value + AnchorPoint(); _localPosition = new Vector3(p.x, p.y, _localPosition.z); }
        }
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (_parent is RectTransform p) size += Vector2.Scale(_anchorMax - _anchorMin, p.rect.size);
                return new Rect(-size.x * _pivot.x, -size.y * _pivot.y, size.x, size.y);
            }
        }
        private Vector2 AnchorPoint()
        {
            if (!(_parent is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            Vector2 a = _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot);
            return r.position + Vector2.Scale(r.size, a);
        }
        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }
}
