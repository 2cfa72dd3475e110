// Stand-in for the document database's indexes (not the real ones): a Map string is read for the
// forms that FeedSync.Raven writes, and queried with the Lucene clauses that it sends.
namespace Raven.Database.Indexing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json.Linq;

    public enum FieldIndexing
    {
        NotAnalyzedNoNorms
    }

    public class IndexDefinition
    {
        public IndexDefinition()
        {
            this.Indexes = new Dictionary<string, FieldIndexing>();
        }

        public string Map { get; set; }

        public IDictionary<string, FieldIndexing> Indexes { get; set; }
    }

    /// <summary>
    /// <c>from doc in docs [where A &amp;&amp; B] select new { Name = expr, doc.Member }</c>, where an
    /// expr is <c>doc["key"]["key"]</c> or <c>doc.Member</c>, and a condition compares one with
    /// <c>"literal"</c> or <c>null</c>, or is a bare member read as true.
    /// </summary>
    internal class MapIndex
    {
        /// <summary>
        /// Only Map strings of the form in the summary above are read here, and any other throws
        /// NotSupportedException, unlike the server, which compiles a Map as C# LINQ code and so
        /// accepts other clauses and expressions too.
        /// </summary>
        private static readonly Regex MapPattern = new Regex(@"^\s*from\s+(\w+)\s+in\s+docs\s+(?:where\s+(.+?)\s+)?select\s+new\s*\{(.*)\}\s*;?\s*$", RegexOptions.Singleline);
        private static readonly Regex ConditionPattern = new Regex(@"^(.+?)\s*==\s*(?:(null)|""([^""]*)"")$", RegexOptions.Singleline);
        private static readonly Regex FieldPattern = new Regex(@"^(?:(\w+)\s*=\s*)?(.+?)$", RegexOptions.Singleline);
        private static readonly Regex AccessorPattern = new Regex(@"\[""([^""]*)""\]|\.(\w+)");
        private static readonly Regex TermPattern = new Regex(@"\G\s*(\w+):(?:""((?:\\.|[^""\\])*)""|\[\[(""?)((?:\\.|[^\\])*?)\3\]\]|\{((?:\\.|[^\\}])*) TO NULL\})\s*(?:AND\s+|$)");

        private readonly string variable;
        private readonly string[] conditions;
        private readonly string[] fields;

        public MapIndex(string map)
        {
            var match = MapPattern.Match(map);
            if (!match.Success)
            {
                throw new NotSupportedException("Map not understood: " + map);
            }

            this.variable = match.Groups[1].Value;
            this.conditions = match.Groups[2].Success ? Regex.Split(match.Groups[2].Value, "&&").Select(c => c.Trim()).ToArray() : new string[0];
            this.fields = match.Groups[3].Value.Split(',').Select(f => f.Trim()).Where(f => f.Length > 0).ToArray();
        }

        public IEnumerable<JsonDocument> Query(IEnumerable<JsonDocument> documents, string whereClause)
        {
            var terms = ParseTerms(whereClause ?? string.Empty);
            foreach (var document in documents)
            {
                var json = document.ToJson();
                if (!this.conditions.All(c => this.Holds(json, c)))
                {
                    continue;
                }

                var values = new Dictionary<string, string>();
                foreach (var field in this.fields.Select(f => FieldPattern.Match(f)))
                {
                    var expression = field.Groups[2].Value;
                    var name = field.Groups[1].Success ? field.Groups[1].Value : expression.Substring(expression.LastIndexOf('.') + 1);
                    var value = this.Evaluate(json, expression);
                    values[name] = value == null || value.Type == JTokenType.Null ? null : value.ToString();
                }

                if (terms.All(t => t(values)))
                {
                    yield return document;
                }
            }
        }

        private bool Holds(JObject json, string condition)
        {
            var match = ConditionPattern.Match(condition);
            if (!match.Success)
            {
                var flag = this.Evaluate(json, condition);
                return flag != null && flag.Type == JTokenType.Boolean && (bool)flag;
            }

            var value = this.Evaluate(json, match.Groups[1].Value);
            if (match.Groups[2].Success)
            {
                return value == null || value.Type == JTokenType.Null;
            }

            return value != null && value.Type == JTokenType.String && (string)value == match.Groups[3].Value;
        }

        private JToken Evaluate(JObject json, string expression)
        {
            expression = expression.Trim();
            if (!expression.StartsWith(this.variable))
            {
                throw new NotSupportedException("Expression not understood: " + expression);
            }

            JToken token = json;
            foreach (Match accessor in AccessorPattern.Matches(expression.Substring(this.variable.Length)))
            {
                var key = accessor.Groups[1].Success ? accessor.Groups[1].Value : accessor.Groups[2].Value;
                token = token is JObject ? token[key] : null;
            }

            return token;
        }

        /// <summary>
        /// <c>Field:"value"</c>, <c>Field:[[value]]</c> and <c>Field:{low TO NULL}</c>, joined by AND.
        /// </summary>
        private static List<Func<IDictionary<string, string>, bool>> ParseTerms(string whereClause)
        {
            var terms = new List<Func<IDictionary<string, string>, bool>>();
            // Only the three term forms in the summary above are parsed, and only when joined by
            // AND, so anything else, such as OR, NOT or parentheses, throws NotSupportedException,
            // unlike the Lucene query parser, which accepts these.
            for (var position = 0; position < whereClause.Length;)
            {
                var match = TermPattern.Match(whereClause, position);
                if (!match.Success)
                {
                    throw new NotSupportedException("Query not understood: " + whereClause);
                }

                position = match.Index + match.Length;
                var field = match.Groups[1].Value;
                if (match.Groups[5].Success)
                {
                    var low = Unescape(match.Groups[5].Value);
                    terms.Add(values => values.ContainsKey(field) && values[field] != null && string.CompareOrdinal(values[field], low) > 0);
                }
                else
                {
                    var value = Unescape(match.Groups[2].Success ? match.Groups[2].Value : match.Groups[4].Value);
                    terms.Add(values => values.ContainsKey(field) && values[field] == value);
                }
            }

            return terms;
        }

        private static string Unescape(string value)
        {
            return Regex.Replace(value, @"\\(.)", "$1");
        }
    }
}
