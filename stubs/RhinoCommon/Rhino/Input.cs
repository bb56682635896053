// Stands in for RhinoCommon: command-line prompts (Rhino.Input, Rhino.Input.Custom), answered from the stand-in's
// typed input.
using Rhino.Commands;
using Rhino.StandIn;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Option = 3,
        Number = 4,
        Point = 8,
        Object = 12,
        String = 13,
    }
}

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName, string[]? listValues, int current)
        {
            Index = index;
            EnglishName = englishName;
            ListValues = listValues;
            CurrentListOptionIndex = current;
        }

        public int Index { get; }
        public string EnglishName { get; }
        public string LocalName => EnglishName;
        public int CurrentListOptionIndex { get; internal set; }
        internal string[]? ListValues { get; }
    }

    public abstract class GetBaseClass : IDisposable
    {
        private readonly List<CommandLineOption> _options = [];
        private CommandLineOption? _picked;
        protected string Prompt = "";
        protected bool AcceptsNothing;
        private protected GetResult Last = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => Prompt = prompt;

        public void AcceptNothing(bool enable) => AcceptsNothing = enable;

        public int AddOption(string englishOption)
        {
            _options.Add(new CommandLineOption(_options.Count + 1, englishOption, null, -1));
            return _options.Count;
        }

        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            _options.Add(new CommandLineOption(_options.Count + 1, englishOptionName, listValues.ToArray(), listCurrentIndex));
            return _options.Count;
        }

        public void ClearCommandOptions() => _options.Clear();

        public CommandLineOption? Option() => _picked;

        public int OptionIndex() => _picked?.Index ?? -1;

        public Result CommandResult() => Last switch
        {
            GetResult.Cancel => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            _ => Result.Success,
        };

        /// <summary>The prompt as Rhino shows it, with the options in brackets.</summary>
        private protected string Line(string? defaultText = null)
        {
            var text = Prompt;
            if (defaultText is not null) text += $" <{defaultText}>";
            if (_options.Count > 0)
                text += " ( " + string.Join("  ", _options.Select(o =>
                    o.ListValues is { } values && o.CurrentListOptionIndex >= 0 && o.CurrentListOptionIndex < values.Length
                        ? $"{o.EnglishName}={values[o.CurrentListOptionIndex]}" : o.EnglishName)) + " )";
            return text;
        }

        /// <summary>
        /// Reads an answer naming an option ("Name", "Name=Value", or a unique start of either); a list option with no
        /// value asks for one. Null when the answer names no option.
        /// </summary>
        private protected GetResult? TryOption(string answer)
        {
            var at = answer.IndexOf('=');
            var name = (at >= 0 ? answer.Substring(0, at) : answer).TrimStart('_', '-');
            var option = Match(_options, o => o.EnglishName, name);
            if (option is null) return null;
            if (option.ListValues is { } values)
            {
                var value = at >= 0 ? answer.Substring(at + 1) : TypedInput.Next($"{option.EnglishName} ( {string.Join("  ", values)} )");
                if (value is null) return GetResult.Cancel;
                if (value.Length > 0)
                {
                    var index = Array.FindIndex(values, v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
                    if (index < 0) index = values.Select((v, i) => (v, i)).Where(p => p.v.StartsWith(value, StringComparison.OrdinalIgnoreCase)).Select(p => p.i).DefaultIfEmpty(-1).First();
                    if (index < 0)
                    {
                        RhinoApp.WriteLine($"Unknown option value \"{value}\".");
                        return GetResult.NoResult;
                    }
                    option.CurrentListOptionIndex = index;
                }
            }
            _picked = option;
            return GetResult.Option;
        }

        private static T? Match<T>(IEnumerable<T> items, Func<T, string> name, string text) where T : class
        {
            var exact = items.FirstOrDefault(i => string.Equals(name(i), text, StringComparison.OrdinalIgnoreCase));
            if (exact is not null || text.Length == 0) return exact;
            var starts = items.Where(i => name(i).StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList();
            return starts.Count == 1 ? starts[0] : null;
        }

        private protected static bool IsCancel(string? answer)
            => answer is null || answer.Equals("_Cancel", StringComparison.OrdinalIgnoreCase)
               || answer.Equals("Esc", StringComparison.OrdinalIgnoreCase) || answer.Equals("Escape", StringComparison.OrdinalIgnoreCase);

        public void Dispose() { }
    }

    public class GetOption : GetBaseClass
    {
        /// <summary>Enter gives Nothing when accepted; an option name picks it; end of input or Escape cancels.</summary>
        public GetResult Get()
        {
            while (true)
            {
                var answer = TypedInput.Next(Line());
                if (IsCancel(answer)) return Last = GetResult.Cancel;
                if (answer!.Length == 0 || answer.Equals("_Enter", StringComparison.OrdinalIgnoreCase))
                    return Last = AcceptsNothing ? GetResult.Nothing : GetResult.Cancel;
                var picked = TryOption(answer);
                if (picked is GetResult.Option or GetResult.Cancel) return Last = picked.Value;
                if (picked is null) RhinoApp.WriteLine($"Unknown command option \"{answer}\".");
            }
        }
    }

    public class GetString : GetBaseClass
    {
        private string? _default;
        private string _result = "";

        public void SetDefaultString(string defaultValue) => _default = defaultValue;

        public string StringResult() => _result;

        /// <summary>One word, or an option.</summary>
        public GetResult Get() => Read(TypedInput.Next(Line(_default)), literal: false);

        /// <summary>The whole typed line, spaces and all.</summary>
        public GetResult GetLiteralString() => Read(TypedInput.NextLine(Line(_default)), literal: true);

        private GetResult Read(string? answer, bool literal)
        {
            if (IsCancel(answer)) return Last = GetResult.Cancel;
            if (answer!.Length == 0 || answer.Equals("_Enter", StringComparison.OrdinalIgnoreCase))
            {
                if (_default is null) return Last = GetResult.Nothing;
                _result = _default;
                return Last = GetResult.String;
            }
            if (!literal && TryOption(answer) is GetResult.Option) return Last = GetResult.Option;
            _result = answer;
            return Last = GetResult.String;
        }
    }
}
