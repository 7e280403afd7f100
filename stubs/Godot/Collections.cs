// A plain stand-in for the Godot engine: Godot.Collections.Array<T> and Dictionary as plain managed
// collections.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections
{
    /// <summary>
    /// Items are held as plain T in a managed List. Godot's Array&lt;T&gt; keeps them as Variants
    /// in a native array.
    /// </summary>
    public sealed class Array<T> : IList<T>, IReadOnlyList<T>
    {
        private readonly List<T> _items;

        public Array()
        {
            _items = new List<T>();
        }

        public Array(IEnumerable<T> collection)
        {
            _items = new List<T>(collection);
        }

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public int Count => _items.Count;

        bool ICollection<T>.IsReadOnly => false;

        public void Add(T item) => _items.Add(item);

        public void Clear() => _items.Clear();

        public bool Contains(T item) => _items.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        public int IndexOf(T item) => _items.IndexOf(item);

        public void Insert(int index, T item) => _items.Insert(index, item);

        public bool Remove(T item) => _items.Remove(item);

        public void RemoveAt(int index) => _items.RemoveAt(index);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public sealed class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>, IDisposable
    {
        private readonly Dictionary<Variant, Variant> _items = new Dictionary<Variant, Variant>();

        public Variant this[Variant key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public ICollection<Variant> Keys => _items.Keys;

        public ICollection<Variant> Values => _items.Values;

        IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => _items.Keys;

        IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => _items.Values;

        public int Count => _items.Count;

        bool ICollection<KeyValuePair<Variant, Variant>>.IsReadOnly => false;

        public void Add(Variant key, Variant value) => _items.Add(key, value);

        void ICollection<KeyValuePair<Variant, Variant>>.Add(KeyValuePair<Variant, Variant> item) => _items.Add(item.Key, item.Value);

        public void Clear() => _items.Clear();

        bool ICollection<KeyValuePair<Variant, Variant>>.Contains(KeyValuePair<Variant, Variant> item) =>
            ((ICollection<KeyValuePair<Variant, Variant>>)_items).Contains(item);

        public bool ContainsKey(Variant key) => _items.ContainsKey(key);

        void ICollection<KeyValuePair<Variant, Variant>>.CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) =>
            ((ICollection<KeyValuePair<Variant, Variant>>)_items).CopyTo(array, arrayIndex);

        public bool Remove(Variant key) => _items.Remove(key);

        bool ICollection<KeyValuePair<Variant, Variant>>.Remove(KeyValuePair<Variant, Variant> item) =>
            ((ICollection<KeyValuePair<Variant, Variant>>)_items).Remove(item);

        public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        /// <summary>
        /// Does nothing in this stub, unlike Godot's Dictionary, whose Dispose frees the native
        /// dictionary behind it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
