/*
 * Evaluates user formulas over named decimal metrics with a recursive-descent parser that computes
 * values as it reads, without building a syntax tree. Evaluate creates a Parser that moves one
 * shared cursor through the text. ParseExpression handles + and -, ParseTerm handles * and /,
 * ParseUnary handles signs, and ParsePrimary handles numbers, brackets, metric names and the
 * functions abs, round, min and max. Each level calls the next, which gives the usual precedence,
 * so 2+3*4 is 14 and 10-3-2 is 5. Syntax errors and unknown names throw FormatException.
 */
using System.Globalization;

namespace SelmeBex.Domain.Insights;

public sealed class MetricExpressionEvaluator
{
    public decimal Evaluate(string expression, IReadOnlyDictionary<string, decimal> variables)
    {
        if (string.IsNullOrWhiteSpace(expression)) throw new FormatException("Формула не может быть пустой.");
        var parser = new Parser(expression, variables);
        var value = parser.ParseExpression();
        parser.SkipWhiteSpace();
        // Trailing whitespace is skipped before the end check, so "1 2" fails here while "1"
        // followed by spaces is accepted.
        return parser.IsEnd ? value : throw parser.Error("лишние символы");
    }

    private sealed class Parser(string expression, IReadOnlyDictionary<string, decimal> variables)
    {
        private int _position;

        public bool IsEnd => _position >= expression.Length;

        public decimal ParseExpression()
        {
            var value = ParseTerm();
            while (true)
            {
                SkipWhiteSpace();
                if (Match('+')) value += ParseTerm();
                else if (Match('-')) value -= ParseTerm();
                else break;
            }
            return value;
        }

        public void SkipWhiteSpace()
        {
            while (!IsEnd && char.IsWhiteSpace(expression[_position])) _position++;
        }

        /// <summary>
        /// The position is 1-based and comes from the cursor as it stands when the error is built,
        /// so an unknown name is reported just after the name.
        /// </summary>
        public FormatException Error(string message) => new($"Ошибка формулы в позиции {_position + 1}: {message}.");

        private decimal ParseTerm()
        {
            var value = ParseUnary();
            while (true)
            {
                SkipWhiteSpace();
                if (Match('*')) value *= ParseUnary();
                else if (Match('/'))
                {
                    var divisor = ParseUnary();
                    // Division by zero yields 0 instead of throwing, so x/0 and x/(y-y) both
                    // evaluate to 0.
                    value = divisor == 0m ? 0m : value / divisor;
                }
                else break;
            }
            return value;
        }

        private decimal ParseUnary()
        {
            SkipWhiteSpace();
            // Signs recurse, so --5 is 5 and -+5 is -5.
            if (Match('+')) return ParseUnary();
            if (Match('-')) return -ParseUnary();
            return ParsePrimary();
        }

        private decimal ParsePrimary()
        {
            SkipWhiteSpace();
            if (Match('('))
            {
                var value = ParseExpression();
                SkipWhiteSpace();
                return Match(')') ? value : throw Error("ожидается закрывающая скобка");
            }
            // A leading comma or point also starts a number, because comma and point both act as
            // the decimal separator.
            if (!IsEnd && (char.IsDigit(expression[_position]) || expression[_position] is ',' or '.'))
                return ParseNumber();
            if (!IsEnd && (char.IsLetter(expression[_position]) || expression[_position] == '_'))
            {
                var name = ParseIdentifier();
                SkipWhiteSpace();
                if (Match('(')) return ParseFunction(name);
                // The second lookup, with the lowercased name, only matters for dictionaries that
                // compare keys case-sensitively.
                if (!variables.TryGetValue(name, out var value) && !variables.TryGetValue(name.ToLowerInvariant(), out value))
                    throw Error($"неизвестный показатель «{name}»");
                return value;
            }
            throw Error("ожидается число, показатель или скобка");
        }

        private decimal ParseFunction(string name)
        {
            // Arguments are parsed before the name is checked, so an unknown function fails only
            // at its closing bracket. abs and round take one argument; min and max take two,
            // separated by ';'.
            var first = ParseExpression();
            SkipWhiteSpace();
            // round keeps two decimals and rounds halves away from zero, so round(2.345) is 2.35
            // and round(-2.345) is -2.35.
            if (Match(')')) return name.ToLowerInvariant() switch
            {
                "abs" => Math.Abs(first),
                "round" => Math.Round(first, 2, MidpointRounding.AwayFromZero),
                _ => throw Error($"неизвестная функция «{name}»")
            };
            if (!Match(';')) throw Error("между аргументами функции нужен знак «;»");
            var second = ParseExpression();
            SkipWhiteSpace();
            if (!Match(')')) throw Error("ожидается закрывающая скобка функции");
            return name.ToLowerInvariant() switch
            {
                "min" => Math.Min(first, second),
                "max" => Math.Max(first, second),
                _ => throw Error($"неизвестная функция «{name}»")
            };
        }

        private decimal ParseNumber()
        {
            var start = _position;
            var separator = false;
            while (!IsEnd)
            {
                var c = expression[_position];
                if (char.IsDigit(c)) _position++;
                else if (c is ',' or '.')
                {
                    // A second separator ends the number, so 1.2.3 reads as 1.2 and leaves .3 for
                    // the caller, which then fails on it.
                    if (separator) break;
                    separator = true;
                    _position++;
                }
                else break;
            }
            // Commas become points so that invariant parsing reads 1,5 as 1.5.
            var text = expression[start.._position].Replace(',', '.');
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
                ? value
                : throw Error($"некорректное число «{text}»");
        }

        private string ParseIdentifier()
        {
            var start = _position;
            while (!IsEnd && (char.IsLetterOrDigit(expression[_position]) || expression[_position] == '_')) _position++;
            return expression[start.._position];
        }

        private bool Match(char value)
        {
            if (IsEnd || expression[_position] != value) return false;
            _position++;
            return true;
        }
    }
}
