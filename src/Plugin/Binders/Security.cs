/*
 * Holds the settings of Authenticate and Generate Password.
 */
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Binders.Security
{
    public class AuthenticateBinder : Binder
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public enum PasswordGenerationMode
    {
        CharacterSet,
        Pattern
    }

    public class GeneratePasswordBinder : Binder
    {
        public PasswordGenerationMode PwdGenMode { get; set; }
        /// <summary>
        /// Already an int, unlike the number settings of other binders that are text read through
        /// RFilterInt.
        /// </summary>
        public int Length { get; set; }
        public bool bUpperCase { get; set; }
        public bool bLowerCase { get; set; }
        public bool bDigits { get; set; }
        public bool bSpecial { get; set; }
        public bool bHighAnsi { get; set; }
        public bool bMinus { get; set; }
        public bool bUnderline { get; set; }
        public bool bSpace { get; set; }
        public bool bBrackets { get; set; }
        /// <summary>
        /// None of this binder's settings has an R form, so none passes through RFilter.
        /// </summary>
        public string IncludeCharacters { get; set; }
        public string Pattern { get; set; }
        public bool bPermute { get; set; }
        public bool bExclude { get; set; }
        public string Exclude { get; set; }
        public bool bNoRepeatingCharacters { get; set; }
        public string ResultVariable { get; set; }
    }
}
