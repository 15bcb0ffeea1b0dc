using System.Reflection;
using BeltaBex.Common.Configs;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace BeltaBex.Common.Configs;

/// <summary>
/// Builds chat subcommands from properties of a config type marked with ConfigCommandAttribute, so
/// each tagged property can be read or set by name.
/// </summary>
public static class ConfigCommands
{
    public static void Register<T>(IChatCommandApi chatApi, string commandName, string langDomain, bool serverSide, Func<T> getInstance, Action<bool> saveConfig)
    {
        Register(chatApi.Create(commandName), chatApi, langDomain, serverSide, getInstance, saveConfig);
    }
    public static void Register<T>(IChatCommand builder, IChatCommandApi chatApi, string langDomain, bool serverSide, Func<T> getInstance, Action<bool> saveConfig)
    {
        // Server-side settings need the controlserver privilege; client-side ones stay open to the
        // local player.
        if (serverSide)
        {
            builder = builder.RequiresPrivilege(Privilege.controlserver);
        }

        var parsers = chatApi.Parsers;
        var props = typeof(T).GetProperties();
        foreach (var prop in props)
        {
            var config = prop.GetCustomAttribute<ConfigCommandAttribute>();
            // Properties without the attribute, or tagged for the other side, are skipped, so
            // client and server each register only their own settings.
            if (config == null || config.ServerSide != serverSide)
                continue;

            var name = prop.Name;
            var descKey = $"{langDomain}:config-desc-{name}";

            OnCommandDelegate? handler;
            ICommandArgumentParser argParser;
            // Only int, float, bool and string get a subcommand; any other property type falls
            // through to continue and is never exposed.
            if (prop.PropertyType == typeof(int))
            {
                // Min and Max are doubles on the attribute and are truncated to int here, so a
                // bound like 0.5 becomes 0.
                argParser = parsers.OptionalIntRange("value", (int)config.Min, (int)config.Max, 0);
                handler = args => HandleOptional(
                    args,
                    name,
                    descKey,
                    () => $"{prop.GetValue(getInstance())}",
                    () => {
                        prop.SetValue(getInstance(), (int)args.Parsers[0].GetValue());
                        saveConfig(serverSide);
                    },
                    () => args.Parsers[0].GetValue() is int);
            }
            else if (prop.PropertyType == typeof(float))
            {
                // Float arguments go through the local helper, which builds the parser with the
                // optional flag set.
                argParser = ParserExtensions.OptionalFloatRange("value", (float)config.Min, (float)config.Max);
                handler = args => HandleOptional(
                    args,
                    name,
                    descKey,
                    () => $"{prop.GetValue(getInstance()):G}",
                    () => {
                        prop.SetValue(getInstance(), (float)args.Parsers[0].GetValue());
                        saveConfig(serverSide);
                    },
                    () => args.Parsers[0].GetValue() is float);
            }
            else if (prop.PropertyType == typeof(bool))
            {
                argParser = parsers.OptionalBool("value", "on");
                handler = args => HandleOptional(
                    args,
                    name,
                    descKey,
                    () => $"{prop.GetValue(getInstance())}",
                    () => {
                        prop.SetValue(getInstance(), (bool)args.Parsers[0].GetValue());
                        saveConfig(serverSide);
                    },
                    () => args.Parsers[0].GetValue() is bool);
            }
            else if (prop.PropertyType == typeof(string))
            {
                // With no AllowedValues the attribute's list is empty, and what the word parser
                // then accepts is up to the API.
                argParser = parsers.OptionalWordRange("value", config.AllowedValues);
                handler = args => HandleOptional(
                    args,
                    name,
                    descKey,
                    () => $"{prop.GetValue(getInstance())}",
                    () => {
                        prop.SetValue(getInstance(), (string)args.Parsers[0].GetValue());
                        saveConfig(serverSide);
                    },
                    () => args.Parsers[0].GetValue() is string);
            }
            else
                continue;

            // The subcommand takes the property name as it stands, so renaming a property changes
            // the chat command.
            builder.BeginSubCommand(name)
                .WithDescription(Lang.Get(descKey))
                .WithArgs(argParser)
                .HandleWith(handler)
                .EndSubCommand();
        }
    }

    /// <summary>
    /// A missing argument prints the description and current value; a present one is type-checked,
    /// applied and saved.
    /// </summary>
    private static TextCommandResult HandleOptional(
        TextCommandCallingArgs args,
        string name,
        string descKey,
        Func<string> formatValue,
        Action applyAndSave,
        Func<bool> canParse)
    {
        if (args.Parsers[0].IsMissing)
        {
            return TextCommandResult.Success($"{Lang.Get(descKey)}\n{name}={formatValue()}");
        }
        // Guards the casts in applyAndSave, which would throw if the parser returned a value of
        // another type.
        if (!canParse())
        {
            return TextCommandResult.Error("Couldn't parse.");
        }

        applyAndSave();
        return TextCommandResult.Success($"{name}={formatValue()}");
    }
}
