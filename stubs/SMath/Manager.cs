// Stand-in for the worksheet host's SDK (SMath.Manager): a plain replacement of the host program,
// holding only the members that the plug-in calls. Entry really parses and prints linear text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using SMath.Controls;
using SMath.Math;
using SMath.Math.Numeric;

namespace SMath.Manager
{
    public enum TermType
    {
        NumericValue,
        Function,
        Operator
    }

    /// <summary>
    /// One node of an expression in postfix order: a value, a function or an operator, with the
    /// number of arguments it takes from the stack.
    /// </summary>
    public class Term
    {
        public Term(string text, TermType type, int argsCount)
        {
            Text = text;
            Type = type;
            ArgsCount = argsCount;
        }

        public Term(Term term) : this(term.Text, term.Type, term.ArgsCount) { }

        public string Text { get; set; }

        public TermType Type { get; private set; }

        public int ArgsCount { get; private set; }
    }

    /// <summary>
    /// An expression tree: its root term and one entry for each argument.
    /// </summary>
    public class Entry
    {
        Term _term;

        /// <summary>
        /// Parses linear text such as "maple(diff(x^2,x))".
        /// </summary>
        public Entry(string text)
        {
            var entry = new EntryParser(text).Parse();
            _term = entry._term;
            Items = entry.Items;
        }

        Entry(Term term, Entry[] items)
        {
            _term = term;
            Items = items;
        }

        public string Text { get { return _term.Text; } }

        public TermType Type { get { return _term.Type; } }

        public int ArgsCount { get { return _term.ArgsCount; } }

        public Entry[] Items { get; private set; }

        /// <summary>
        /// Builds the tree from terms in postfix order.
        /// </summary>
        public static Entry Create(IEnumerable<Term> terms)
        {
            var stack = new Stack<Entry>();
            foreach (var term in terms)
            {
                if (stack.Count < term.ArgsCount) throw new ArgumentException("Missing arguments: " + term.Text);
                var items = new Entry[term.ArgsCount];
                for (int i = term.ArgsCount - 1; i >= 0; i--) items[i] = stack.Pop();
                stack.Push(new Entry(term, items));
            }
            if (stack.Count != 1) throw new ArgumentException("Not one expression");
            return stack.Pop();
        }

        /// <summary>
        /// Copies of the terms in postfix order.
        /// </summary>
        public List<Term> ToTermsList()
        {
            var list = new List<Term>();
            foreach (var item in Items) list.AddRange(item.ToTermsList());
            list.Add(new Term(_term));
            return list;
        }

        public override string ToString()
        {
            if (Type == TermType.Function)
            {
                return Text + "(" + string.Join(GlobalProfile.ArgumentsSeparatorStandard.ToString(), Items.Select(i => i.ToString())) + ")";
            }
            if (Type == TermType.NumericValue) return Text;

            int precedence = Precedence(this);
            if (ArgsCount == 1) return Text + Bracket(Items[0], 4);
            // "^" groups to the right, the others to the left: the other side is bracketed at
            // equal precedence.
            bool rightAssociative = Text == "^";
            string left = Bracket(Items[0], rightAssociative ? precedence + 1 : precedence);
            string right = Bracket(Items[1], rightAssociative ? precedence : precedence + 1);
            if (Items[1].Type == TermType.Operator && Items[1].ArgsCount == 1 && !right.StartsWith("(")) right = "(" + right + ")";
            return left + Text + right;
        }

        static string Bracket(Entry item, int minPrecedence)
        {
            var text = item.ToString();
            return Precedence(item) < minPrecedence ? "(" + text + ")" : text;
        }

        /// <summary>
        /// Precedence of the root term; values and functions bind tightest.
        /// </summary>
        static int Precedence(Entry entry)
        {
            return Precedence(entry.Text, entry.Type, entry.ArgsCount);
        }

        internal static int Precedence(string text, TermType type, int argsCount)
        {
            if (type != TermType.Operator) return 9;
            if (argsCount == 1) return 3;
            switch (text)
            {
                case "≡": return 1;
                case "+": case "-": return 2;
                case "*": case "/": return 4;
                default: return 5;
            }
        }
    }

    /// <summary>
    /// Precedence-climbing parser of linear text: numbers, names, quoted strings, calls, brackets,
    /// the binary operators + - * / ^ ≡ and unary minus.
    /// </summary>
    class EntryParser
    {
        readonly string _text;
        int _pos;

        public EntryParser(string text)
        {
            _text = text ?? "";
        }

        public Entry Parse()
        {
            var terms = new List<Term>();
            ParseExpression(1, terms);
            SkipSpaces();
            if (_pos < _text.Length) throw new FormatException("Unexpected '" + _text[_pos] + "' at " + _pos);
            return Entry.Create(terms);
        }

        void ParseExpression(int minPrecedence, List<Term> terms)
        {
            ParsePrefix(terms);
            while (true)
            {
                SkipSpaces();
                if (_pos >= _text.Length) return;
                string op = _text[_pos].ToString();
                int precedence = "≡+-*/^".Contains(op) ? Entry.Precedence(op, TermType.Operator, 2) : 0;
                if (precedence == 0 || precedence < minPrecedence) return;
                _pos++;
                ParseExpression(op == "^" ? precedence : precedence + 1, terms);
                terms.Add(new Term(op, TermType.Operator, 2));
            }
        }

        void ParsePrefix(List<Term> terms)
        {
            SkipSpaces();
            if (_pos >= _text.Length) throw new FormatException("Unexpected end of text");
            char c = _text[_pos];
            if (c == '-')
            {
                _pos++;
                ParseExpression(4, terms);
                terms.Add(new Term("-", TermType.Operator, 1));
            }
            else if (c == '(')
            {
                _pos++;
                ParseExpression(1, terms);
                Expect(')');
            }
            else if (c == '"')
            {
                int end = _text.IndexOf('"', _pos + 1);
                if (end < 0) throw new FormatException("Unclosed string");
                terms.Add(new Term(_text.Substring(_pos, end - _pos + 1), TermType.NumericValue, 0));
                _pos = end + 1;
            }
            else if (char.IsDigit(c) || char.IsLetter(c) || c == '_')
            {
                int start = _pos;
                bool number = char.IsDigit(c);
                while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_' || _text[_pos] == '.')) _pos++;
                string name = _text.Substring(start, _pos - start);
                SkipSpaces();
                if (!number && _pos < _text.Length && _text[_pos] == '(')
                {
                    _pos++;
                    int count = 0;
                    SkipSpaces();
                    if (_text[_pos] == ')') _pos++;
                    else
                    {
                        do { ParseExpression(1, terms); count++; SkipSpaces(); }
                        while (_pos < _text.Length && _text[_pos] == ',' && ++_pos > 0);
                        Expect(')');
                    }
                    terms.Add(new Term(name, TermType.Function, count));
                }
                else terms.Add(new Term(name, TermType.NumericValue, 0));
            }
            else throw new FormatException("Unexpected '" + c + "' at " + _pos);
        }

        void Expect(char c)
        {
            SkipSpaces();
            if (_pos >= _text.Length || _text[_pos] != c) throw new FormatException("'" + c + "' expected at " + _pos);
            _pos++;
        }

        void SkipSpaces()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos])) _pos++;
        }
    }

    public enum FunctionSections
    {
        None
    }

    public enum ArgumentSections
    {
        FlexibleSet
    }

    public class ArgumentInfo
    {
        /// <summary>
        /// This stub ignores both arguments, so an ArgumentInfo here carries nothing, whereas
        /// SMath's ArgumentInfo keeps the argument's section and whether it is optional.
        /// </summary>
        public ArgumentInfo(ArgumentSections section, bool isOptional) { }
    }

    /// <summary>
    /// What the host shows of a worksheet function: its name and help text.
    /// </summary>
    public class TermInfo
    {
        /// <summary>
        /// This stub keeps only the text and the description. It drops the type, section,
        /// visibility and argument list, whereas SMath's TermInfo keeps them for the host.
        /// </summary>
        public TermInfo(string text, TermType type, string description, FunctionSections section, bool isVisible, ArgumentInfo[] arguments)
        {
            Text = text;
            Description = description;
        }

        public string Text { get; private set; }

        public string Description { get; private set; }

        public bool IsUndefinedArgumentsSupported { get; set; }
    }

    public class SessionProfile
    {
        public SessionProfile()
        {
            DecimalSymbol = '.';
        }

        public char DecimalSymbol { get; set; }
    }

    public static class GlobalProfile
    {
        public const char DecimalSymbolStandard = '.';

        public const char ArgumentsSeparatorStandard = ',';
    }

    /// <summary>
    /// The properties of a region, kept as attributes of its element in the worksheet file.
    /// </summary>
    public class StorageProperties
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        readonly XmlWriter _writer;

        internal StorageProperties(XmlReader reader)
        {
            if (reader.MoveToFirstAttribute())
            {
                do { _values[reader.Name] = reader.Value; } while (reader.MoveToNextAttribute());
                reader.MoveToElement();
            }
        }

        internal StorageProperties(XmlWriter writer)
        {
            _writer = writer;
        }

        public int Count { get { return _values.Count; } }

        public int GetInt32(string name, int defaultValue)
        {
            int value;
            return _values.ContainsKey(name) && int.TryParse(_values[name], out value) ? value : defaultValue;
        }

        public bool GetBoolean(string name, bool defaultValue)
        {
            bool value;
            return _values.ContainsKey(name) && bool.TryParse(_values[name], out value) ? value : defaultValue;
        }

        public string GetString(string name)
        {
            return _values.ContainsKey(name) ? _values[name] : null;
        }

        public void SetInt32(string name, int value)
        {
            SetString(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void SetBoolean(string name, bool value)
        {
            SetString(name, value.ToString());
        }

        public void SetString(string name, string value)
        {
            _values[name] = value;
            _writer.WriteAttributeString(name, value);
        }
    }

    /// <summary>
    /// Reads a region from its element; the reader stands on that element.
    /// </summary>
    public class StorageReader
    {
        readonly XmlReader _reader;

        public StorageReader(XmlReader reader)
        {
            _reader = reader;
            Properties = new StorageProperties(reader);
        }

        public StorageProperties Properties { get; private set; }

        public XmlReader GetXmlReader() { return _reader; }
    }

    /// <summary>
    /// Writes a region into its element, which the host has started.
    /// </summary>
    public class StorageWriter
    {
        readonly XmlWriter _writer;

        public StorageWriter(XmlWriter writer)
        {
            _writer = writer;
            Properties = new StorageProperties(writer);
        }

        public StorageProperties Properties { get; private set; }

        public XmlWriter GetXmlWriter() { return _writer; }
    }

    public class FileParsingContext { }

    [AttributeUsage(AttributeTargets.Property)]
    public class XmlSerializableAttribute : Attribute { }

    public class MouseEventOptions
    {
        public MouseEventOptions(MouseButtons button, int clicks, float x, float y, int delta)
        {
            Button = button;
            Clicks = clicks;
            X = x;
            Y = y;
            Delta = delta;
        }

        public MouseButtons Button { get; private set; }

        public int Clicks { get; private set; }

        public float X { get; private set; }

        public float Y { get; private set; }

        public int Delta { get; private set; }

        public System.Drawing.PointF Location { get { return new System.Drawing.PointF(X, Y); } }
    }

    public class KeyEventOptions
    {
        public KeyEventOptions(Keys keyCode)
        {
            KeyCode = keyCode;
        }

        public Keys KeyCode { get; private set; }
    }

    public class KeyPressEventOptions
    {
        public KeyPressEventOptions(char keyChar)
        {
            KeyChar = keyChar;
        }

        public char KeyChar { get; private set; }
    }

    /// <summary>
    /// A plug-in that handles worksheet functions.
    /// </summary>
    public interface IPluginHandleEvaluation
    {
        void Initialize();

        TermInfo[] GetTermsHandled(string lang);
    }

    public interface IPluginLowLevelEvaluation
    {
        bool ExpressionEvaluation(Entry value, Store context, ref Entry result);
    }

    public interface IPluginMathNumericEvaluation
    {
        bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
    }

    public interface IPluginCustomRegion
    {
        RegionBase CreateNewRegion(SessionProfile sessionProfile);
    }
}
