// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Common
{
    public enum EnumCommandStatus { Success, Error }

    public static class Privilege
    {
        public const string controlserver = "controlserver";
        public const string chat = "chat";
        public const string commandplayer = "commandplayer";
        public const string root = "root";
    }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public string ErrorCode;

        public static TextCommandResult Success(string message = "") => new() { Status = EnumCommandStatus.Success, StatusMessage = message };
        public static TextCommandResult Error(string message, string errorCode = "") => new() { Status = EnumCommandStatus.Error, StatusMessage = message, ErrorCode = errorCode };
    }

    public class Caller
    {
        public IPlayer Player;
        public EnumAppSide Side;
    }

    /// <summary>The words of a command line not yet taken by a parser.</summary>
    public class CmdArgs
    {
        private readonly Queue<string> words;

        public CmdArgs(IEnumerable<string> words) { this.words = new Queue<string>(words); }

        public int Length => words.Count;
        public string PeekWord() => words.Count > 0 ? words.Peek() : null;
        public string PopWord() => words.Count > 0 ? words.Dequeue() : null;
        public string PopAll()
        {
            string rest = string.Join(" ", words);
            words.Clear();
            return rest;
        }
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public string LanguageCode = "en";
        public CmdArgs RawArgs;
        public List<ICommandArgumentParser> Parsers = new();

        public object this[int index] => Parsers[index].GetValue();
        public int ArgCount => Parsers.Count;
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public interface IChatCommand
    {
        string Name { get; }
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithRootAlias(string name);
        IChatCommand WithAlias(params string[] names);
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(OnCommandDelegate handler);
        IChatCommand BeginSubCommand(string name);
        IChatCommand EndSubCommand();
        IChatCommand IgnoreAdditionalArgs();
        IChatCommand Validate();
    }

    public interface IChatCommandApi
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand Create(string commandName);
        IChatCommand Get(string name);
        IChatCommand GetOrCreate(string name);
    }
}
