/*
 * Runs short step scripts through a TaskRunner and checks the lines its Service logs: WriteToLog
 * turns each logging level into a system message kind, and ShutdownAutoMate halts the service so
 * later steps add nothing.
 */
using System.Linq;
using Xunit;

namespace AutoMate.Plugins.Advanced.Tests
{
    public class AutoMateActionsTests
    {
        private readonly TaskRunner runner = new TaskRunner();

        [Fact]
        public void WriteToLogWritesOneSystemLineOfEachLevelsSeverity()
        {
            // JsonDeserialize fills structure V so %V.who% expands to Ada, and the last step shows
            // a doubled percent sign writing one literal percent.
            runner.RunOk(@"<Type.JsonDeserialize JsonString='{""who"":""Ada""}' ResultStructure='V'/>
                <AutoMateActions.WriteToLog Log='%V.who% verbose' LoggingLevel='VERBOSE'/>
                <AutoMateActions.WriteToLog Log='%V.who% info' LoggingLevel='INFORMATIONAL'/>
                <AutoMateActions.WriteToLog Log='%V.who% error' LoggingLevel='ERROR'/>
                <AutoMateActions.WriteToLog Log='%V.who% emergency' LoggingLevel='EMERGENCY'/>
                <AutoMateActions.WriteToLog Log='100%% done' LoggingLevel='VERBOSE'/>");

            // VERBOSE and INFORMATIONAL both give InfoMessage, ERROR gives ErrorMessage and
            // EMERGENCY gives CriticalMessage.
            Assert.Equal(new[] { "[System InfoMessage] Ada verbose", "[System InfoMessage] Ada info", "[System ErrorMessage] Ada error", "[System CriticalMessage] Ada emergency", "[System InfoMessage] 100% done" },
                runner.Service.LogLines.Where(l => l.StartsWith("[System")));
        }

        [Fact]
        public void ShutdownAutoMateStopsTheTaskService()
        {
            var task = runner.RunOk(@"<AutoMateActions.ShutdownAutoMate EndTasks='true'/>
                <AutoMateActions.WriteToLog Log='after' LoggingLevel='ERROR'/>");

            Assert.True(runner.Service.IsShutDown);
            Assert.Contains("Shutting down the task service.", runner.Service.LogLines);
            // The step after the shutdown must not have logged.
            Assert.DoesNotContain("[System ErrorMessage] after", runner.Service.LogLines);
        }
    }
}
