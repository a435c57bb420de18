/*
 * The text commands of the pipe. Parse splits a command line into words and builds the message
 * class its first word names (activate, return, entitlements, features, materialize, replicate,
 * config; "features list" gives ListFeaturesCommand), or a plain CommandMessage for any other
 * command; the remaining words are its arguments. CommandResponse is the reply being built: its
 * text is Result, preceded by Title when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Licensing.Ipc.Message
{
    public class CommandMessage
    {
        public string Text { get; private set; }
        public IList<string> Arguments { get; private set; }

        public static CommandMessage Parse(string text)
        {
            var words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var arguments = words.Skip(1).ToList();
            CommandMessage message;
            switch (words.FirstOrDefault()?.ToLowerInvariant())
            {
                case "activate": message = new ActivateCommand(); break;
                case "return": message = new ReturnCommand(); break;
                case "entitlements": message = new EntitlementsCommand(); break;
                case "features":
                    message = string.Equals(arguments.FirstOrDefault(), "list", StringComparison.OrdinalIgnoreCase) ? new ListFeaturesCommand() : new FeaturesCommand();
                    break;
                case "materialize": message = new MaterializeCommand(); break;
                case "replicate": message = new ReplicateCommand(); break;
                case "config": message = new ConfigCommand(); break;
                default: message = new CommandMessage(); break;
            }

            message.Text = text;
            message.Arguments = arguments;
            return message;
        }
    }

    /// <summary>
    /// Arguments: organization id, then an optional license session id.
    /// </summary>
    public abstract class LicenseSessionCommand : CommandMessage
    {
        public string OrgId => Arguments.ElementAtOrDefault(0);
        public string SessionId => Arguments.ElementAtOrDefault(1);
    }

    public class ActivateCommand : LicenseSessionCommand { }

    public class ReturnCommand : LicenseSessionCommand { }

    public class EntitlementsCommand : CommandMessage { }

    public class ListFeaturesCommand : CommandMessage { }

    /// <summary>
    /// Arguments: the entitlement ids to check; none checks every granted one.
    /// </summary>
    public class FeaturesCommand : CommandMessage { }

    public class MaterializeCommand : CommandMessage { }

    public class ReplicateCommand : CommandMessage { }

    public class ConfigCommand : CommandMessage
    {
        public string Key => Arguments.ElementAtOrDefault(0);
    }

    public class CommandResponse
    {
        public string Title { get; set; }
        public string Result { get; set; }

        public override string ToString()
        {
            if (Title == null) return Result;
            return Title + (Result != null && Result.Contains('\n') ? ":\n" : ": ") + Result;
        }
    }
}
