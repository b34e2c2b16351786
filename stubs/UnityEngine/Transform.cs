/*
 * Stand-in for UnityEngine.Transform: a real hierarchy (parent, ordered children) with local
 * position/rotation/scale and world pose computed through the parent chain (position, rotation,
 * lossyScale, right/up/forward, TransformPoint and friends, SetParent with worldPositionStays).
 * Re-parenting into or out of an inactive branch sends the life-cycle messages (OnEnable/OnDisable,
 * Awake) like Unity.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();

        internal Transform() { }

        public bool hasChanged { get; set; } = true;

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // ---- Space conversions ---------------------------------------------------------------------

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, position);
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            return DivideScale(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
        }

        private static Vector3 DivideScale(Vector3 v, Vector3 s)
            => new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        // ---- Hierarchy -----------------------------------------------------------------------------

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }
        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, null) || parent.m_Destroyed) parent = null;
            if (ReferenceEquals(parent, m_Parent)) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot set the parent of '" + name + "' to one of its own children.");
                return;
            }
            GameObject go = m_GameObject;
            bool wasActive = go.activeInHierarchy;
            bool wasAsset = go.isAsset;
            if (wasActive && !wasAsset && parent != null && !parent.m_GameObject.activeInHierarchy)
                Lifecycle.DeactivateTree(go);
            SetParentSilently(parent, worldPositionStays);
            bool nowActive = go.activeInHierarchy;
            if (!wasActive && nowActive && !go.isAsset) Lifecycle.ActivateTree(go);
        }

        /// <summary>Re-parents without life-cycle messages (used while building clones and bundles).</summary>
        internal void SetParentSilently(Transform parent, bool worldPositionStays)
        {
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                if (parent == null)
                {
                    m_LocalPosition = wp;
                    m_LocalRotation = wr;
                    m_LocalScale = ws;
                }
                else
                {
                    m_LocalPosition = parent.InverseTransformPoint(wp);
                    m_LocalRotation = Quaternion.Normalize(Quaternion.Inverse(parent.rotation) * wr);
                    Vector3 ps = parent.lossyScale;
                    m_LocalScale = DivideScale(ws, ps);
                }
            }
            hasChanged = true;
        }

        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null)) return false;
            for (Transform t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>
        /// Enumerates a copy of the children taken when the enumeration starts, so re-parenting a
        /// child inside a foreach neither skips nor repeats any child in this stub; Unity's
        /// enumerator instead reads the live child list by index on each step.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        internal override void OnClonedComponent(Component source, Func<Object, Object> remap) { }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
}
