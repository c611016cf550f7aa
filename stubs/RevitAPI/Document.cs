// Stand-in for the Revit API, written from this project's calls (see README); not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>An in-memory model: its elements, categories, project parameter bindings and open transaction.</summary>
    public partial class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 100000;
        internal readonly Dictionary<BuiltInCategory, Category> Categories = new Dictionary<BuiltInCategory, Category>();
        internal Transaction OpenTransaction;

        public Document()
        {
            ParameterBindings = new BindingMap(this);
        }

        public BindingMap ParameterBindings { get; }
        public View ActiveView { get; internal set; }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        public void Regenerate() { }

        /// <summary>The stand-in keeps no default types, so there is none for any group.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId) => ElementId.InvalidElementId;

        internal IEnumerable<Element> Elements => _elements.Values.OrderBy(e => e.Id.Value).ToList();

        internal void AddElement(Element e)
        {
            e.Id = new ElementId(++_nextId);
            _elements[e.Id.Value] = e;
            OnRollBack(() => _elements.Remove(e.Id.Value));
        }

        internal void EnsureModifiable()
        {
            if (OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        /// <summary>Remembers how to undo a change made in the open transaction; outside one there is nothing to undo.</summary>
        internal void OnRollBack(Action undo) => OpenTransaction?.Undo.Add(undo);

        /// <summary>Changes a value, which needs an open transaction; a roll-back puts the old value back.</summary>
        internal void Change<T>(Func<T> get, Action<T> set, T value)
        {
            EnsureModifiable();
            var old = get();
            set(value);
            OnRollBack(() => set(old));
        }
    }

    public enum ElementTypeGroup { PathReinforcementType = 42 }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public partial class Transaction : IDisposable
    {
        private readonly Document _document;
        internal readonly List<Action> Undo = new List<Action>();
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            _document = document;
        }

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open in this document.");
            _document.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _failureOptions.Preprocessor?.PreprocessFailures(new FailuresAccessor());
            Close();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            for (int i = Undo.Count - 1; i >= 0; i--) Undo[i]();
            Close();
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }

        private void Close()
        {
            Undo.Clear();
            _document.OpenTransaction = null;
        }
    }

    /// <summary>Filters the document's elements; with a view id, only those not hidden in that view.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document)
        {
            _items = document.Elements;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _items = document.Elements.Where(e => !(e is ElementType) && !(e is View) && !e.IsHidden(view)
                && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId));
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);

        public IList<Element> ToElements() => _items.ToList();
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            _items = _items.Where(predicate).ToList();
            return this;
        }
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        public override bool PassesFilter(Element element) => _type.IsInstanceOfType(element);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<BuiltInCategory> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<BuiltInCategory>(categories); }
        public override bool PassesFilter(Element element) => element.Category != null && _categories.Contains(element.Category.BuiltInCategory);
    }
}
