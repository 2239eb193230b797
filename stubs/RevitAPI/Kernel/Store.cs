// Stands in for the Revit API so that the add-in builds and runs without Revit.

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The stand-in's copy of an object's state: its fields (or a collection's items), with owned
    /// objects copied in turn. Elements, documents, categories, ids, points and curves are kept by
    /// reference; everything else an element owns (locations, compound structures, entities, lists,
    /// dictionaries) is copied, so that a rollback can put it back in place.
    /// </summary>
    internal sealed class ObjectState
    {
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> FieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        private ObjectState(object target)
        {
            Target = target;
        }

        internal object Target { get; }
        private FieldInfo[] Fields { get; set; }
        private object[] Values { get; set; }
        private bool IsCollection { get; set; }

        /// <summary>Copies the state of an object that the caller owns.</summary>
        internal static ObjectState Capture(object target) =>
            Capture(target, new HashSet<object>(ReferenceEqualityComparer.Instance) { target }, 0);

        private static ObjectState Capture(object target, HashSet<object> seen, int depth)
        {
            var state = new ObjectState(target);
            if (IsCopiedCollection(target.GetType()))
            {
                state.IsCollection = true;
                var values = new List<object>();
                if (target is IDictionary dictionary)
                {
                    var entries = dictionary.GetEnumerator();
                    while (entries.MoveNext()) values.Add(new DictionaryEntry(entries.Key, CaptureValue(entries.Value, seen, depth)));
                }
                else
                {
                    foreach (var value in (IEnumerable)target) values.Add(CaptureValue(value, seen, depth));
                }
                state.Values = values.ToArray();
                return state;
            }
            state.Fields = FieldsOf(target.GetType());
            state.Values = state.Fields.Select(f => CaptureValue(f.GetValue(target), seen, depth)).ToArray();
            return state;
        }

        private static object CaptureValue(object value, HashSet<object> seen, int depth)
        {
            if (value is null || IsShared(value.GetType())) return value;
            // Past eight levels of nesting, the object is kept by reference and not copied, so a
            // rollback leaves the changes made inside it; Revit's rollback undoes every change the
            // transaction made to the document.
            if (depth > 8 || !seen.Add(value)) return value;
            return Capture(value, seen, depth + 1);
        }

        /// <summary>Puts the copied state back into the very objects it was taken from.</summary>
        internal void Restore()
        {
            if (IsCollection)
            {
                RestoreCollection();
                return;
            }
            for (int i = 0; i < Fields.Length; i++)
                Fields[i].SetValue(Target, Restored(Values[i]));
        }

        private void RestoreCollection()
        {
            switch (Target)
            {
                case Array array:
                    for (int i = 0; i < Values.Length && i < array.Length; i++) array.SetValue(Restored(Values[i]), i);
                    return;
                case IDictionary dictionary:
                    dictionary.Clear();
                    foreach (DictionaryEntry entry in Values) dictionary[entry.Key] = Restored(entry.Value);
                    return;
                case IList list:
                    list.Clear();
                    foreach (var value in Values) list.Add(Restored(value));
                    return;
                default:
                    var type = Target.GetType();
                    type.GetMethod("Clear", Type.EmptyTypes)?.Invoke(Target, null);
                    var add = type.GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
                    foreach (var value in Values) add?.Invoke(Target, new[] { Restored(value) });
                    return;
            }
        }

        private static object Restored(object value)
        {
            if (value is ObjectState state)
            {
                state.Restore();
                return state.Target;
            }
            return value;
        }

        /// <summary>Whether two copies hold the same state.</summary>
        internal static bool Same(object first, object second)
        {
            if (first is ObjectState a && second is ObjectState b)
            {
                if (!ReferenceEquals(a.Target, b.Target) || a.Values.Length != b.Values.Length) return false;
                for (int i = 0; i < a.Values.Length; i++)
                {
                    if (a.IsCollection && a.Values[i] is DictionaryEntry x && b.Values[i] is DictionaryEntry y)
                    {
                        if (!Equals(x.Key, y.Key) || !Same(x.Value, y.Value)) return false;
                    }
                    else if (!Same(a.Values[i], b.Values[i])) return false;
                }
                return true;
            }
            if (first is ObjectState || second is ObjectState) return false;
            return Equals(first, second);
        }

        /// <summary>A field-for-field copy of an owned object (a new element type, an entity handed out).</summary>
        internal static T Clone<T>(T source) where T : class =>
            source is null ? null : (T)CloneObject(source, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));

        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static object CloneValue(object value, Dictionary<object, object> copies) =>
            value is null || IsShared(value.GetType()) ? value : CloneObject(value, copies);

        private static object CloneObject(object source, Dictionary<object, object> copies)
        {
            if (copies.TryGetValue(source, out var done)) return done;
            var type = source.GetType();
            if (source is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                copies[source] = arrayCopy;
                for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(CloneValue(array.GetValue(i), copies), i);
                return arrayCopy;
            }
            if (IsCopiedCollection(type))
            {
                var collectionCopy = Activator.CreateInstance(type);
                copies[source] = collectionCopy;
                if (source is IDictionary dictionary && collectionCopy is IDictionary target)
                {
                    foreach (DictionaryEntry e in dictionary) target[e.Key] = CloneValue(e.Value, copies);
                    return collectionCopy;
                }
                var add = type.GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
                foreach (var item in (IEnumerable)source) add?.Invoke(collectionCopy, new[] { CloneValue(item, copies) });
                return collectionCopy;
            }
            var copy = MemberwiseCloneMethod.Invoke(source, null);
            copies[source] = copy;
            foreach (var field in FieldsOf(type))
            {
                var value = field.GetValue(copy);
                if (value is null || IsShared(value.GetType())) continue;
                field.SetValue(copy, CloneObject(value, copies));
            }
            return copy;
        }

        internal static FieldInfo[] FieldsOf(Type type) => FieldCache.GetOrAdd(type, t =>
        {
            var fields = new List<FieldInfo>();
            for (var current = t; current != null && current != typeof(object); current = current.BaseType)
                fields.AddRange(current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !typeof(Delegate).IsAssignableFrom(f.FieldType)));
            return fields.ToArray();
        });

        private static readonly ConcurrentDictionary<Type, bool> CopiedCollections = new ConcurrentDictionary<Type, bool>();

        /// <summary>Arrays and the generic collections that can be emptied and refilled (lists, sets, dictionaries).</summary>
        private static bool IsCopiedCollection(Type type) => CopiedCollections.GetOrAdd(type, t =>
            t.IsArray || (t.Namespace == "System.Collections.Generic" && typeof(IEnumerable).IsAssignableFrom(t)
                && t.GetConstructor(Type.EmptyTypes) != null && t.GetMethod("Clear", Type.EmptyTypes) != null
                && (typeof(IDictionary).IsAssignableFrom(t) || t.GetMethods().Any(m => m.Name == "Add" && m.GetParameters().Length == 1))));

        /// <summary>Objects kept by reference: values, other elements and the document's shared objects.</summary>
        private static bool IsShared(Type type)
        {
            if (type.IsValueType || type == typeof(string) || typeof(Delegate).IsAssignableFrom(type) || typeof(Type).IsAssignableFrom(type)) return true;
            if (IsCopiedCollection(type)) return false;
            var ns = type.Namespace ?? string.Empty;
            // Any type outside the Autodesk.Revit namespaces is kept by reference unless it is one
            // of the copied collections, so changes made inside such an object survive a rollback
            // here.
            if (!ns.StartsWith("Autodesk.Revit", StringComparison.Ordinal)) return true;
            return typeof(Element).IsAssignableFrom(type) || typeof(Document).IsAssignableFrom(type)
                || typeof(Category).IsAssignableFrom(type) || typeof(ElementId).IsAssignableFrom(type)
                || typeof(ForgeTypeId).IsAssignableFrom(type) || typeof(XYZ).IsAssignableFrom(type) || typeof(UV).IsAssignableFrom(type)
                || typeof(GeometryObject).IsAssignableFrom(type) || typeof(Definition).IsAssignableFrom(type)
                || typeof(ExtensibleStorage.Schema).IsAssignableFrom(type) || typeof(ExtensibleStorage.Field).IsAssignableFrom(type)
                || typeof(IUpdater).IsAssignableFrom(type) || typeof(ElementFilter).IsAssignableFrom(type)
                || ns.StartsWith("Autodesk.Revit.ApplicationServices", StringComparison.Ordinal)
                || ns.StartsWith("Autodesk.Revit.Creation", StringComparison.Ordinal)
                || ns.StartsWith("Autodesk.Revit.UI", StringComparison.Ordinal);
        }
    }

    /// <summary>A document's store at one moment: which elements it held and the state of each.</summary>
    internal sealed class StoreSnapshot
    {
        private StoreSnapshot() { }

        internal Dictionary<long, Element> Elements { get; private set; }
        internal Dictionary<long, ObjectState> States { get; private set; }
        private List<ObjectState> Extras { get; set; }

        internal static StoreSnapshot Take(Document document)
        {
            var elements = document.Store.Elements.ToDictionary(p => p.Key, p => p.Value);
            return new StoreSnapshot
            {
                Elements = elements,
                States = elements.ToDictionary(p => p.Key, p => ObjectState.Capture(p.Value)),
                Extras = document.StoreExtras().Select(ObjectState.Capture).ToList(),
            };
        }

        /// <summary>Puts the document back as it was: created elements go, deleted ones return, state reverts.</summary>
        internal void Restore(Document document)
        {
            var now = document.Store.Elements.Values.ToList();
            foreach (var extra in Extras) extra.Restore();
            foreach (var state in States.Values) state.Restore();
            foreach (var element in now)
                if (!Elements.ContainsKey(element.Id.Value)) element.IsValidObject = false;
        }

        /// <summary>What changed from this snapshot to a later one.</summary>
        internal ChangeSet DiffTo(StoreSnapshot later)
        {
            var changes = new ChangeSet();
            foreach (var id in later.Elements.Keys.Where(id => !Elements.ContainsKey(id)).OrderBy(id => id)) changes.Added.Add(new ElementId(id));
            foreach (var id in Elements.Keys.Where(id => !later.Elements.ContainsKey(id)).OrderBy(id => id)) changes.Deleted.Add(new ElementId(id));
            foreach (var id in Elements.Keys.Where(later.Elements.ContainsKey).OrderBy(id => id))
                if (!ObjectState.Same(States[id], later.States[id])) changes.Modified.Add(new ElementId(id));
            foreach (var id in changes.Deleted) changes.DeletedElements.Add(Elements[id.Value]);
            return changes;
        }
    }

    /// <summary>The added, modified and deleted ids of one transaction.</summary>
    internal sealed class ChangeSet
    {
        internal List<ElementId> Added { get; } = new List<ElementId>();
        internal List<ElementId> Modified { get; } = new List<ElementId>();
        internal List<ElementId> Deleted { get; } = new List<ElementId>();
        internal List<Element> DeletedElements { get; } = new List<Element>();
        internal bool IsEmpty => Added.Count == 0 && Modified.Count == 0 && Deleted.Count == 0;
    }

    /// <summary>A document's elements by id and the explicit dependants used by deletion.</summary>
    internal sealed class ElementStore
    {
        internal SortedDictionary<long, Element> Elements { get; } = new SortedDictionary<long, Element>();
        internal Dictionary<long, List<long>> Dependants { get; } = new Dictionary<long, List<long>>();
    }
}
