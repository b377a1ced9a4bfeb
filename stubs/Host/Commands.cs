/*
 * Stand-in for the game's chat commands (Vintagestory.API.Common): a builder that declares a
 * command with its privileges, arguments, sub-commands and handler, the parsers that read the
 * arguments, and a dispatcher that takes a chat line such as "/subjects friend add Bob", walks
 * down to the sub-command, checks the caller, parses the arguments and runs the handler.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Declares chat commands as a tree through chained builder calls, where BeginSubCommand adds a
    /// child and EndSubCommand returns to its parent, and then runs a chat line through Execute.
    /// Execute strips a leading slash and finds the top command by name, ignoring case. It then
    /// descends through words that name sub-commands, checking the player-only flag and privilege
    /// at each level, so a sub-command cannot loosen a check made by its parent. The reached
    /// command's parsers take the remaining words in order, and the handler reads their values
    /// through the same parser instances, which keep the last parsed values. Any non-empty result
    /// message goes back to a non-null caller as a success or error chat line.
    /// </summary>
    public enum EnumCommandStatus { Success, Error }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public object Data;

        public static TextCommandResult Success(string message = "", object data = null)
            => new() { Status = EnumCommandStatus.Success, StatusMessage = message, Data = data };

        /// <summary>
        /// The errorCode argument is ignored in this stub, unlike the game's TextCommandResult,
        /// which keeps it as the result's ErrorCode.
        /// </summary>
        public static TextCommandResult Error(string message, string errorCode = "")
            => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
    }

    /// <summary>Who runs the command.</summary>
    public class Caller
    {
        public IPlayer Player;
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    /// <summary>The caller and the parsed arguments; args[i] is the i-th argument's value.</summary>
    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public List<ICommandArgumentParser> Parsers = new();

        public object this[int index] => Parsers[index].GetValue();
    }

    /// <summary>The words of a command line not yet read.</summary>
    public class CmdArgs
    {
        string rest;

        public CmdArgs(string text) { rest = (text ?? "").Trim(); }

        public string PeekWord() => rest.Length == 0 ? null : rest.Split(' ', 2)[0];

        public string PopWord()
        {
            var word = PeekWord();
            rest = word == null ? "" : rest[word.Length..].TrimStart();
            return word;
        }

        public string PopAll()
        {
            var all = rest.Length == 0 ? null : rest;
            rest = "";
            return all;
        }
    }

    public partial interface ICommandArgumentParser
    {
        string ArgName { get; }
        bool IsMandatoryArg { get; }
        /// <summary>Reads its value from the words; false when a mandatory one is missing.</summary>
        bool TryProcess(CmdArgs args);
        object GetValue();
    }

    /// <summary>One word, or the rest of the line.</summary>
    public class StringArgParser : ICommandArgumentParser
    {
        readonly bool all;
        string value;

        public StringArgParser(string argName, bool isMandatoryArg, bool all)
        {
            ArgName = argName; IsMandatoryArg = isMandatoryArg; this.all = all;
        }

        public string ArgName { get; }
        public bool IsMandatoryArg { get; }

        public bool TryProcess(CmdArgs args)
        {
            value = all ? args.PopAll() : args.PopWord();
            return value != null || !IsMandatoryArg;
        }

        public object GetValue() => value;
    }

    public class CommandArgumentParsers
    {
        public ICommandArgumentParser Word(string argName) => new StringArgParser(argName, true, false);
        public ICommandArgumentParser OptionalWord(string argName) => new StringArgParser(argName, false, false);
        public ICommandArgumentParser All(string argName) => new StringArgParser(argName, true, true);
        public ICommandArgumentParser OptionalAll(string argName) => new StringArgParser(argName, false, true);
    }

    public partial interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand BeginSubCommand(string name);
        IChatCommand EndSubCommand();
        IChatCommand HandleWith(OnCommandDelegate handler);
    }

    public partial interface IChatCommandApi
    {
        IChatCommand Create(string commandName);
        CommandArgumentParsers Parsers { get; }
    }
}

namespace Vintagestory.StandIn
{
    public class ChatCommand : IChatCommand
    {
        public readonly string Name;
        public readonly ChatCommand Parent;
        public readonly Dictionary<string, ChatCommand> SubCommands = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<ICommandArgumentParser> Args = new();
        public string Description, Privilege;
        public bool PlayerOnly;
        public OnCommandDelegate Handler;

        public ChatCommand(string name, ChatCommand parent) { Name = name; Parent = parent; }

        public IChatCommand WithDescription(string description) { Description = description; return this; }
        public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
        public IChatCommand RequiresPlayer() { PlayerOnly = true; return this; }
        public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { Args.AddRange(parsers); return this; }
        public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
        public IChatCommand EndSubCommand() => Parent;

        public IChatCommand BeginSubCommand(string name)
        {
            var sub = new ChatCommand(name, this);
            SubCommands[name] = sub;
            return sub;
        }
    }

    /// <summary>The declared commands and the dispatcher over them.</summary>
    public class ChatCommands : IChatCommandApi
    {
        public readonly Dictionary<string, ChatCommand> Commands = new(StringComparer.OrdinalIgnoreCase);
        public CommandArgumentParsers Parsers { get; } = new();

        public IChatCommand Create(string commandName)
        {
            var cmd = new ChatCommand(commandName, null);
            Commands[commandName] = cmd;
            return cmd;
        }

        /// <summary>
        /// Runs a chat line: the command, then as many words as name sub-commands, then the
        /// arguments. Each command on the way must allow the caller. The result's message is sent
        /// to the caller as a chat line.
        /// </summary>
        public TextCommandResult Execute(string line, IServerPlayer caller)
        {
            var args = new CmdArgs(line.TrimStart().TrimStart('/'));
            var name = args.PopWord();
            if (name == null || !Commands.TryGetValue(name, out var cmd))
                return Reply(caller, TextCommandResult.Error("Unknown command /" + name, "unknowncommand"));
            while (true)
            {
                if (cmd.PlayerOnly && caller == null) return Reply(caller, TextCommandResult.Error("This command can only be run by a player", "requiresplayer"));
                if (cmd.Privilege != null && caller != null && !caller.HasPrivilege(cmd.Privilege))
                    return Reply(caller, TextCommandResult.Error("You lack the privilege " + cmd.Privilege, "noprivilege"));
                var word = args.PeekWord();
                if (word == null || !cmd.SubCommands.TryGetValue(word, out var sub)) break;
                args.PopWord();
                cmd = sub;
            }
            foreach (var p in cmd.Args)
                if (!p.TryProcess(args)) return Reply(caller, TextCommandResult.Error("Missing argument: " + p.ArgName, "missingarg"));
            if (cmd.Handler == null)
                return Reply(caller, TextCommandResult.Error("Choose a sub-command: " + string.Join(", ", cmd.SubCommands.Keys), "nosubcommand"));
            var result = cmd.Handler(new TextCommandCallingArgs { Caller = new Caller { Player = caller }, Parsers = cmd.Args });
            return Reply(caller, result);
        }

        static TextCommandResult Reply(IServerPlayer caller, TextCommandResult result)
        {
            if (caller != null && !string.IsNullOrEmpty(result?.StatusMessage))
                caller.SendMessage(GlobalConstants.GeneralChatGroup, result.StatusMessage,
                    result.Status == EnumCommandStatus.Success ? EnumChatType.CommandSuccess : EnumChatType.CommandError);
            return result;
        }
    }
}
