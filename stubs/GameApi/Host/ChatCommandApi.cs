// Stand-in for the host game's engine: the command trees of one side and their dispatch.
using Vintagestory.API.Common;

namespace GameApi.Host
{
    public class ChatCommand : IChatCommand
    {
        private readonly ChatCommand parent;
        public Dictionary<string, ChatCommand> Subcommands { get; } = new();
        public List<ICommandArgumentParser> Args { get; } = new();
        public string Name { get; }
        public string Description;
        public string Privilege;
        public OnCommandDelegate Handler;
        private readonly ChatCommandApi api;

        public ChatCommand(ChatCommandApi api, string name, ChatCommand parent = null)
        {
            this.api = api;
            Name = name;
            this.parent = parent;
        }

        public IChatCommand WithDescription(string description) { Description = description; return this; }
        public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
        /// <summary>
        /// Does nothing here; in the game, a command marked this way refuses callers that are not
        /// players.
        /// </summary>
        public IChatCommand RequiresPlayer() => this;
        public IChatCommand WithRootAlias(string name) { api.Commands[name] = this; return this; }
        public IChatCommand WithAlias(params string[] names)
        {
            foreach (string name in names) (parent?.Subcommands ?? api.Commands)[name] = this;
            return this;
        }
        public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { Args.AddRange(parsers); return this; }
        public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
        /// <summary>
        /// Returns unchanged here because leftover words are never checked; otherwise the game
        /// reports them as too many arguments.
        /// </summary>
        public IChatCommand IgnoreAdditionalArgs() => this;
        public IChatCommand Validate() => this;

        public IChatCommand BeginSubCommand(string name)
        {
            if (!Subcommands.TryGetValue(name, out ChatCommand sub)) Subcommands[name] = sub = new ChatCommand(api, name, this);
            return sub;
        }

        public IChatCommand EndSubCommand() => parent;

        /// <summary>Descends into the subcommand the next word names, reads the arguments, then runs the handler.</summary>
        public TextCommandResult Execute(CmdArgs words, Caller caller)
        {
            string next = words.PeekWord();
            if (next != null && Subcommands.TryGetValue(next, out ChatCommand sub))
            {
                words.PopWord();
                return sub.Execute(words, caller);
            }
            // The Privilege from RequiresPrivilege is never checked before the handler runs,
            // unlike the game, which refuses callers without it.
            var args = new TextCommandCallingArgs { Caller = caller, RawArgs = words, Parsers = Args };
            foreach (ICommandArgumentParser parser in Args)
            {
                string error = parser.TryProcess(words);
                if (error != null) return TextCommandResult.Error(error);
            }
            if (Handler == null) return TextCommandResult.Error($"Choose a subcommand: {string.Join(", ", Subcommands.Keys)}");
            return Handler(args);
        }
    }

    public class ChatCommandApi : IChatCommandApi
    {
        public Dictionary<string, ChatCommand> Commands { get; } = new();
        public CommandArgumentParsers Parsers { get; } = new();

        public IChatCommand Create(string commandName) => Commands[commandName] = new ChatCommand(this, commandName);
        public IChatCommand Get(string name) => Commands.GetValueOrDefault(name);
        public IChatCommand GetOrCreate(string name) => Get(name) ?? Create(name);

        /// <summary>Runs a command line (without its leading '/' or '.').</summary>
        public TextCommandResult Execute(string line, Caller caller)
        {
            var words = new CmdArgs(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            string name = words.PopWord();
            if (name == null || !Commands.TryGetValue(name, out ChatCommand command)) return TextCommandResult.Error($"No such command: {name}");
            return command.Execute(words, caller);
        }
    }
}
