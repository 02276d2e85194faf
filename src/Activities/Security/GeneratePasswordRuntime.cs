using AutoMate.Plugins.Advanced.Actions;
using AutoMate.Plugins.Advanced.Activities.Security;
using AutoMate.Plugins.Advanced.Binders.Security;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.Advanced;
using System;
using System.Security;
using System.Text.RegularExpressions;

namespace AutoMate.Plugins.Advanced.Runtime.Activities.Security
{
    /// <summary>
    /// Define how the Generate Password runtime executes
    /// </summary>
    [ActivityRuntime(Executes = typeof(GeneratePasswordActivity))]
    public class GeneratePasswordRuntime : ActivityRuntime
    {
        /// <summary>
        /// Generate Password
        /// </summary>
        /// <param name="args"></param>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            GeneratePasswordBinder binder = args.Binder as GeneratePasswordBinder;
            PasswordGenerationMode mode = binder.PwdGenMode;

            var profile = new KeePassLib.Cryptography.PasswordGenerator.PwProfile();

            if (mode == PasswordGenerationMode.Pattern)
                profile.GeneratorType = KeePassLib.Cryptography.PasswordGenerator.PasswordGeneratorType.Pattern;
            else
                profile.GeneratorType = KeePassLib.Cryptography.PasswordGenerator.PasswordGeneratorType.CharSet;

            // Convert.ToUInt32 throws on a negative length, and that throw happens before the try
            // block, so it is not wrapped as a generation failure.
            profile.Length = System.Convert.ToUInt32(binder.Length);
            profile.CharSet = new KeePassLib.Cryptography.PasswordGenerator.PwCharSet();

            if (binder.bUpperCase)
                profile.CharSet.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ");

            if (binder.bLowerCase)
                profile.CharSet.Add("abcdefghijklmnopqrstuvwxyz");

            if (binder.bDigits)
                profile.CharSet.Add("0123456789");

            if (binder.bSpecial)
                profile.CharSet.Add(profile.CharSet.SpecialChars);

            if (binder.bHighAnsi)
                profile.CharSet.Add(profile.CharSet.HighAnsiChars);

            if (binder.bMinus)
                profile.CharSet.Add('-');

            if (binder.bUnderline)
                profile.CharSet.Add('_');

            if (binder.bSpace)
                profile.CharSet.Add(' ');

            if (binder.bBrackets)
                profile.CharSet.Add("[]{}()<>");

            // Extra characters are always added, even in pattern mode, so a pattern that draws
            // from the custom set can use them.
            profile.CharSet.Add(binder.IncludeCharacters);

            // Pattern and permute settings are only set in pattern mode; in character-set mode
            // only the set and length apply.
            if (mode == PasswordGenerationMode.Pattern)
            {
                profile.Pattern = binder.Pattern;
                profile.PatternPermutePassword = binder.bPermute;
            }

            // Exclusions are applied by the generator after the set is built, so they win over any
            // class chosen above.
            profile.ExcludeLookAlike = binder.bExclude;
            profile.ExcludeCharacters = binder.Exclude;

            profile.NoRepeatingCharacters = binder.bNoRepeatingCharacters;

            var resultVariable = binder.RFilter(binder.ResultVariable, nameof(GeneratePasswordBinder.ResultVariable));

            #region Logging
            Log(R.ActivityRunningSecurityGeneratePassword, mode, resultVariable);
            #endregion

            Progress = 30;

            try
            {
                var password = GetSecurePassword(profile);
                Progress = 60;

                UpdateVariable(resultVariable, password);
            }
            catch (ActivityException)
            {
                // Rethrown unchanged so the specific error code from GetSecurePassword is not
                // replaced by the generic failure below.
                throw;
            }
            catch (Exception ex)
            {
                throw new ActivityException(AdvancedErrors.SecurityGeneratePasswordFailed, string.Format(R.ErrorSecurityFailed_f, ex.Message));
            }

            Progress = 90;
        }

        /// <summary>
        /// Generates a password, retrying while it contains a digit followed by an e
        /// </summary>
        /// <param name="profile"></param>
        /// <returns></returns>
        static string GetSecurePassword(KeePassLib.Cryptography.PasswordGenerator.PwProfile profile)
        {
            KeePassLib.Security.ProtectedString psNew = new KeePassLib.Security.ProtectedString(false);

            string strNew = string.Empty;
            int attempts = 0;
            while (true)
            {
                var error = KeePassLib.Cryptography.PasswordGenerator.PwGenerator.Generate(psNew, profile, null);
                strNew = psNew.ReadString();

                // A failed status or an empty result cannot be retried, so it fails the step
                // instead of looping.
                if (error != KeePassLib.Cryptography.PasswordGenerator.PwgError.Success || string.IsNullOrEmpty(strNew))
                {
                    throw new ActivityException(AdvancedErrors.SecurityGeneratePasswordFailed, string.Format(R.ErrorSecurityFailed_f, R.NullWhiteSpaceError));
                }

                // A digit followed by e or E (such as "4e7") can be read as a number in exponent
                // form when the value is later used as a variable, so such passwords are discarded
                // and generated again until one without that shape appears.
                Regex regEx = new Regex(@"\d(e|E)\d*");
                Match match = regEx.Match(strNew);
                if (!match.Success)
                    break;
                // A pattern or set that keeps making that shape fails the step instead of looping
                // without end.
                if (++attempts == 1000)
                    throw new ActivityException(AdvancedErrors.SecurityGeneratePasswordFailed, string.Format(R.ErrorSecurityFailed_f, R.NullWhiteSpaceError));
            }

            return strNew;
        }
    }
}
