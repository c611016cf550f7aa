// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Project parameters: definitions bound to categories; a bound definition appears on those categories' elements.</summary>
    public class BindingMap
    {
        private readonly Document _document;
        private readonly List<KeyValuePair<Definition, Binding>> _entries = new List<KeyValuePair<Definition, Binding>>();

        internal BindingMap(Document document) { _document = document; }

        public Binding this[Definition key] => _entries.FirstOrDefault(e => e.Key.Equals(key)).Value;

        internal bool Contains(Definition key) => _entries.Any(e => e.Key.Equals(key));

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_entries.ToList());

        /// <summary>False, and nothing changes, when the definition or a parameter of the same name is already bound.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            // groupTypeId is ignored by both Insert and ReInsert in this stub; in Revit it sets
            // the group the parameter is listed under.
            if (_entries.Any(e => e.Key.Equals(key) || e.Key.Name == key.Name)) return false;
            Write(key, item);
            return true;
        }

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (!Contains(key)) return false;
            Write(key, item);
            return true;
        }

        /// <summary>Unbinds the definition and drops the values that the elements held for it.</summary>
        public bool Remove(Definition key)
        {
            _document.EnsureModifiable();
            int index = _entries.FindIndex(e => e.Key.Equals(key));
            if (index < 0) return false;
            var entry = _entries[index];
            _entries.RemoveAt(index);
            _document.OnRollBack(() => _entries.Insert(index, entry));
            foreach (var element in _document.Elements)
            {
                if (element.ProjectParameters.TryGetValue(entry.Key, out var p))
                {
                    element.ProjectParameters.Remove(entry.Key);
                    _document.OnRollBack(() => element.ProjectParameters[entry.Key] = p);
                }
            }
            return true;
        }

        internal IEnumerable<Definition> DefinitionsFor(Category category) =>
            _entries.Where(e => e.Value is ElementBinding b && b.Categories.Contains(category)).Select(e => e.Key).ToList();

        private void Write(Definition key, Binding item)
        {
            _document.EnsureModifiable();
            int index = _entries.FindIndex(e => e.Key.Equals(key));
            var entry = new KeyValuePair<Definition, Binding>(key, item);
            if (index < 0)
            {
                _entries.Add(entry);
                _document.OnRollBack(() => _entries.Remove(entry));
            }
            else
            {
                var old = _entries[index];
                _entries[index] = entry;
                _document.OnRollBack(() => _entries[_entries.IndexOf(entry)] = old);
            }
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _entries;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries) { _entries = entries; }

        public bool MoveNext() => ++_index < _entries.Count;
        public Definition Key => _entries[_index].Key;
        public object Current => _entries[_index].Value;
    }

    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }

    public class InstanceBinding : ElementBinding
    {
        internal InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();
        public bool Insert(Category item)
        {
            if (Contains(item)) return false;
            _items.Add(item);
            return true;
        }
        public bool Contains(Category item) => item != null && _items.Any(c => c.Id == item.Id);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>A spec, unit or group id such as "autodesk.spec:spec.string-2.0.0".</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        /// <summary>
        /// The constructor and TypeId are internal in this stub; in Revit both are public, so code
        /// outside the API can build an id from its string and read it back.
        /// </summary>
        internal ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
        internal string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec.aec:number-2.0.0");

        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data => new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
    }
}
