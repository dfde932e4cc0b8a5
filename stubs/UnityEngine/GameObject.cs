// Stand-in for UnityEngine.GameObject, Component and Transform of the Unity engine: the scene
// hierarchy, active states and components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>The Transform first, then the other components in the order they were added.</summary>
        internal readonly List<Component> Components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type));
            // Awake runs only if the object is active now, and SetActive never sends Awake or
            // OnEnable later. Unity also calls OnEnable, and it runs Awake when an inactive object
            // is first activated.
            if (activeInHierarchy) MonoBehaviour.Send(component, "Awake");
            return component;
        }

        internal Component Attach(Component component) { component.owner = this; Components.Add(component); return component; }

        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Tree(includeInactive).SelectMany(x => x.Components.OfType<T>()).ToArray(); }

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform) foreach (var item in child.gameObject.Tree(includeInactive)) yield return item;
        }

        internal override void DestroyNow()
        {
            foreach (var component in Components.Skip(1).ToArray()) component.DestroyNow();
            foreach (Transform child in transform) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            transform.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }

        internal override void DestroyNow()
        {
            if (this is MonoBehaviour behaviour) { behaviour.StopAllCoroutines(); MonoBehaviour.Send(this, "OnDestroy"); }
            owner.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] private Transform parentTransform;
        [NonSerialized] private readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentTransform; } }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// Only a direct child with exactly this name is found. Unity's Transform.Find also follows
        /// paths such as "a/b".
        /// </summary>
        public Transform Find(string n) { return children.FirstOrDefault(x => x.name == n); }

        public bool IsChildOf(Transform other)
        {
            for (var item = this; item; item = item.parent) if (item == other) return true;
            return false;
        }

        public int GetSiblingIndex() { return parent ? parent.children.IndexOf(this) : 0; }

        public void SetSiblingIndex(int index)
        {
            if (!parent) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }

        /// <summary>Enumerates a snapshot of the children, so a loop may reparent them.</summary>
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
    }

    /// <summary>Layout fields are kept as set; there is no layout pass.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, offsetMin, offsetMax, sizeDelta, anchoredPosition;
    }
}
