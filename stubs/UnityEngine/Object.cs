// Stand-in for UnityEngine.Object of the Unity engine: every live object, Destroy at the end of the
// frame, Instantiate as a copy of a whole GameObject, and the Find… lookups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> doomed = new List<Object>();
        [NonSerialized] private bool destroyed;
        [NonSerialized] private string objectName;

        protected Object() { Live.Add(this); }

        public virtual string name { get { return objectName; } set { objectName = value; } }

        /// <summary>False for null and for a destroyed object, as in Unity.</summary>
        public static implicit operator bool(Object obj) { return obj != null && !obj.destroyed; }

        public static void Destroy(Object obj) { if (obj && !doomed.Contains(obj)) doomed.Add(obj); }

        /// <summary>The end of the frame: what Destroy was called on goes now, and what its
        /// OnDestroy destroys goes with it.</summary>
        internal static void DestroyDoomed()
        {
            while (doomed.Count > 0) { var obj = doomed[0]; doomed.RemoveAt(0); if (obj) obj.DestroyNow(); }
        }

        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }

        public static T FindAnyObjectByType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude).FirstOrDefault(); }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            return Live.OfType<T>().Where(x => findObjectsInactive == FindObjectsInactive.Include || !(x is Component c) || c.gameObject.activeInHierarchy).ToArray();
        }

        /// <summary>Copies the original's whole GameObject under parent. Fields that point into the
        /// copied hierarchy point at the copies; events start without run-time listeners.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copies = new Dictionary<Object, Object>();
            var copy = CopyTree(source, copies);
            foreach (var pair in copies) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, copies);
            copy.transform.SetParent(parent, false);
            return (T)copies[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActive(source.activeSelf);
            copies[source] = copy;
            copies[source.transform] = copy.transform;
            foreach (var component in source.Components.Skip(1)) copies[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType()));
            foreach (Transform child in source.transform) CopyTree(child.gameObject, copies).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void CopyFields(Object source, Object copy, Dictionary<Object, Object> copies)
        {
            for (var type = source.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    object value = field.GetValue(source);
                    if (value is Object obj && copies.TryGetValue(obj, out var mapped)) value = mapped;
                    else if (value is UnityEventBase) value = Activator.CreateInstance(value.GetType());
                    field.SetValue(copy, value);
                }
        }
    }
}
