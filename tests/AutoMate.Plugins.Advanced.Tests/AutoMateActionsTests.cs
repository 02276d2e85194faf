using AutoMate.Plugins.Runtime;
using Xunit;

namespace AutoMate.Plugins.Advanced.Tests
{
    public class AutoMateActionsTests
    {
        private readonly TaskRunner runner = new TaskRunner();

        [Fact]
        public void WriteToLogWritesOneSystemLineOfEachLevelsSeverity()
        {
            runner.RunOk("<AutoMateActions.WriteToLog Log='a' LoggingLevel='VERBOSE'/>");
            Assert.Contains("[System InfoMessage] a", runner.Service.LogLines);
        }
    }
}
