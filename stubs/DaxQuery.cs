// Part of the stand-in for Power BI Desktop's engine: the DAX that this library sends, over one
// table of the model file, and nothing more. Anything else throws, as the engine reports a query
// it can't run.
using System.Globalization;

namespace Jalnonia.Grader.Stubs;

/// <summary>
/// Evaluates the narrow DAX this library sends, over a single table of the model file. Run reads
/// DEFINE MEASURE, EVALUATE and an optional ORDER BY. RowFilter turns a role's filter into a test
/// of each row. Model measures are parsed on first use and cached beside the defined ones.
/// </summary>
internal sealed class DaxQuery
{
    private abstract record Expr;
    private sealed record Literal(object? Value) : Expr;
    private sealed record ColumnRef(string? Table, string Name) : Expr;
    private sealed record TableRef(string Name) : Expr;
    private sealed record Call(string Function, List<Expr> Args) : Expr;
    private sealed record Binary(string Op, Expr Left, Expr Right) : Expr;
    private sealed record Negate(Expr Operand) : Expr;

    /// <summary>A filter context: row filters on the query's table, and the current row where
    /// there is a row context.</summary>
    private sealed record Context(List<Func<object?[], bool>> Filters, object?[]? Row = null);

    private readonly ModelFileEngine _model;
    private readonly Dictionary<string, Expr> _defined = new(StringComparer.OrdinalIgnoreCase);
    private ModelTable? _table;
    private List<string> _tokens = new();
    private int _at;

    public DaxQuery(ModelFileEngine model) => _model = model;

    public QueryResult Run(string dax)
    {
        Tokenize(dax);
        // Only MEASURE definitions are read here, unlike DAX, which also allows VAR, TABLE and
        // COLUMN after DEFINE; those make the query throw.
        if (Accept("DEFINE"))
            while (Accept("MEASURE"))
            {
                Next();  // the measure's home table, which doesn't change what it gives
                var name = Bracketed(Next());
                Expect("=");
                _defined[name] = Parse();
            }
        Expect("EVALUATE");
        var table = Parse();
        var order = new List<ColumnRef>();
        if (Accept("ORDER"))
        {
            Expect("BY");
            // ORDER BY takes only Table[Column] terms and no ASC or DESC, so rows always sort
            // ascending; the engine accepts both keywords.
            do order.Add(Parse() is ColumnRef { Table: not null } c ? c : throw Unsupported("ORDER BY without Table[Column]")); while (Accept(","));
        }
        if (_at < _tokens.Count) throw Unsupported("unexpected '" + _tokens[_at] + "'");

        var result = Evaluate(table);
        var keys = order.Select(c => result.Columns.FindIndex(n => n.Equals(Bind(c.Table!).Name + "[" + c.Name + "]", StringComparison.OrdinalIgnoreCase))).ToList();
        if (keys.Count > 0)
        {
            var sorted = result.Rows.Order(Comparer<object?[]>.Create((a, b) =>
                keys.Select(k => Compare(a[k], b[k])).FirstOrDefault(c => c != 0))).ToList();
            result.Rows.Clear();
            result.Rows.AddRange(sorted);
        }
        return result;
    }

    /// <summary>A role's filter expression on a table, parsed once, as a test of each row.</summary>
    public Func<object?[], bool> RowFilter(string table, string filter)
    {
        Tokenize(filter);
        Bind(table);
        var predicate = Parse();
        return row => Truth(Scalar(predicate, new([], row)));
    }

    private QueryResult Evaluate(Expr table)
    {
        var r = new QueryResult();
        var all = new Context([]);
        switch (table)
        {
            case TableRef t:
                var model = Bind(t.Name);
                r.Columns.AddRange(model.Columns.Select(c => model.Name + "[" + c + "]"));
                r.Rows.AddRange(model.Rows.Select(row => row.ToArray()));
                return r;
            case Call { Function: "ROW" } c:
                var pairs = Pairs(c.Args, 0);
                r.Columns.AddRange(pairs.Select(p => p.Name));
                r.Rows.Add(pairs.Select(p => Scalar(p.Value, all)).ToArray());
                return r;
            case Call { Function: "SELECTCOLUMNS", Args: [TableRef t, ..] } c:
                var rows = Bind(t.Name).Rows;
                var named = Pairs(c.Args, 1);
                r.Columns.AddRange(named.Select(p => p.Name));
                r.Rows.AddRange(rows.Select(row => named.Select(p => Scalar(p.Value, new([], row))).ToArray()));
                return r;
            case Call { Function: "SUMMARIZECOLUMNS" } c:
                return Summarize(c.Args);
            default:
                throw Unsupported("this table expression");
        }
    }

    /// <summary>One row per combination of group-by values that the filters leave, each named
    /// expression evaluated over that group's rows; rows whose expressions are all blank are dropped.</summary>
    private QueryResult Summarize(List<Expr> args)
    {
        var groupBy = args.TakeWhile(a => a is ColumnRef { Table: not null }).Cast<ColumnRef>().ToList();
        var filters = args.Skip(groupBy.Count).TakeWhile(a => a is not Literal).Select(Filter).ToList();
        var named = Pairs(args, groupBy.Count + filters.Count);
        var columns = groupBy.Select(g => Column(g.Table!, g.Name)).ToList();

        var r = new QueryResult();
        r.Columns.AddRange(columns.Select(c => _table!.Name + "[" + _table.Columns[c] + "]"));
        r.Columns.AddRange(named.Select(p => p.Name));
        // Without group-by columns there is one group, the whole filtered table.
        var groups = columns.Count == 0 ? [[]] : new List<object?[]>();
        foreach (var row in columns.Count == 0 ? [] : Rows(new(filters)))
        {
            var key = columns.Select(c => row[c]).ToArray();
            if (!groups.Any(g => g.SequenceEqual(key))) groups.Add(key);
        }
        foreach (var key in groups)
        {
            var context = new Context([.. filters, row => columns.Select(c => row[c]).SequenceEqual(key)]);
            var values = named.Select(p => Scalar(p.Value, context)).ToArray();
            if (values.Any(v => v is not null)) r.Rows.Add([.. key, .. values]);
        }
        return r;
    }

    /// <summary>A filter argument: FILTER( ALL( columns ) or a table, predicate ), kept as a row filter.</summary>
    private Func<object?[], bool> Filter(Expr arg)
    {
        if (arg is not Call { Function: "FILTER", Args: [var over, var predicate] })
            throw Unsupported("filter arguments other than FILTER( ... )");
        var bound = over switch
        {
            TableRef t => [t],
            Call { Function: "ALL" } all => all.Args,
            _ => throw Unsupported("FILTER over this table"),
        };
        foreach (var b in bound)
        {
            if (b is ColumnRef { Table: not null } c) Column(c.Table, c.Name);
            else if (b is TableRef t) Bind(t.Name);
            else throw Unsupported("ALL of this argument");
        }
        return row => Truth(Scalar(predicate, new([], row)));
    }

    private static List<(string Name, Expr Value)> Pairs(List<Expr> args, int from)
    {
        var pairs = new List<(string, Expr)>();
        for (var i = from; i < args.Count; i += 2)
        {
            if (args[i] is not Literal { Value: string name } || i + 1 == args.Count) throw Unsupported("arguments other than \"name\", expression pairs");
            pairs.Add((name, args[i + 1]));
        }
        return pairs;
    }

    private object? Scalar(Expr e, Context cx)
    {
        switch (e)
        {
            case Literal l:
                return l.Value;
            case ColumnRef c when c.Table is not null || (cx.Row is not null && _table?.Columns.Contains(c.Name, StringComparer.OrdinalIgnoreCase) == true):
                var ix = Column(c.Table ?? _table!.Name, c.Name);
                return cx.Row is null
                    ? throw new InvalidOperationException($"A single value for column '{c.Name}' in table '{_table!.Name}' cannot be determined.")
                    : cx.Row[ix];
            case ColumnRef m:
                // Calling a measure drops the current row rather than turning it into a filter. So
                // a measure inside SELECTCOLUMNS gives the whole table's value, unlike DAX, whose
                // context transition narrows it to that row.
                return Scalar(Measure(m.Name), cx with { Row = null });
            case Negate n:
                return Scalar(n.Operand, cx) is { } v ? Arithmetic("-", 0L, v) : null;
            case Binary { Op: "&&" } b:
                return Truth(Scalar(b.Left, cx)) && Truth(Scalar(b.Right, cx));
            case Binary { Op: "||" } b:
                return Truth(Scalar(b.Left, cx)) || Truth(Scalar(b.Right, cx));
            case Binary { Op: "=" or "<>" } b:
                return Same(Scalar(b.Left, cx), Scalar(b.Right, cx)) == (b.Op == "=");
            case Binary b:
                return Arithmetic(b.Op, Scalar(b.Left, cx), Scalar(b.Right, cx));
            case Call { Function: "SUM", Args: [ColumnRef { Table: not null } col] }:
                var at = Column(col.Table, col.Name);
                var values = Rows(cx).Select(r => r[at]).Where(v => v is not null).ToList();
                return values.Count == 0 ? null
                    : values.All(v => v is long) ? values.Sum(v => (long)v!) : (object)values.Sum(v => Number(v));
            case Call { Function: "COUNTROWS", Args: [TableRef t] }:
                Bind(t.Name);
                var count = Rows(cx).Count();
                return count == 0 ? null : (long)count;
            case Call { Function: "SELECTEDVALUE", Args: [ColumnRef { Table: not null } col] }:
                var i = Column(col.Table, col.Name);
                var distinct = Rows(cx).Select(r => r[i]).Distinct().ToList();
                return distinct.Count == 1 ? distinct[0] : null;
            case Call { Function: "DIVIDE", Args: [var num, var den] }:
                var (a, d) = (Scalar(num, cx), Scalar(den, cx));
                return a is null || d is null || Number(d) == 0 ? null : Number(a) / Number(d);
            case Call c:
                throw Unsupported(c.Function + "( ... ) with these arguments");
            default:
                throw Unsupported("this expression");
        }
    }

    private IEnumerable<object?[]> Rows(Context cx) =>
        (_table ?? throw Unsupported("an expression that reads no table")).Rows.Where(r => cx.Filters.All(f => f(r)));

    private Expr Measure(string name)
    {
        if (_defined.TryGetValue(name, out var e)) return e;
        if (!_model.Measures.TryGetValue(name, out var text))
            throw new InvalidOperationException($"Failed to resolve name '{name}'. It is not a valid table, variable, or function name.");
        var (tokens, at) = (_tokens, _at);
        Tokenize(text);
        _defined[name] = e = Parse();
        (_tokens, _at) = (tokens, at);
        return e;
    }

    /// <summary>The query's one table; a second one throws.</summary>
    private ModelTable Bind(string name)
    {
        if (!_model.Tables.TryGetValue(name, out var t))
            throw new InvalidOperationException($"Cannot find table '{name}'.");
        // Unlike the engine, which follows relationships between tables, a query here reads one
        // table, and naming a second one throws.
        if (_table is not null && _table != t)
            throw Unsupported($"a query across tables ('{_table.Name}' and '{t.Name}')");
        return _table = t;
    }

    private int Column(string table, string name)
    {
        var ix = Bind(table).Columns.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
        return ix >= 0 ? ix : throw new InvalidOperationException($"Column '{name}' in table '{_table!.Name}' cannot be found.");
    }

    private static bool IsNumber(object? v) => v is long or double;

    private static double Number(object? v) =>
        v is null ? 0 : IsNumber(v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture)
            : throw new InvalidOperationException($"Cannot convert value '{v}' of type Text to type Number.");

    /// <summary>Blank counts as zero in + and -, and makes a blank product or quotient.</summary>
    private static object? Arithmetic(string op, object? a, object? b)
    {
        if ((a is null && b is null) || (a is null && op is "*" or "/") || (b is null && op == "*")) return null;
        a ??= 0L;
        b ??= 0L;
        if (op != "/" && a is long x && b is long y)
            return op switch { "+" => x + y, "-" => x - y, _ => x * y };
        var (p, q) = (Number(a), Number(b));
        return op switch { "+" => p + q, "-" => p - q, "*" => p * q, _ => p / q };
    }

    /// <summary>= as DAX has it: blank equals zero and empty text, text ignores case.</summary>
    private static bool Same(object? a, object? b)
    {
        if (a is null && b is null) return true;
        a ??= b is string ? "" : 0L;
        b ??= a is string ? "" : 0L;
        if (IsNumber(a) && IsNumber(b)) return Number(a) == Number(b);
        if (a is string s && b is string t) return string.Equals(s, t, StringComparison.OrdinalIgnoreCase);
        if (a.GetType() == b.GetType()) return Equals(a, b);
        throw new InvalidOperationException($"DAX comparison operations do not support comparing values of type {a.GetType().Name} with values of type {b.GetType().Name}.");
    }

    /// <summary>
    /// Only a boolean true passes, unlike DAX, which also treats a nonzero number as true in a
    /// filter or a logical operator.
    /// </summary>
    private static bool Truth(object? v) => v is true;

    private static int Compare(object? a, object? b) => (a, b) switch
    {
        (null, null) => 0,
        (null, _) => -1,
        (_, null) => 1,
        (string s, string t) => string.Compare(s, t, StringComparison.OrdinalIgnoreCase),
        _ when IsNumber(a) && IsNumber(b) => Number(a).CompareTo(Number(b)),
        _ => Comparer<object>.Default.Compare(a, b),
    };

    // Parsing: || then && then = <> then + - then * / then unary minus, as DAX binds them.
    private Expr Parse() => Left(0);

    /// <summary>
    /// Only these operators are parsed; DAX's &lt;, &gt;, &lt;=, &gt;=, &amp; and IN are left over
    /// as tokens, and the query then throws.
    /// </summary>
    private static readonly string[][] Levels = [["||"], ["&&"], ["=", "<>"], ["+", "-"], ["*", "/"]];

    private Expr Left(int level)
    {
        if (level == Levels.Length) return Accept("-") ? new Negate(Left(level)) : Primary();
        var e = Left(level + 1);
        while (_at < _tokens.Count && Levels[level].Contains(_tokens[_at]))
            e = new Binary(Next(), e, Left(level + 1));
        return e;
    }

    private Expr Primary()
    {
        var t = Next();
        if (char.IsDigit(t[0]))
            return new Literal(t.Contains('.') ? double.Parse(t, CultureInfo.InvariantCulture) : (object)long.Parse(t, CultureInfo.InvariantCulture));
        if (t[0] == '"') return new Literal(t[1..^1].Replace("\"\"", "\""));
        if (t == "(")
        {
            var e = Parse();
            Expect(")");
            return e;
        }
        if (t[0] == '[') return new ColumnRef(null, Bracketed(t));
        var quoted = t[0] == '\'';
        if (!quoted && !char.IsLetter(t[0]) && t[0] != '_') throw Unsupported("'" + t + "'");
        var name = quoted ? t[1..^1].Replace("''", "'") : t;
        if (!quoted && Accept("("))
        {
            var args = new List<Expr>();
            if (!Accept(")"))
            {
                do args.Add(Parse()); while (Accept(","));
                Expect(")");
            }
            return new Call(name.ToUpperInvariant(), args);
        }
        return _at < _tokens.Count && _tokens[_at][0] == '[' ? new ColumnRef(name, Bracketed(Next())) : new TableRef(name);
    }

    private static string Bracketed(string t) =>
        t[0] == '[' ? t[1..^1].Replace("]]", "]") : throw Unsupported("'" + t + "' where a [name] goes");

    private string Next() => _at < _tokens.Count ? _tokens[_at++] : throw Unsupported("a query that ends early");

    private bool Accept(string token)
    {
        if (_at >= _tokens.Count || !_tokens[_at].Equals(token, StringComparison.OrdinalIgnoreCase)) return false;
        _at++;
        return true;
    }

    private void Expect(string token)
    {
        if (!Accept(token)) throw Unsupported("a query without '" + token + "' here");
    }

    /// <summary>Numbers, "text", 'quoted names', [bracketed names], names and the operators above.</summary>
    private void Tokenize(string dax)
    {
        (_tokens, _at) = (new(), 0);
        // Comments are not recognized, unlike DAX, which allows // and -- comments; here they
        // become operator tokens.
        for (var i = 0; i < dax.Length;)
        {
            var c = dax[i];
            var start = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c is '"' or '\'' or '[')
            {
                var close = c == '[' ? ']' : c;
                for (i++; i < dax.Length; i++)
                    if (dax[i] == close && !(i + 1 < dax.Length && dax[i + 1] == close)) break;
                    else if (dax[i] == close) i++;
                if (i++ >= dax.Length) throw Unsupported("an unclosed " + c);
            }
            else if (char.IsLetterOrDigit(c) || c == '_')
                while (i < dax.Length && (char.IsLetterOrDigit(dax[i]) || dax[i] is '_' or '.')) i++;
            else
                i += i + 1 < dax.Length && dax.Substring(i, 2) is "<>" or "&&" or "||" ? 2 : 1;
            _tokens.Add(dax[start..i]);
        }
    }

    private static NotSupportedException Unsupported(string what) =>
        new("The model stand-in can't run " + what + ".");
}
