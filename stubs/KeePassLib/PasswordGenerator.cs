// Replacement for the old KeePassLib password-generator API that the plugin calls: a profile, a
// character set and a generator that fills a ProtectedString, drawing with a cryptographic random
// source.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using KeePassLib.Security;

namespace KeePassLib.Cryptography.PasswordGenerator
{
    public enum PasswordGeneratorType
    {
        CharSet,
        Pattern
    }

    public enum PwgError
    {
        Success,
        TooFewCharacters
    }

    /// <summary>An ordered set of characters without duplicates.</summary>
    public class PwCharSet
    {
        private readonly StringBuilder chars = new StringBuilder();

        public string SpecialChars => "!\"#$%&'*+,./:;=?@\\^`|~";

        public string HighAnsiChars => new string(Enumerable.Range(0xA1, 0x5F).Where(c => c != 0xAD).Select(c => (char)c).ToArray());

        public void Add(char ch)
        {
            if (chars.ToString().IndexOf(ch) < 0)
                chars.Append(ch);
        }

        public void Add(string characters)
        {
            foreach (char ch in characters ?? string.Empty)
                Add(ch);
        }

        public override string ToString()
        {
            return chars.ToString();
        }
    }

    public class PwProfile
    {
        public PasswordGeneratorType GeneratorType { get; set; }
        public uint Length { get; set; }
        public PwCharSet CharSet { get; set; } = new PwCharSet();
        public string Pattern { get; set; }
        public bool PatternPermutePassword { get; set; }
        public bool ExcludeLookAlike { get; set; }
        public string ExcludeCharacters { get; set; }
        public bool NoRepeatingCharacters { get; set; }
    }

    public static class PwGenerator
    {
        private const string LookAlike = "O0Il1|";
        private const string Lower = "abcdefghijklmnopqrstuvwxyz";
        private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";

        /// <summary>
        /// Fills psOutBuffer with a password made by the profile. In pattern mode: d digit, l lower,
        /// u upper, a lower or digit, A letter or digit, s special, h/H hex, c a character of the
        /// profile's set, \x the literal x, anything else literal. When no password can be made the
        /// buffer reads null.
        /// </summary>
        public static PwgError Generate(ProtectedString psOutBuffer, PwProfile pwProfile, byte[] pbUserEntropy)
        {
            var used = new HashSet<char>();
            var password = new List<char>();
            psOutBuffer.Value = null;
            if (pwProfile.GeneratorType == PasswordGeneratorType.Pattern)
            {
                string pattern = pwProfile.Pattern ?? string.Empty;
                for (int i = 0; i < pattern.Length; i++)
                {
                    if (pattern[i] == '\\' && i + 1 < pattern.Length)
                    {
                        password.Add(pattern[++i]);
                        continue;
                    }
                    string set = PatternSet(pattern[i], pwProfile);
                    if (set == null)
                    {
                        password.Add(pattern[i]);
                        continue;
                    }
                    char? drawn = Draw(set, pwProfile, used);
                    if (drawn == null)
                        return PwgError.TooFewCharacters;
                    password.Add(drawn.Value);
                }
                if (pwProfile.PatternPermutePassword)
                {
                    for (int i = password.Count - 1; i > 0; i--)
                    {
                        int j = Next(i + 1);
                        char swap = password[i];
                        password[i] = password[j];
                        password[j] = swap;
                    }
                }
            }
            else
            {
                for (uint i = 0; i < pwProfile.Length; i++)
                {
                    char? drawn = Draw(pwProfile.CharSet.ToString(), pwProfile, used);
                    if (drawn == null)
                        return PwgError.TooFewCharacters;
                    password.Add(drawn.Value);
                }
            }
            psOutBuffer.Value = new string(password.ToArray());
            return PwgError.Success;
        }

        private static string PatternSet(char placeholder, PwProfile profile)
        {
            switch (placeholder)
            {
                case 'd': return Digits;
                case 'l': return Lower;
                case 'u': return Upper;
                case 'a': return Lower + Digits;
                case 'A': return Lower + Upper + Digits;
                case 's': return new PwCharSet().SpecialChars;
                case 'h': return Digits + "abcdef";
                case 'H': return Digits + "ABCDEF";
                case 'c': return profile.CharSet.ToString();
                default: return null;
            }
        }

        // A random character of the set, less the excluded and look-alike ones and, when asked, the ones already used.
        private static char? Draw(string set, PwProfile profile, HashSet<char> used)
        {
            char[] candidates = set.Where(c => (profile.ExcludeCharacters ?? string.Empty).IndexOf(c) < 0
                && !(profile.ExcludeLookAlike && LookAlike.IndexOf(c) >= 0)
                && !(profile.NoRepeatingCharacters && used.Contains(c))).ToArray();
            if (candidates.Length == 0)
                return null;
            char drawn = candidates[Next(candidates.Length)];
            used.Add(drawn);
            return drawn;
        }

        // A uniform random number from 0 to count - 1.
        private static int Next(int count)
        {
            using (var random = RandomNumberGenerator.Create())
            {
                var bytes = new byte[4];
                uint limit = uint.MaxValue - uint.MaxValue % (uint)count;
                uint value;
                do
                {
                    random.GetBytes(bytes);
                    value = BitConverter.ToUInt32(bytes, 0);
                }
                while (value >= limit);
                return (int)(value % (uint)count);
            }
        }
    }
}

namespace KeePassLib.Security
{
    /// <summary>A string filled by the generator.</summary>
    public class ProtectedString
    {
        public ProtectedString(bool enableProtection)
        {
        }

        internal string Value { get; set; }

        public string ReadString()
        {
            return Value;
        }
    }
}
