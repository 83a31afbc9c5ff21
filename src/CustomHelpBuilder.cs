/*
 * Customizes System.CommandLine help output for this tool's commands. The title of the options
 * section depends on whether help is shown for the root command or for a subcommand. The usage
 * section is replaced with one fixed synopsis line for each known command name. Usage lines go
 * straight to Console.Out through private padding helpers that follow the base builder's current
 * indentation, and every other section is left to the base class.
 */
using System;
using System.CommandLine.Help;
using System.CommandLine;
using System.CommandLine.IO;

namespace pdrcmd
{
    /// <summary>
    /// Installed through UseHelpBuilder in the argument parser, whose factory builds one from the
    /// invocation context's console.
    /// </summary>
    class CustomHelpBuilder : HelpBuilder
    {
        private readonly string _theTextToAdd;

        public CustomHelpBuilder(IConsole console, string theTextToAdd) : base(console)
        {
            _theTextToAdd = theTextToAdd;
        }

        /// <summary>
        /// This override and the others through SplitText, apart from AddOptions and AddUsage, only
        /// forward to the base implementation.
        /// </summary>
        public override void Write(ICommand command)
        {
            base.Write(command);
        }

        protected override void AddAdditionalArguments(ICommand command)
        {
            base.AddAdditionalArguments(command);
        }

        protected override void AddArguments(ICommand command)
        {
            base.AddArguments(command);
        }

        protected override void AddOptions(ICommand command)
        {
            // The name is lowered first, so the match is case-insensitive. For the root command,
            // the options listed are the ones defined on the root.
            if (String.Compare(command.Name.ToLower(), "pdrcmd") == 0)
            {
                // Both branches assign the title, so a value set while rendering one command never
                // carries over into help for another.
                DefaultHelpText.Options.Title = "Global options:";
            }
            else
            {
                DefaultHelpText.Options.Title = "Options:";
            }

            // The title has to be set before this call, because the base call renders it as the
            // section heading.
            base.AddOptions(command);
        }

        protected override void AddSubcommands(ICommand command)
        {
            base.AddSubcommands(command);
        }

        protected override void AddSynopsis(ICommand command)
        {
            base.AddSynopsis(command);
        }

        /// <summary>
        /// Replaces the base usage section entirely: each known command name gets one hard-coded
        /// synopsis under the usage title, and any other name produces no usage section at all.
        /// </summary>
        protected override void AddUsage(ICommand command)
        {
            if (String.Compare(command.Name.ToLower(), "pdrcmd") == 0)
            {
                AppendLine(DefaultHelpText.Usage.Title);
                // Indent raises CurrentIndentation so that AppendLine pads the synopsis, and
                // Outdent restores it before the next section.
                Indent();
                AppendLine("pdrcmd [global options] [command] [options]");
                Outdent();
                // Writes a blank line that separates the usage block from the sections that
                // follow.
                StandardStreamWriter.WriteLine(Console.Out);
            }
            else if (String.Compare(command.Name.ToLower(), "show") == 0)
            {
                AppendLine(DefaultHelpText.Usage.Title);
                Indent();
                AppendLine("pdrcmd [global options] show [options]");
                Outdent();
                StandardStreamWriter.WriteLine(Console.Out);
            }
            else if (String.Compare(command.Name.ToLower(), "copy") == 0)
            {
                AppendLine(DefaultHelpText.Usage.Title);
                Indent();
                AppendLine("pdrcmd [global options] copy");
                Outdent();
                StandardStreamWriter.WriteLine(Console.Out);
            }
            else if (String.Compare(command.Name.ToLower(), "retry") == 0)
            {
                AppendLine(DefaultHelpText.Usage.Title);
                Indent();
                AppendLine("pdrcmd [global options] retry");
                Outdent();
                StandardStreamWriter.WriteLine(Console.Out);
            }
            else if (String.Compare(command.Name.ToLower(), "protocol") == 0)
            {
                AppendLine(DefaultHelpText.Usage.Title);
                Indent();
                AppendLine("pdrcmd [global options] protocol [options]");
                Outdent();
                StandardStreamWriter.WriteLine(Console.Out);
            }
            else if (String.Compare(command.Name.ToLower(), "remove") == 0)
            {
                AppendLine(DefaultHelpText.Usage.Title);
                Indent();
                AppendLine("pdrcmd [global options] remove");
                Outdent();
                StandardStreamWriter.WriteLine(Console.Out);
            }
            else if (String.Compare(command.Name.ToLower(), "verify") == 0)
            {
                AppendLine(DefaultHelpText.Usage.Title);
                Indent();
                AppendLine("pdrcmd [global options] verify");
                Outdent();
                StandardStreamWriter.WriteLine(Console.Out);
            }
            else if (String.Compare(command.Name.ToLower(), "replicate") == 0)
            {
                AppendLine(DefaultHelpText.Usage.Title);
                Indent();
                AppendLine("pdrcmd [global options] replicate");
                Outdent();
                StandardStreamWriter.WriteLine(Console.Out);
            }
        }

        protected override string ArgumentDescriptor(IArgument argument)
        {
            return base.ArgumentDescriptor(argument);
        }

        protected override System.Collections.Generic.IReadOnlyList<string> SplitText(string text, int maxLength)
        {
            return base.SplitText(text, maxLength);
        }

        private void AppendPadding(int? offset = null)
        {
            // A null offset falls back to the indentation level kept by Indent and Outdent; an
            // explicit offset overrides it.
            string pad = GetPadding(offset ?? CurrentIndentation);
            Console.Out.Write(pad);
        }

        private void AppendLine(string text, int? offset = null)
        {
            AppendPadding(offset);
            // Null text prints as an empty padded line instead of failing.
            Console.Out.WriteLine(text ?? "");
        }
    }
}
