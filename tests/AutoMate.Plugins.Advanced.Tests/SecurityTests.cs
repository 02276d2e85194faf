/*
 * Checks Security.GeneratePassword in its character-set and pattern modes by matching its output
 * against regular expressions, and that Security.Authenticate fails with a clear message where its
 * dialog cannot load while the service keeps running.
 */
using System.Linq;
using System.Text.RegularExpressions;
using AutoMate.Plugins.Advanced.Actions;
using Xunit;

namespace AutoMate.Plugins.Advanced.Tests
{
    public class SecurityTests
    {
        private readonly TaskRunner runner = new TaskRunner();

        private string Password(string settings)
        {
            return (string)runner.RunOk($"<Security.GeneratePassword ResultVariable='P' {settings}/>").Variables.Get("P");
        }

        [Fact]
        public void GeneratePasswordDrawsFromTheChosenClassesLessTheExcludedCharacters()
        {
            Assert.Matches("^[A-HJ-NP-Z6-9]{40}$", Password("PwdGenMode='CharacterSet' Length='40' bUpperCase='true' bDigits='true' Exclude='2345' bExclude='true'"));

            string distinct = Password("PwdGenMode='CharacterSet' Length='10' bDigits='true' bNoRepeatingCharacters='true'");
            // Ten digits with no repeats must use each of 0 to 9 once.
            Assert.Equal("0123456789", string.Concat(distinct.OrderBy(c => c)));
        }

        [Fact]
        public void GeneratePasswordFollowsAPattern()
        {
            // In a pattern u gives an upper-case letter, d a digit, a backslash makes the next
            // character literal, and c draws from IncludeCharacters.
            Assert.Matches(@"^[A-Z]{3}-\d{3}x[abc]$", Password(@"PwdGenMode='Pattern' Pattern='uuu-ddd\xc' IncludeCharacters='abc'"));

            string permuted = Password("PwdGenMode='Pattern' Pattern='uuuddd' bPermute='true'");
            // Permuting moves characters but keeps three of each kind.
            Assert.Equal(3, Regex.Matches(permuted, "[A-Z]").Count);
            Assert.Equal(3, Regex.Matches(permuted, @"\d").Count);
        }

        [Fact]
        public void GeneratePasswordWithNothingToDrawFromFails()
        {
            // No class chosen, and a length of zero, both fail.
            runner.RunFails("<Security.GeneratePassword ResultVariable='P' PwdGenMode='CharacterSet' Length='8'/>", AdvancedErrors.SecurityGeneratePasswordFailed);
            runner.RunFails("<Security.GeneratePassword ResultVariable='P' PwdGenMode='CharacterSet' Length='0' bDigits='true'/>", AdvancedErrors.SecurityGeneratePasswordFailed);
        }

        [Fact]
        public void AuthenticateFailsClearlyWhereItsDialogCannotLoadAndTheServiceGoesOn()
        {
            var task = runner.Run("<Security.Authenticate UserName='someone'/>");

            Assert.StartsWith("The runtime of step Security.Authenticate can't be loaded here", task.Error.Message);
            // A later task still runs.
            runner.RunOk("<AutoMateActions.WriteToLog Log='still running' LoggingLevel='VERBOSE'/>");
        }
    }
}
