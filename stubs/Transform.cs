// Stand-in for Unity's Transform and RectTransform: a parent/child tree with local position,
// rotation and scale, and the rect layout fields the UI code sets (no layout is computed beyond
// the rect size of stretched and sized children).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 localEulerAngles { get; set; }

        public Vector3 position
        {
            // World position is the parent's world position plus localPosition, with no parent
            // rotation or scale applied. For a parent at (10,0,0) with scale 2 and a child at
            // local (1,0,0), this gives 11 where Unity gives 12. The rotation and
            // InverseTransformPoint members likewise skip the parent's rotation and scale.
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(System.Math.Max(0, System.Math.Min(index, _parent.Children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>
        /// Only direct children are matched by exact name. Unity's Find also accepts
        /// slash-separated paths such as "a/b".
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        internal void BroadcastActivation(bool active)
        {
            foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
            {
                if (!mb.enabled) continue;
                if (active)
                {
                    // Awake is sent again on every activation and only to enabled behaviours.
                    // Unity calls Awake once per component, even on a disabled one.
                    mb.SendMessage("Awake");
                    mb.SendMessage("OnEnable");
                }
                else mb.SendMessage("OnDisable");
            }
            foreach (Transform child in Children.ToArray())
            {
                if (child.gameObject.activeSelf) child.BroadcastActivation(active);
            }
        }

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in Children.ToArray())
            {
                foreach (Transform t in child.SelfAndDescendants(includeInactive)) yield return t;
            }
        }

        public new T GetComponentInChildren<T>(bool includeInactive = false) =>
            SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).FirstOrDefault();

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();

        public new T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        /// <summary>The rect size: the parent's size between the anchors plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right corners of the rect in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Vector3 o = position;
            corners[0] = new Vector3(o.x + r.xMin, o.y + r.yMin, o.z);
            corners[1] = new Vector3(o.x + r.xMin, o.y + r.yMax, o.z);
            corners[2] = new Vector3(o.x + r.xMax, o.y + r.yMax, o.z);
            corners[3] = new Vector3(o.x + r.xMax, o.y + r.yMin, o.z);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
        }

        public enum Axis { Horizontal, Vertical }
    }
}
