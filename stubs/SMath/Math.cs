// Stand-in for the worksheet host's SDK (SMath.Math): a plain replacement of the host program,
// holding only the members that the plug-in calls. It does no algebra: evaluation only puts each
// defined name's value in its place.
using System.Collections.Generic;
using System.Linq;

using SMath.Manager;
using SMath.Math.Symbolic;

namespace SMath.Math
{
    /// <summary>
    /// The worksheet's definitions, by name.
    /// </summary>
    public class Store
    {
        readonly Dictionary<string, Entry> _definitions = new Dictionary<string, Entry>();

        public Store(SessionProfile sessionProfile)
        {
            SessionProfile = sessionProfile;
        }

        public SessionProfile SessionProfile { get; private set; }

        public void AddDefinition(string name, Entry value)
        {
            _definitions[name] = value;
        }

        public bool IsDefined(Entry entry, bool recursive)
        {
            return entry.Type == TermType.NumericValue && _definitions.ContainsKey(entry.Text);
        }

        internal IEnumerable<Term> Substitute(Entry entry, HashSet<string> expanding)
        {
            foreach (var term in entry.ToTermsList())
            {
                if (term.Type == TermType.NumericValue && _definitions.ContainsKey(term.Text) && expanding.Add(term.Text))
                {
                    foreach (var inner in Substitute(_definitions[term.Text], expanding)) yield return inner;
                    expanding.Remove(term.Text);
                }
                else yield return term;
            }
        }
    }

    public static class Computation
    {
        /// <summary>
        /// The entry with each defined name replaced by its value.
        /// </summary>
        public static Entry Preprocessing(Entry entry, Store store)
        {
            return Entry.Create(store.Substitute(entry, new HashSet<string>()).ToList());
        }

        public static MItem SymbolicCalculation(Entry entry, Store store)
        {
            return new MItem(Preprocessing(entry, store));
        }
    }
}

namespace SMath.Math.Symbolic
{
    public static class Converter
    {
        /// <summary>
        /// Parses linear text, as Entry does.
        /// </summary>
        public static MItem ToMItem(string text)
        {
            return new MItem(new Entry(text));
        }
    }

    public class MItem
    {
        readonly Entry _entry;

        internal MItem(Entry entry)
        {
            _entry = entry;
        }

        public Entry ToEntry() { return _entry; }

        public Term[] ToTerms() { return _entry.ToTermsList().ToArray(); }
    }
}

namespace SMath.Math.Numeric
{
    /// <summary>
    /// A number of the host's; nothing computes with it here.
    /// </summary>
    public class TNumber { }
}
