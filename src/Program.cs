/*
 * Entry point of the command-line tool. It prints a version banner, parses the arguments into a
 * ConsoleParameters object, checks the license unless only showing tasks, and then runs a FileSync
 * with those parameters. Parsing works by letting each subcommand's handler copy its bound values
 * into one shared parameters instance, which is returned after the command line has been invoked.
 * The parameters and the FileSync live in static fields so the Ctrl+C handler can stop a running
 * operation and decide whether the process may end.
 */
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.IO;
using System.Reflection;

namespace pdrcmd
{
    class Program
    {
        /// <summary>
        /// Time of the last Ctrl+C that was held back. Its initial value lies after any current
        /// time, so the first press always takes the held-back path.
        /// </summary>
        static DateTime lastCancelRequestedTime = new DateTime(9999, 12, 31);
        /// <summary>
        /// Seconds after a held-back Ctrl+C during which a second press is let through to end the
        /// process.
        /// </summary>
        static int CANCEL_TIMEOUT = 60;

        static FileSync fileSync;
        static ConsoleParameters consoleParameters;

        static void Main(string[] args)
        {
            // Registered first, so a press during parsing or licensing is seen too; while fileSync
            // is still null, the handler lets the process end.
            Console.CancelKeyPress += new ConsoleCancelEventHandler(Console_CancelKeyPress);

            // A failure reading the entry assembly's version only skips the version line, and
            // startup continues.
            try
            {
                Console.WriteLine("Acme Data Replicator - v" + Assembly.GetEntryAssembly().GetName().Version.ToString());
            }
            catch (Exception)
            {
                // Nothing to do here.
            }
            Console.WriteLine("(c) Acme Corp. 1994-2021. All rights reserved.");

            Utility utility = new Utility();

            consoleParameters = ArgumentParser(args);

            LicenseManager licenseManager = new LicenseManager();
            ulong licenseResult = 0;

            // The license check is skipped for SHOW, so licenseResult stays 0 and is still stored
            // in MaxDataVolumeTByte. When the check fails for any other operation, nothing runs
            // and Main returns.
            if (consoleParameters.OperationType == OperationType.SHOW || licenseManager.VerifyLicense(out licenseResult))
            { 

                try
                {
                    consoleParameters.MaxDataVolumeTByte = licenseResult;

                    fileSync = new FileSync(consoleParameters);

                    fileSync.Execute();
                }
                catch (Exception error)
                {
                    // Any exception from constructing or executing the sync is reduced to its
                    // message on the console.
                    Console.WriteLine(error.Message);
                }
            }
        }

        /// <summary>
        /// Builds the command tree, runs it against args, and returns the parameters filled in by
        /// whichever subcommand handler ran. If help is requested, parsing fails or no subcommand
        /// handler runs, the returned object keeps its constructor defaults.
        /// </summary>
        internal static ConsoleParameters ArgumentParser(string[] args)
        {
            ConsoleParameters parameters = new ConsoleParameters();

            // config, task and alias are added to the root command below. Handlers receive their
            // values through CommandHandler.Create, which binds lambda parameters to options by
            // matching names.
            var config = new Option("--config")
            {
                Description = "Provide config file path",
                Argument = new Argument<string>("config file name"),
            };

            var task = new Option("--task")
            {
                Description = "Provide task id",
                Argument = new Argument<string>("task ID"),
            };

            var alias = new Option("--alias")
            {
                Description = "Provide task alias",
                Argument = new Argument<string>("task alias"),
            };

            var show = new Command("show", "Show configured tasks")
            {
                new Option("--all") // Show all the task configured
            };

            var copy = new Command("copy", "Scan source tree and copy new files");

            var retry = new Command("retry", "Retry failed files and directories");

            var removeTask = new Command("remove", "Remove the specified task from database");

            var verify = new Command("verify", "Verify source tree with target")
            {
                new Option("--update")
            };

            var replicate = new Command("replicate", "Replicate source tree with target and keep updating");

            // The protocol type defaults to ALL when --type is not given, while --file is required
            // for the protocol command.
            Argument<ProtocolType> arg = new Argument<ProtocolType>();
            arg.SetDefaultValue(ProtocolType.ALL);
            Option<FileInfo> fileInfoOption = new Option<FileInfo>("--file");
            fileInfoOption.IsRequired = true;

            /* start of protocol */
            var protocol = new Command("protocol", "Create protocol for copied files of selected task")
            {
                new Option("--type")
                {
                    Argument = arg
                },
                fileInfoOption
            };
            /* end of protocol */


            copy.Handler = CommandHandler.Create<string, int, string>((config, task, alias) =>
            {
                // Each handler only records the operation and the bound values in the shared
                // parameters object; the work itself runs later in Main.
                parameters.OperationType = OperationType.COPY;
                parameters.TaskID = task;
                parameters.TaskName = alias;
                parameters.ConfigFilePath = config;
            });

            show.Handler = CommandHandler.Create<string, int, bool, string>((config, task, all, alias) =>
            {
                parameters.OperationType = OperationType.SHOW;
                parameters.TaskID = task;
                parameters.TaskName = alias;
                parameters.ConfigFilePath = config;
                parameters.ShowAllTasks = all;
            });


            retry.Handler = CommandHandler.Create<string, int, string>((config, task, alias) =>
            {
                parameters.OperationType = OperationType.RETRY;
                parameters.TaskID = task;
                parameters.TaskName = alias;
                parameters.ConfigFilePath = config;
            });

            protocol.Handler = CommandHandler.Create<string, int, ProtocolType, FileInfo, string>((config, task, type, file, alias) =>
            {
                parameters.OperationType = OperationType.PROTOCOL;
                parameters.TaskID = task;
                parameters.TaskName = alias;
                parameters.ConfigFilePath = config;
                parameters.ProtocolType = type;
                // FileInfo.ToString yields the path it was created from, so the --file text is
                // stored as given.
                parameters.ProtocolFilePath = file.ToString();
            });

            removeTask.Handler = CommandHandler.Create<string, int, string>((config, task, alias) =>
            {
                parameters.OperationType = OperationType.REMOVE;
                parameters.TaskID = task;
                parameters.TaskName = alias;
                parameters.ConfigFilePath = config;
            });

            verify.Handler = CommandHandler.Create<string, int, string, bool>((config, task, alias, update) =>
            {
                parameters.OperationType = OperationType.VERIFY;
                parameters.TaskID = task;
                parameters.TaskName = alias;
                parameters.ConfigFilePath = config;
                // --update is a flag, so update is true only when it appears on the command line.
                parameters.UpdateDatabase = update;
            });

            replicate.Handler = CommandHandler.Create<string, int, string>((config, task, alias) =>
            {
                parameters.OperationType = OperationType.REPLICATE;
                parameters.TaskID = task;
                parameters.TaskName = alias;
                parameters.ConfigFilePath = config;
            });

            // The root command gets no handler of its own, so only the subcommands write into
            // parameters.
            var rootCommand = new RootCommand("")
            {
                config,
                task,
                alias,
                show,
                copy,
                retry,
                verify,
                protocol,
                removeTask,
                replicate
            };

            // Adds the standard help, directives, suggestions, typo correction, error reporting
            // and exception handling, and swaps in CustomHelpBuilder for help text. Wait blocks
            // until the chosen handler has finished, so parameters is complete when it is
            // returned.
            new CommandLineBuilder(rootCommand)
        .UseHelp()
        .UseParseDirective()
        .UseDebugDirective()
        .UseSuggestDirective()
        .RegisterWithDotnetSuggest()
        .UseTypoCorrections()
        .UseParseErrorReporting()
        .UseExceptionHandler()
        .CancelOnProcessTermination()
        .UseHelpBuilder(context =>
        {
            return new CustomHelpBuilder(context.Console, "");
        })
        .Build()
        .InvokeAsync(args).Wait();

            return parameters;
        }

        /// <summary>
        /// Only copy, retry, verify and replicate, and only once fileSync exists, get the two-step
        /// shutdown. In every other case Ctrl+C ends the process at once.
        /// </summary>
        private static void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            if (fileSync != null && (consoleParameters.OperationType == OperationType.COPY ||
                consoleParameters.OperationType == OperationType.RETRY ||
                consoleParameters.OperationType == OperationType.VERIFY ||
                consoleParameters.OperationType == OperationType.REPLICATE))
            {
                // Stop is requested on every press, including the press that then ends the
                // process.
                fileSync.Stop();

                // A press counts as the second one only within CANCEL_TIMEOUT seconds of the
                // held-back press. Example: a first press at t stores t; a press at t+10 falls in
                // [t, t+60) and ends the process, while a press at t+70 is treated as a new first
                // press and is held back again.
                if (lastCancelRequestedTime <= DateTime.Now && DateTime.Now < lastCancelRequestedTime.AddSeconds(CANCEL_TIMEOUT))
                {
                    e.Cancel = false;
                }
                else
                {
                    lastCancelRequestedTime = DateTime.Now;
                    Console.WriteLine("\rShutting down. Press Ctrl+C again NOW to kill process immediately.");
                    // Setting Cancel to true keeps the process alive so the sync can wind down
                    // after Stop.
                    e.Cancel = true;
                }
            }
            else e.Cancel = false;
        }
    }
}
