// Stand-in for Unity's Object, ScriptableObject and Resources: a registry of live objects, delayed
// Destroy and Instantiate. It is not Unity: only the members that the plugin, the example and the
// tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null, as in Unity.
    /// </summary>
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> _pendingDestroy = new List<Object>();

        private string _name = "";
        internal bool Destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = x;
            bool yAlive = y;
            return xAlive && yAlive ? ReferenceEquals(x, y) : xAlive == yAlive;
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : (other == null && !this);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Takes effect at the end of the frame, when OnDestroy runs.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj && !_pendingDestroy.Contains(obj))
            {
                _pendingDestroy.Add(obj);
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go)
            {
                return (T)(Object)CloneHierarchy(go);
            }

            // For a component this copies only the component itself, which keeps pointing at the
            // same GameObject. Unity clones the whole GameObject the component sits on. A null
            // original throws a NullReferenceException here, where Unity throws an
            // ArgumentException.
            T copy = (T)original.MemberwiseClone();
            Live.Add(copy);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a GameObject original works here: any other type fails this cast with an
            // InvalidCastException. Unity also accepts a component and clones its GameObject.
            GameObject copy = CloneHierarchy((GameObject)(Object)original);
            copy.transform.SetPositionAndRotation(position, rotation);
            return (T)(Object)copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            return Live.OfType<T>().Where(o => o && (!(o is Component c) || includeInactive || c.gameObject.activeInHierarchy)).ToArray();
        }

        internal static void FlushDestroyed()
        {
            while (_pendingDestroy.Count > 0)
            {
                Object obj = _pendingDestroy[0];
                _pendingDestroy.RemoveAt(0);
                if (obj is GameObject go)
                {
                    go.DestroyHierarchy();
                }
                else if (obj is Component component)
                {
                    component.DestroyComponent();
                }
                else
                {
                    obj.Destroyed = true;
                }
            }
            Live.RemoveAll(o => o.Destroyed);
        }

        internal static void ClearAll()
        {
            foreach (Object obj in Live)
            {
                obj.Destroyed = true;
            }
            Live.Clear();
            _pendingDestroy.Clear();
        }

        /// <summary>
        /// Copies the hierarchy and each component's fields; references to objects inside the
        /// original hierarchy are re-pointed to their copies. Awake runs on the copies.
        /// </summary>
        private static GameObject CloneHierarchy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyNode(original, null, map);
            root.name = original.name + "(Clone)";

            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (!(pair.Key is Component source) || source is Transform)
                {
                    continue;
                }

                for (Type t = source.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(source);
                        if (value is Object o && map.TryGetValue(o, out Object mapped))
                        {
                            value = mapped;
                        }
                        field.SetValue(pair.Value, value);
                    }
                }
            }

            foreach (MonoBehaviour behaviour in map.Values.OfType<MonoBehaviour>())
            {
                PlayerLoop.Send(behaviour, "Awake");
            }
            return root;
        }

        private static GameObject CopyNode(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.SetActive(source.activeSelf);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;

            foreach (Component component in source.Components.Where(c => !(c is Transform)))
            {
                map[component] = copy.AddComponent(component.GetType(), false);
            }
            for (int i = 0; i < source.transform.childCount; i++)
            {
                CopyNode(source.transform.GetChild(i).gameObject, copy.transform, map);
            }
            return copy;
        }
    }

    /// <summary>
    /// A data asset.
    /// </summary>
    public class ScriptableObject : Object
    {
    }

    /// <summary>
    /// Finds loaded objects, scene or not.
    /// </summary>
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o).ToArray();
    }
}
