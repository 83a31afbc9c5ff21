/*
 * Checks how Program handles the command line: the help text of the built program, how
 * ArgumentParser turns arguments into an operation, and how the private Ctrl+C handler chooses
 * between a graceful stop and ending the process. The handler and Program's private static fields
 * are reached through reflection, and the state is reset afterwards.
 */
using System;
using System.Reflection;
using Xunit;

namespace pdrcmd.Tests
{
    /// <summary>
    /// The command line as the built program reads it
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void HelpListsGlobalOptionsAndCommands()
        {
            string strRoot = Workspace.Launch("--help");
            string strCopy = Workspace.Launch("copy", "--help");

            Assert.Contains("pdrcmd [global options] [command] [options]", strRoot);
            Assert.Contains("Global options:", strRoot);
            foreach (string strCommand in new[] { "show", "copy", "retry", "verify", "protocol", "remove", "replicate" })
            {
                // Each command sits on its own line, indented two spaces and followed by spaces
                // and a description that begins with a capital letter.
                Assert.Matches("\n  " + strCommand + " +[A-Z]", strRoot);
            }
            Assert.Contains("pdrcmd [global options] copy", strCopy);
            Assert.DoesNotContain("Global options:", strCopy);
        }

        [Fact]
        public void ProtocolWithoutFileIsNotRun()
        {
            // Without --file the parser returns UNKNOWN, so no protocol runs.
            Assert.Equal(OperationType.UNKNOWN, Program.ArgumentParser(["--task", "1", "protocol"]).OperationType);
            Assert.Equal(OperationType.PROTOCOL, Program.ArgumentParser(["--task", "1", "protocol", "--file", "p.txt"]).OperationType);
        }

        /// <summary>
        /// Presses Ctrl+C once through Program's handler and tells whether the process goes on
        /// </summary>
        private static bool PressCtrlC()
        {
            // ConsoleCancelEventArgs has no public constructor, so reflection builds one for a
            // Ctrl+C press.
            ConsoleCancelEventArgs e = (ConsoleCancelEventArgs)Activator.CreateInstance(typeof(ConsoleCancelEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, [ConsoleSpecialKey.ControlC], null);
            typeof(Program).GetMethod("Console_CancelKeyPress", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [null, e]);
            // Cancel set to true means the process stays alive.
            return e.Cancel;
        }

        [Fact]
        public void CtrlCShutsDownGracefullyThenKillsOnlyWhenPressedAgainSoon()
        {
            using Workspace ws = new Workspace();
            ws.WriteConfig(new { SourceType = "filesystem", SourcePath = ws.Source, TargetType = "s3", TargetPath = "" });
            FieldInfo lastCancel = typeof(Program).GetField("lastCancelRequestedTime", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo fileSync = typeof(Program).GetField("fileSync", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo parameters = typeof(Program).GetField("consoleParameters", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // before the job has started, as during the parsing or the licence check, Ctrl+C ends the process
                Assert.False(PressCtrlC());
                // With parameters parsed but no FileSync yet, the handler still lets the process
                // end.
                parameters.SetValue(null, Program.ArgumentParser(["--config", ws.Config, "copy"]));
                Assert.False(PressCtrlC());

                fileSync.SetValue(null, new FileSync((ConsoleParameters)parameters.GetValue(null)));
                // Once a job exists, the first press is handled gracefully, and a second press
                // right away ends the process.
                Assert.True(PressCtrlC());
                Assert.False(PressCtrlC());
                // Moving the last press 61 seconds into the past makes the next press count as a
                // first press again.
                lastCancel.SetValue(null, DateTime.Now.AddSeconds(-61));
                Assert.True(PressCtrlC());
            }
            finally
            {
                // The static fields are reset so later tests start with no job and no parsed
                // parameters.
                lastCancel.SetValue(null, new DateTime(9999, 12, 31));
                fileSync.SetValue(null, null);
                parameters.SetValue(null, null);
            }
        }
    }
}
