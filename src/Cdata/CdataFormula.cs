using System.Globalization;
using System.Text.RegularExpressions;

namespace Syrilio.Cdata;

/// Standard-formula parser/evaluator: grammar
/// term (ws [+-*/] ws term)*, term ::= nr | [LI_INTKEY] | (expr),
/// [nullaszero=true|false], ";n" rounding suffix (round() applied by the
/// caller).
public static class CdataFormula
{
    private static readonly Regex NullAsZeroRx = new(@"\[nullaszero\s*=\s*(true|false)\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// Strips [nullaszero=…]; returns (expression, nullAsZero default true).
    public static (string Expr, bool NullAsZero, int? Decimals) Parse(string? cmb)
    {
        var s = cmb ?? string.Empty;
        var nullAsZero = true;
        var m = NullAsZeroRx.Match(s);
        if (m.Success)
        {
            nullAsZero = string.Equals(m.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
            // Stripped before the ';' split so a flag after the suffix cannot spoil the decimals
            // text; "[3]*2;2" gives ("[3]*2", true, 2).
            s = NullAsZeroRx.Replace(s, string.Empty);
        }
        int? decimals = null;
        var semi = s.IndexOf(';');
        if (semi >= 0)
        {
            // A non-integer suffix leaves decimals null, but the text from ';' on is still
            // dropped.
            if (int.TryParse(s[(semi + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d))
                decimals = d;
            s = s[..semi];
        }
        return (s.Trim(), nullAsZero, decimals);
    }

    /// <summary>
    /// Evaluates by field number; null = no number (incomplete operand).
    /// A field reference that is absent from the dictionary (or explicitly
    /// null) yields 0 when nullAsZero, otherwise null; nulls propagate
    /// through + - * /, / yields 0 when either operand is 0,
    /// left-assoc term(op term)*, only the value at ";n" is
    /// rounded by the caller.
    /// </summary>
    public static double? Evaluate(string expr, bool nullAsZero,
        IReadOnlyDictionary<int, double?> vars)
    {
        if (string.IsNullOrWhiteSpace(expr)) return null;
        try
        {
            var p = new Parser(expr, nullAsZero, vars);
            var v = p.ParseExpression();
            // Leftover text after a full expression, as in "1 2" or "3)", makes the whole result
            // null rather than a partial value.
            return p.AtEnd ? v : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// Recursive-descent parser:
    /// expr = term (ws [+-\/] ws term)* (left-assoc), term = number |
    /// [varref] | (expr); a missing var is 0 or null depending on nullAsZero.
    private sealed class Parser(string s, bool nullAsZero,
        IReadOnlyDictionary<int, double?> vars)
    {
        private readonly string _s = s;
        private readonly bool _nullAsZero = nullAsZero;
        private readonly IReadOnlyDictionary<int, double?> _vars = vars;
        private int _i;

        public bool AtEnd { get { SkipWs(); return _i >= _s.Length; } }

        public double? ParseExpression()
        {
            var left = ParseTerm();
            while (true)
            {
                SkipWs();
                if (_i >= _s.Length) break;
                var op = _s[_i];
                if (op != '+' && op != '-') break;
                _i++;
                var right = ParseTerm();
                left = left is not null && right is not null
                    ? op == '+' ? left + right : left - right
                    : null;
            }
            return left;
        }

        private double? ParseTerm()
        {
            var left = ParseFactor();
            while (true)
            {
                SkipWs();
                if (_i >= _s.Length) break;
                var op = _s[_i];
                if (op != '*' && op != '/') break;
                _i++;
                var right = ParseFactor();
                // The right operand is still parsed so the cursor moves past it; a null on either
                // side keeps the term null.
                if (left is null || right is null) { left = null; continue; }
                // Division yields 0 instead of Infinity or NaN when either side is 0, so [5]/0
                // gives 0.
                left = op == '*' ? left * right
                    : left != 0 && right != 0 ? left / right : 0;
            }
            return left;
        }

        private double? ParseFactor()
        {
            SkipWs();
            // A missing operand, as in "1+", throws and Evaluate returns null.
            if (_i >= _s.Length) throw new FormatException();
            var c = _s[_i];
            if (c == '(')
            {
                _i++;
                var v = ParseExpression();
                SkipWs();
                if (_i >= _s.Length || _s[_i] != ')') throw new FormatException();
                _i++;
                return v;
            }
            if (c == '[')
            {
                var end = _s.IndexOf(']', _i);
                if (end < 0) throw new FormatException();
                var label = _s[(_i + 1)..end].Trim();
                _i = end + 1;
                if (!int.TryParse(label, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var key))
                    throw new FormatException();
                // An entry with a null value counts the same as a missing key.
                if (_vars.TryGetValue(key, out var value) && value is not null)
                    return value.Value;
                if (!_nullAsZero)
                    return null;
                return 0;
            }
            return ParseNumber();
        }

        private double? ParseNumber()
        {
            SkipWs();
            var start = _i;
            while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.' || _s[_i] == ',')) _i++;
            if (_i == start) throw new FormatException();
            var t = _s[start.._i];
            // A comma decimal separator is coerced to '.' (only if the value
            // has no '.').
            if (t.Contains(',') && !t.Contains('.')) t = t.Replace(',', '.');
            if (!double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                throw new FormatException();
            return d;
        }

        private void SkipWs()
        {
            while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
        }
    }
}
