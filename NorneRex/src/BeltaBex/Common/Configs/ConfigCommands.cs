/*
 * Builds chat subcommands from config properties by reflection: each int, float, bool or string
 * property whose attribute side matches becomes a subcommand that takes one optional value. The
 * generated handlers share HandleOptional. With no value given, it shows the description and the
 * current value. With a value, it sets the property on the object returned by getInstance and
 * calls saveConfig with the side flag.
 */
using System.Reflection;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace BeltaBex.Common.Configs;

public static class ConfigCommands
{
    /// <summary>
    /// Creates the root command under commandName and passes it to the builder overload; nothing is
    /// returned to the caller.
    /// </summary>
    public static void Register<T>(
        IChatCommandApi chatApi,
        string commandName,
        string langDomain,
        bool serverSide,
        Func<T> getInstance,
        Action<bool> saveConfig)
    {
        var builder = chatApi.Create(commandName);
        Register(builder, chatApi, langDomain, serverSide, getInstance, saveConfig);
    }
    
    public static void Register<T>(
        IChatCommand builder,
        IChatCommandApi chatApi,
        string langDomain,
        bool serverSide,
        Func<T> getInstance,
        Action<bool> saveConfig)
    {
        // Only server-side registrations put the controlserver privilege requirement on the
        // command.
        if (serverSide)
        {
            builder = builder.RequiresPrivilege(Privilege.controlserver);
        }

        var parsers = chatApi.Parsers;

        foreach (var prop in typeof(T).GetProperties())
        {
            var attr = prop.GetCustomAttribute<ConfigCommandAttribute>();
            // Properties without the attribute, or marked for the other side, are skipped, so
            // client and server registrations each expose only their own settings.
            if (attr == null || attr.ServerSide != serverSide) continue;

            // The key joins domain and property name, e.g. domain mymod and property Radius give
            // mymod:config-desc-Radius; the same key feeds the help text and the reply.
            string name = prop.Name, descKey = langDomain + ":config-desc-" + name;

            ICommandArgumentParser arg;
            OnCommandDelegate handler;
            // Any other property type, double included, falls to the final else and gets no
            // subcommand.
            if (prop.PropertyType == typeof(int))
            {
                // Min and Max are doubles truncated to int here, so a Min of 2.9 becomes a lower
                // bound of 2.
                arg = parsers.OptionalIntRange("value", (int)attr.Min, (int)attr.Max);
                // Each closure calls getInstance() on every use rather than caching it, so a
                // replaced config object is still the one read and written.
                handler = args => HandleOptional(args, name, descKey,
                    () => $"{prop.GetValue(getInstance())}",
                    () =>
                    {
                        prop.SetValue(getInstance(), (int)args.Parsers[0].GetValue()!);
                        saveConfig(serverSide);
                    },
                    () => args.Parsers[0].GetValue() is int);
            }
            else if (prop.PropertyType == typeof(float))
            {
                // Float bounds are the attribute's doubles narrowed to float, and the parser comes
                // from the local extension rather than the API parser set.
                arg = ParserExtensions.OptionalFloatRange("value", (float)attr.Min, (float)attr.Max);
                // The G format prints the general form, e.g. 0.5 rather than a fixed number of
                // decimals.
                handler = args => HandleOptional(args, name, descKey,
                    () => $"{(float)prop.GetValue(getInstance())!:G}",
                    () =>
                    {
                        prop.SetValue(getInstance(), (float)args.Parsers[0].GetValue()!);
                        saveConfig(serverSide);
                    },
                    () => args.Parsers[0].GetValue() is float);
            }
            else if (prop.PropertyType == typeof(bool))
            {
                arg = parsers.OptionalBool("value");
                handler = args => HandleOptional(args, name, descKey,
                    () => $"{prop.GetValue(getInstance())}",
                    () =>
                    {
                        prop.SetValue(getInstance(), (bool)args.Parsers[0].GetValue()!);
                        saveConfig(serverSide);
                    },
                    () => args.Parsers[0].GetValue() is bool);
            }
            else if (prop.PropertyType == typeof(string))
            {
                // Strings are limited to AllowedValues, whose attribute default is an empty array.
                arg = parsers.OptionalWordRange("value", attr.AllowedValues);
                handler = args => HandleOptional(args, name, descKey,
                    () => $"{prop.GetValue(getInstance())}",
                    () =>
                    {
                        prop.SetValue(getInstance(), (string)args.Parsers[0].GetValue()!);
                        saveConfig(serverSide);
                    },
                    () => args.Parsers[0].GetValue() is string);
            }
            else
                continue;

            // Each accepted property becomes a subcommand named exactly after the property, with
            // its description looked up when the command is registered.
            builder
                .BeginSubCommand(name)
                    .WithDescription(Lang.Get(descKey))
                    .WithArgs(arg)
                    .HandleWith(handler)
                .EndSubCommand();
        }
    }

    /// <summary>
    /// The three lambdas let each type supply its own formatting, conversion and type check, while
    /// the reply logic stays in one place.
    /// </summary>
    static TextCommandResult HandleOptional(
        TextCommandCallingArgs args,
        string name,
        string descKey,
        Func<string> formatValue,
        Action applyAndSave,
        Func<bool> canParse)
    {
        // When no value is given, the reply is the description plus the current value, e.g. a
        // Radius of 5 shows the description line and then Radius=5, and nothing is saved.
        if (args.Parsers[0].IsMissing)
        {
            return TextCommandResult.Success($"{Lang.Get(descKey)}\n{name}={formatValue()}");
        }

        // A value of the wrong runtime type returns an error before anything is written or saved.
        if (!canParse())
        {
            return TextCommandResult.Error("Couldn't parse.", "");
        }

        // The reply formats the value after it is set, so it shows what the property now holds.
        applyAndSave();
        return TextCommandResult.Success($"{name}={formatValue()}");
    }
}
