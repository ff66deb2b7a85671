// Stand-in for Outlook's Restrict filters (see OutlookType.cs); it is not Outlook.
// A filter is [Property] compared with >=, <=, <, >, = to a quoted value ('' is a quote in it)
// or to TRUE or FALSE, joined by And and Or (in any case, And before Or) and parentheses.
// Dates written M/d/yyyy with an optional h:mm AM/PM compare as dates, text without case.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace OutlookStub
{
    public class Filter
    {
        private static readonly Regex tokenizer = new Regex(
            @"^(\s*(?<t>\(|\)|\[[^\]]*\]|'(?:[^']|'')*'|>=|<=|<|>|=|[A-Za-z]+))*\s*$");
        private static readonly string[] dateFormats = { "M/d/yyyy", "M/d/yyyy h:mm tt" };

        private List<string> tokens = new List<string>();
        private int pos;
        private Predicate<object> test;

        public Filter(string filter)
        {
            Match m = tokenizer.Match(filter);
            if (m.Success)
            {
                foreach (Capture c in m.Groups["t"].Captures)
                    tokens.Add(c.Value);
                test = Or();
            }
            if (!m.Success || pos < tokens.Count)
                throw new ArgumentException("Cannot parse the condition " + filter);
        }

        public bool Match(object item)
        {
            return test(item);
        }

        public static object Value(object item, string property)
        {
            PropertyInfo p = item.GetType().GetProperty(property);
            if (p == null)
                throw new ArgumentException("Unknown property " + property);
            return p.GetValue(item, null);
        }

        private string Next()
        {
            return pos < tokens.Count ? tokens[pos++] : "";
        }

        private bool Take(string word)
        {
            if (pos < tokens.Count && string.Compare(tokens[pos], word, StringComparison.OrdinalIgnoreCase) == 0)
            {
                pos++;
                return true;
            }
            return false;
        }

        private Predicate<object> Or()
        {
            Predicate<object> left = And();
            while (Take("Or"))
            {
                Predicate<object> a = left, b = And();
                left = item => a(item) || b(item);
            }
            return left;
        }

        private Predicate<object> And()
        {
            Predicate<object> left = Condition();
            while (Take("And"))
            {
                Predicate<object> a = left, b = Condition();
                left = item => a(item) && b(item);
            }
            return left;
        }

        private Predicate<object> Condition()
        {
            if (Take("("))
            {
                Predicate<object> inner = Or();
                if (!Take(")"))
                    throw new ArgumentException("Missing )");
                return inner;
            }
            string property = Next();
            string op = Next();
            string value = Next();
            if (!property.StartsWith("[") || value.Length == 0)
                throw new ArgumentException("Expected [Property] op value at " + property);
            property = property.Substring(1, property.Length - 2);
            if (value.StartsWith("'"))
                value = value.Substring(1, value.Length - 2).Replace("''", "'");
            // An unknown property passes here and throws only when an item is tested, whereas
            // Outlook's Restrict rejects it when called.
            return item => Compare(Value(item, property), op, value);
        }

        private static bool Compare(object actual, string op, string value)
        {
            int c;
            if (actual is DateTime)
                c = ((DateTime)actual).CompareTo(DateTime.ParseExact(value, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None));
            else if (actual is bool)
                c = ((bool)actual).CompareTo(bool.Parse(value));
            else
                c = string.Compare(Convert.ToString(actual, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "=": return c == 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                case ">=": return c >= 0;
            }
            throw new ArgumentException("Unknown operator " + op);
        }
    }
}
