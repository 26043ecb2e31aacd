// Stand-in of the host payroll system's API (Soneta.Business): the session, row conditions, tables
// and features, written from the callers in src/. It is not the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Soneta.Types;

namespace Soneta.Business
{
    /// <summary>Holds the stored rows of each module.</summary>
    public class Session
    {
        private readonly Dictionary<Type, object> moduly = new();

        internal T Module<T>() where T : new()
        {
            if (!moduly.TryGetValue(typeof(T), out var module))
                moduly[typeof(T)] = module = new T();
            return (T)module;
        }
    }

    /// <summary>A condition on a row's fields; Empty is no condition.</summary>
    public class RowCondition
    {
        public static readonly RowCondition Empty = new(null);

        private readonly Func<object, bool> warunek;

        protected RowCondition(Func<object, bool> warunek) => this.warunek = warunek;

        internal bool Spelnia(object row) => warunek == null || warunek(row);

        public static RowCondition operator &(RowCondition a, RowCondition b) =>
            a.warunek == null ? b : b.warunek == null ? a : new RowCondition(r => a.warunek(r) && b.warunek(r));

        public static RowCondition operator |(RowCondition a, RowCondition b) =>
            a.warunek == null ? b : b.warunek == null ? a : new RowCondition(r => a.warunek(r) || b.warunek(r));

        public static RowCondition IsIntersected(string field, FromTo okres) =>
            new(r => ((FromTo)Pole(r, field)).IsIntersected(okres));

        /// <summary>The field, a Date, lies in the range.</summary>
        public static RowCondition ContainsIn(string field, FromTo okres) => new FieldCondition.Contain(field, okres);

        /// <summary>Reads a dotted path such as "Definicja.Nazwa" from the row; null when a step is null.</summary>
        protected static object Pole(object row, string field)
        {
            foreach (var nazwa in field.Split('.'))
                row = row?.GetType().GetProperty(nazwa).GetValue(row);
            return row;
        }
    }

    public static class FieldCondition
    {
        public class In(string field, params object[] values) : RowCondition(r => values.Contains(Pole(r, field)));

        public class Equal(string field, object value) : RowCondition(r => Equals(Pole(r, field), value));

        public class LessEqual(string field, object value) : RowCondition(r => Comparer.Default.Compare(Pole(r, field), value) <= 0);

        public class GreaterEqual(string field, object value) : RowCondition(r => Comparer.Default.Compare(Pole(r, field), value) >= 0);

        public class Contain(string field, FromTo okres) : RowCondition(r => okres.Contains((Date)Pole(r, field)));
    }

    /// <summary>Rows of a table; the indexer gives the rows that meet a condition.</summary>
    public class SubTable<T>(IEnumerable<T> rows) : IEnumerable<T>
    {
        public SubTable<T> this[RowCondition warunek] => new(rows.Where(r => warunek.Spelnia(r)).ToArray());

        public IEnumerator<T> GetEnumerator() => rows.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Values that change over time: each holds from its date until the next one.</summary>
    public class Historia<T> : IEnumerable<KeyValuePair<Date, T>>
    {
        private readonly SortedList<Date, T> wartosci = new();

        public void Add(Date od, T wartosc) => wartosci[od] = wartosc;

        /// <summary>The value in force that day, default when none is.</summary>
        public T this[Date data] => wartosci.LastOrDefault(w => w.Key <= data).Value;

        public IEnumerator<KeyValuePair<Date, T>> GetEnumerator() => wartosci.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Named features of a row: flags, dates and dated histories.</summary>
    public class FeatureCollection : Dictionary<string, object>
    {
        public bool GetBool(string name) => TryGetValue(name, out var v) && v is true;

        public Date GetDate(string name) => TryGetValue(name, out var v) && v is Date d ? d : Date.Empty;

        public Historia<object> GetHistory(string name) => TryGetValue(name, out var v) ? (Historia<object>)v : new Historia<object>();
    }
}
