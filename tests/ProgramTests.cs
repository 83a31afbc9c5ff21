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
                Assert.Matches("\n  " + strCommand + " +[A-Z]", strRoot);
            }
            Assert.Contains("pdrcmd [global options] copy", strCopy);
            Assert.DoesNotContain("Global options:", strCopy);
        }

        [Fact]
        public void ProtocolWithoutFileIsNotRun()
        {
            Assert.Equal(OperationType.UNKNOWN, Program.ArgumentParser(["--task", "1", "protocol"]).OperationType);
            Assert.Equal(OperationType.PROTOCOL, Program.ArgumentParser(["--task", "1", "protocol", "--file", "p.txt"]).OperationType);
        }
    }
}
