// Stand-in for Unity's Transform and RectTransform (UnityEngine): the TRS hierarchy and the
// anchor maths of UI rectangles.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentOf;
        internal Vector3 storedLocalPosition;
        private Quaternion storedLocalRotation = Quaternion.identity;
        private Vector3 storedLocalScale = Vector3.one;

        public Transform parent
        {
            get => parentOf;
            set => SetParent(value, true);
        }

        public virtual Vector3 localPosition
        {
            get => storedLocalPosition;
            set => storedLocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => storedLocalRotation;
            set => storedLocalRotation = value;
        }

        public Vector3 localScale
        {
            get => storedLocalScale;
            set => storedLocalScale = value;
        }

        public Vector3 position
        {
            get => parentOf == null ? localPosition : parentOf.TransformPoint(localPosition);
            set => localPosition = parentOf == null ? value : parentOf.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentOf == null ? storedLocalRotation : parentOf.rotation * storedLocalRotation;
            set => storedLocalRotation = parentOf == null ? value : Quaternion.Inverse(parentOf.rotation) * value;
        }

        public Vector3 localEulerAngles
        {
            get => storedLocalRotation.eulerAngles;
            set => storedLocalRotation = Quaternion.Euler(value);
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// Scales are multiplied per axis, ignoring rotations between levels; Unity's lossyScale
        /// takes those rotations into account, so the two differ under a rotated, non-uniformly
        /// scaled parent.
        /// </summary>
        public Vector3 lossyScale => parentOf == null ? storedLocalScale : Vector3.Scale(parentOf.lossyScale, storedLocalScale);

        public int childCount => children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here; Unity throws
        /// UnityException for it.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;

            if (parentOf != null) parentOf.children.Remove(this);
            parentOf = newParent;
            if (newParent != null) newParent.children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
                storedLocalScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }

            if (wasActive != gameObject.activeInHierarchy) EngineHost.OnActivationChanged(gameObject, !wasActive);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parentOf)
            {
                if (t == ancestor) return true;
            }
            return false;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + storedLocalRotation * Vector3.Scale(storedLocalScale, point);
            return parentOf == null ? inParent : parentOf.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentOf == null ? point : parentOf.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(storedLocalRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / storedLocalScale.x, unrotated.y / storedLocalScale.y, unrotated.z / storedLocalScale.z);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void Translate(Vector3 translation, Space relativeTo = Space.Self)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self)
                storedLocalRotation = storedLocalRotation * Quaternion.AngleAxis(angle, axis);
            else
                rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }

        internal void TakeOver(Transform old)
        {
            parentOf = old.parentOf;
            if (parentOf != null) parentOf.children[parentOf.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform child in children) child.parentOf = this;
            storedLocalRotation = old.storedLocalRotation;
            storedLocalScale = old.storedLocalScale;
            storedLocalPosition = old.storedLocalPosition;
        }
    }

    /// <summary>
    /// localPosition follows from the anchors, the pivot and anchoredPosition inside the parent's
    /// rect; under a parent that is not a RectTransform, anchoredPosition is the local position.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get => new Vector2(storedLocalPosition.x, storedLocalPosition.y);
            set => storedLocalPosition = new Vector3(value.x, value.y, storedLocalPosition.z);
        }

        public Vector3 anchoredPosition3D
        {
            get => storedLocalPosition;
            set => storedLocalPosition = value;
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 reference = AnchorReference();
                return new Vector3(reference.x + storedLocalPosition.x, reference.y + storedLocalPosition.y, storedLocalPosition.z);
            }
            set
            {
                Vector2 reference = AnchorReference();
                storedLocalPosition = new Vector3(value.x - reference.x, value.y - reference.y, value.z);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 parentSize = parentOf is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        private Vector2 AnchorReference()
        {
            if (!(parentOf is RectTransform p)) return Vector2.zero;
            Rect parentRect = p.rect;
            Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return parentRect.min + Vector2.Scale(parentRect.size, anchor);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// With no camera the canvas is an overlay, so the screen point is already in canvas space.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (cam == null)
            {
                localPoint = rect.InverseTransformPoint(screenPoint);
                return true;
            }

            Ray ray = cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.forward;
            float denominator = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(denominator) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / denominator;
            if (distance < 0f) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(distance));
            return true;
        }
    }
}
