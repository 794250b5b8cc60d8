// Stand-in for the Gridify package, not served here: only the members PersonalRechnung calls.
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Gridify;

/// <summary>Filter and ordering text as the program builds it.</summary>
public class GridifyQuery
{
    /// <summary>Conditions <c>field=*value</c> joined by <c>|</c> (or). <c>\</c> escapes the next character.</summary>
    public string? Filter { get; set; }

    /// <summary><c>field</c>, <c>field asc</c> or <c>field desc</c>, several joined by <c>,</c>.</summary>
    public string? OrderBy { get; set; }
}

/// <summary>Field names (case-insensitive) mapped to expressions over <typeparamref name="T"/>.</summary>
public class GridifyMapper<T>
{
    private readonly Dictionary<string, LambdaExpression> _maps = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Maps every public readable instance property of <typeparamref name="T"/> under its own name.</summary>
    public GridifyMapper<T> GenerateMappings()
    {
        foreach (PropertyInfo prop in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!prop.CanRead || prop.GetIndexParameters().Length > 0) continue;
            ParameterExpression x = Expression.Parameter(typeof(T), "x");
            _maps[prop.Name] = Expression.Lambda(Expression.Property(x, prop), x);
        }
        return this;
    }

    /// <summary>Removes a field; an absent field is ignored.</summary>
    public GridifyMapper<T> RemoveMap(string from)
    {
        _maps.Remove(from);
        return this;
    }

    /// <summary>Adds or replaces a field.</summary>
    public GridifyMapper<T> AddMap(string from, Expression<Func<T, object?>> to)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(from);
        ArgumentNullException.ThrowIfNull(to);
        // Func<T, object> wraps value types (and sometimes strings) in a Convert node; keep the typed body.
        Expression body = to.Body;
        while (body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } u
               && body.Type == typeof(object))
        {
            body = u.Operand;
        }
        _maps[from.Trim()] = Expression.Lambda(body, to.Parameters);
        return this;
    }

    /// <summary>The mapped body for <paramref name="field"/>, rewritten onto <paramref name="parameter"/>; null if unknown.</summary>
    internal Expression? Body(string field, ParameterExpression parameter)
    {
        if (!_maps.TryGetValue(field, out LambdaExpression? map)) return null;
        return new ReplaceParameter(map.Parameters[0], parameter).Visit(map.Body);
    }

    private sealed class ReplaceParameter(ParameterExpression from, Expression to) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : base.VisitParameter(node);
    }
}

/// <summary>Filtering and ordering of an <see cref="IQueryable{T}"/> as LINQ expression trees (EF-translatable).</summary>
public static class GridifyExtensions
{
    private static readonly MethodInfo ToLower = typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!;
    private static readonly MethodInfo Contains = typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!;

    // field, operator, raw value. Only "=*" (contains, case-insensitive) is what the program sends.
    private static readonly Regex Condition = new(@"^\s*(?<field>[A-Za-z_][A-Za-z0-9_.]*)\s*=\*(?<value>.*)$", RegexOptions.Singleline);

    /// <summary>
    /// Applies <see cref="GridifyQuery.Filter"/>. Conditions joined by an unescaped <c>|</c> are or-ed.
    /// Parts that do not parse, name an unknown field or a non-string field are left out; if none is left
    /// the query is returned unchanged.
    /// </summary>
    public static IQueryable<T> ApplyFiltering<T>(this IQueryable<T> query, GridifyQuery? gridifyQuery, GridifyMapper<T> mapper)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(mapper);
        string? filter = gridifyQuery?.Filter;
        if (string.IsNullOrWhiteSpace(filter)) return query;

        ParameterExpression x = Expression.Parameter(typeof(T), "x");
        Expression? predicate = null;
        foreach (string part in SplitUnescaped(filter, '|'))
        {
            Match m = Condition.Match(part);
            if (!m.Success) continue;
            Expression? body = mapper.Body(m.Groups["field"].Value, x);
            if (body is null || body.Type != typeof(string)) continue;

            // Captured as a member of a constant so EF sends it as a parameter.
            var needle = new Needle(Unescape(m.Groups["value"].Value));
            Expression value = Expression.Property(Expression.Constant(needle), nameof(Needle.Value));
            Expression test = Expression.AndAlso(
                Expression.NotEqual(body, Expression.Constant(null, typeof(string))),
                Expression.Call(Expression.Call(body, ToLower), Contains, Expression.Call(value, ToLower)));
            predicate = predicate is null ? test : Expression.OrElse(predicate, test);
        }

        return predicate is null ? query : query.Where(Expression.Lambda<Func<T, bool>>(predicate, x));
    }

    /// <summary>Applies <see cref="GridifyQuery.OrderBy"/>; unknown fields are skipped.</summary>
    public static IQueryable<T> ApplyOrdering<T>(this IQueryable<T> query, GridifyQuery? gridifyQuery, GridifyMapper<T> mapper)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(mapper);
        string? orderBy = gridifyQuery?.OrderBy;
        if (string.IsNullOrWhiteSpace(orderBy)) return query;

        bool first = true;
        foreach (string item in orderBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] words = item.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool desc = words.Length > 1 && words[^1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            ParameterExpression x = Expression.Parameter(typeof(T), "x");
            Expression? key = mapper.Body(words[0], x);
            if (key is null) continue;

            string method = (first, desc) switch
            {
                (true, false) => nameof(Queryable.OrderBy),
                (true, true) => nameof(Queryable.OrderByDescending),
                (false, false) => nameof(Queryable.ThenBy),
                _ => nameof(Queryable.ThenByDescending),
            };
            MethodCallExpression call = Expression.Call(typeof(Queryable), method, [typeof(T), key.Type],
                query.Expression, Expression.Quote(Expression.Lambda(key, x)));
            query = query.Provider.CreateQuery<T>(call);
            first = false;
        }
        return query;
    }

    private sealed class Needle(string value)
    {
        public string Value { get; } = value;
    }

    // Splits at separators not preceded by an escaping backslash; escapes stay in the parts.
    private static IEnumerable<string> SplitUnescaped(string text, char separator)
    {
        var part = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                part.Append(c).Append(text[++i]);
            }
            else if (c == separator)
            {
                yield return part.ToString();
                part.Clear();
            }
            else
            {
                part.Append(c);
            }
        }
        yield return part.ToString();
    }

    // Drops escaping backslashes; an unescaped trailing "/i" (case-insensitive flag) is dropped as well,
    // since contains is always case-insensitive here.
    private static string Unescape(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        int lastUnescapedSlash = -1;
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c == '\\' && i + 1 < raw.Length)
            {
                sb.Append(raw[++i]);
                continue;
            }
            if (c == '/') lastUnescapedSlash = sb.Length;
            sb.Append(c);
        }
        if (lastUnescapedSlash >= 0 && lastUnescapedSlash == sb.Length - 2 && sb[^1] == 'i')
            sb.Length -= 2;
        return sb.ToString();
    }
}
