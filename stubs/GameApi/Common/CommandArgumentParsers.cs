// Stand-in for the host game's API, written from the parts' calls.
using System.Globalization;

namespace Vintagestory.API.Common
{
    public interface ICommandArgumentParser
    {
        string ArgName { get; }
        bool IsMandatoryArg { get; }
        bool IsMissing { get; }
        object GetValue();
        void SetValue(object value);
        /// <summary>Takes its word from the arguments; returns an error message, or null.</summary>
        string TryProcess(CmdArgs args);
    }

    /// <summary>One argument read from one word and converted; a missing optional one keeps its default.</summary>
    public class ArgumentParserBase<T> : ICommandArgumentParser
    {
        private readonly Func<string, (bool Ok, T Value)> convert;
        private readonly T defaultValue;
        private T value;

        public string ArgName { get; }
        public bool IsMandatoryArg { get; }
        public bool IsMissing { get; private set; } = true;

        public ArgumentParserBase(string argName, bool isMandatoryArg, T defaultValue, Func<string, (bool, T)> convert)
        {
            ArgName = argName;
            IsMandatoryArg = isMandatoryArg;
            this.defaultValue = value = defaultValue;
            this.convert = convert;
        }

        public object GetValue() => value;
        public void SetValue(object value) => this.value = (T)value;

        public string TryProcess(CmdArgs args)
        {
            IsMissing = true;
            value = defaultValue;
            string word = args.PeekWord();
            if (word == null) return IsMandatoryArg ? $"Missing argument: {ArgName}" : null;
            var (ok, parsed) = convert(word);
            if (!ok) return IsMandatoryArg ? $"Invalid {ArgName}: {word}" : null;
            args.PopWord();
            value = parsed;
            IsMissing = false;
            return null;
        }
    }

    public class DoubleArgParser : ArgumentParserBase<double>
    {
        public DoubleArgParser(string argName, double min, double max, bool isMandatoryArg)
            : base(argName, isMandatoryArg, 0, w => (double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v >= min && v <= max, v)) { }
    }

    public class FloatArgParser : ArgumentParserBase<float>
    {
        public FloatArgParser(string argName, float min, float max, bool isMandatoryArg)
            : base(argName, isMandatoryArg, 0, w => (float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && v >= min && v <= max, v)) { }
    }

    public class CommandArgumentParsers
    {
        private static (bool, int) Int(string w, int min, int max) => (int.TryParse(w, out int v) && v >= min && v <= max, v);
        private static (bool, bool) BoolWord(string w, string trueWord) =>
            w == trueWord || w == "on" || w == "true" || w == "1" ? (true, true) : w == "off" || w == "false" || w == "0" ? (true, false) : (false, false);

        public ICommandArgumentParser Int(string argName) => new ArgumentParserBase<int>(argName, true, 0, w => Int(w, int.MinValue, int.MaxValue));
        public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0) => new ArgumentParserBase<int>(argName, false, defaultValue, w => Int(w, int.MinValue, int.MaxValue));
        public ICommandArgumentParser IntRange(string argName, int min, int max) => new ArgumentParserBase<int>(argName, true, 0, w => Int(w, min, max));
        public ICommandArgumentParser OptionalIntRange(string argName, int min, int max, int defaultValue = 0) => new ArgumentParserBase<int>(argName, false, defaultValue, w => Int(w, min, max));
        public ICommandArgumentParser Word(string argName) => new ArgumentParserBase<string>(argName, true, null, w => (true, w));
        public ICommandArgumentParser OptionalWord(string argName) => new ArgumentParserBase<string>(argName, false, null, w => (true, w));
        public ICommandArgumentParser WordRange(string argName, params string[] words) => new ArgumentParserBase<string>(argName, true, null, w => (words.Contains(w), w));
        public ICommandArgumentParser OptionalWordRange(string argName, params string[] words) => new ArgumentParserBase<string>(argName, false, null, w => (words.Contains(w), w));
        public ICommandArgumentParser Bool(string argName, string trueAlias = "on") => new ArgumentParserBase<bool>(argName, true, false, w => BoolWord(w, trueAlias));
        public ICommandArgumentParser OptionalBool(string argName, string trueAlias = "on") => new ArgumentParserBase<bool>(argName, false, false, w => BoolWord(w, trueAlias));
        /// <summary>
        /// All reads only the next word in this stub, just like the plain word parsers; the game's
        /// All parser takes the whole rest of the command line.
        /// </summary>
        public ICommandArgumentParser All(string argName) => new ArgumentParserBase<string>(argName, false, null, w => (true, w));
    }
}
