// Stand-in for the Unity engine's built-in components (Transform, Collider, Rigidbody, the
// renderers, Light, AudioSource, ParticleSystem, Camera). Not the engine: they hold state and
// nothing draws, plays or simulates. A Collider is a box of `size` around its transform.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
            set => _localPosition = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>Setting it keeps the world position and rotation, as Unity's does.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
                position = worldPosition;
                rotation = worldRotation;
                if (gameObject != null && !gameObject.destroyed) GameObject.RefreshTree(gameObject);
            }
        }

        public Transform root => _parent is null ? this : _parent.root;

        /// <summary>Scale ignoring rotation: the product of the local scales up the hierarchy.</summary>
        internal Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public bool IsChildOf(Transform parentTransform)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == parentTransform) return true;
            return false;
        }

        /// <summary>Half the sides of a box of the given size around this transform, in world units.</summary>
        internal Vector3 BoxHalfSize(Vector3 size) => Vector3.Scale(size, lossyScale) * 0.5f;

        /// <summary>World axis-aligned bounds of a box of the given size around this transform.</summary>
        internal Bounds BoxBounds(Vector3 size)
        {
            Vector3 half = BoxHalfSize(size);
            Quaternion r = rotation;
            Vector3 ax = r * Vector3.right, ay = r * Vector3.up, az = r * Vector3.forward;
            var extents = new Vector3(
                Mathf.Abs(ax.x) * half.x + Mathf.Abs(ay.x) * half.y + Mathf.Abs(az.x) * half.z,
                Mathf.Abs(ax.y) * half.x + Mathf.Abs(ay.y) * half.y + Mathf.Abs(az.y) * half.z,
                Mathf.Abs(ax.z) * half.x + Mathf.Abs(ay.z) * half.y + Mathf.Abs(az.z) * half.z);
            return new Bounds(position, extents * 2f);
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public Bounds bounds => transform.BoxBounds(size);
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 size { get; set; } = Vector3.one;

        public Bounds bounds => transform.BoxBounds(size);
    }

    public class SpriteRenderer : Renderer { }

    public class LineRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        /// <summary>Nothing is drawn here, so there are no trail points to clear.</summary>
        public void Clear() { }
    }

    public class Light : Behaviour { }

    public class AudioSource : Behaviour
    {
        private bool _playing;

        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying => _playing && enabled;

        public void Play() => _playing = true;
        public void Stop() => _playing = false;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        public void Play() { isPlaying = true; isEmitting = true; }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isEmitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) isPlaying = false;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object, or null when there is none.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled) return c;
                return null;
            }
        }
    }
}
