/*
 * Rates, checks and generates passwords without any server call. Strength is a 0 to 100 score
 * built from the Shannon entropy of the password's encoded bytes, scaled by length and by the
 * entropy of neighbouring-character differences. ValidatePassword collects policy error codes and
 * puts category errors first. GeneratePolicyPassword draws random passwords from the allowed
 * character sets and retries until ValidatePassword accepts one. GeneratePhoneticPassword
 * alternates consonants and vowels into segments joined by a chosen separator, and each static
 * helper builds a fresh instance per call.
 */
using Org.BouncyCastle.Security;
using PsrApi.Data;
using PsrApi.Data.Enums;
using PsrApi.EntModels;
using PsrApi.Internals;
using PsrApi.Internals.InternalObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;

namespace PsrApi.Managers
{
    public class PasswordManager
    {
        private const string UpperChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string LowerChars = "abcdefghijklmnopqrstuvwxyz";
        private const string NumberChars = "0123456789";
        /// <summary>
        /// Generated passwords leave these characters out, and validation reports them, whenever
        /// the policy's SimilarChars flag is false.
        /// </summary>
        private const string SimilarChars = "iIl1O0";

        /// <summary>
        /// Letter pools for GeneratePhoneticPassword. Each Leet pool holds the plain letters plus
        /// some digits and is used when useLeetSpeak is true, so leet output can contain digits.
        /// </summary>
        private readonly string[] _phoneticVowels = { "a", "e", "i", "o", "u" };
        private readonly string[] _phoneticVowelsLeet = { "a", "e", "i", "o", "u", "1", "3", "0", "4" };
        private readonly string[] _phoneticConsonants = { "b", "d", "f", "g", "h", "j", "k", "l", "m", "n", "p", "r", "s", "t", "w", "z" };
        private readonly string[] _phoneticConsonantsLeet = { "b", "d", "f", "g", "h", "j", "k", "l", "m", "n", "p", "r", "s", "t", "w", "z", "8", "6", "5" };
        /// <summary>
        /// Every random pick on this instance comes from this source: the category and character
        /// choice in GeneratePolicyPassword and the letter choice in phonetic generation.
        /// </summary>
        private readonly SecureRandom _rnd = new SecureRandom();

        internal PasswordManager()
        { }

        /// <summary>
        /// Checks the password for its strength
        /// </summary>
        /// <param name="password">The password.</param>
        /// <returns>Password strength as an integer between 0 and 100</returns>
        public int GetPasswordStrength(string password)
        {
            // Convert.ToInt32 rounds the 0 to 100 double to the nearest integer, sending halves to
            // the even neighbour. A null password scores 0.
            return Convert.ToInt32(CalculatePasswordQuality(password));
        }

        /// <summary>
        /// Checks the password for its strength
        /// </summary>
        /// <param name="password">The password.</param>
        /// <returns>Password strength as an integer between 0 and 100</returns>
        public static int GetPasswordStrengthStatic(string password)
        {
            // A fresh instance per call gives each call its own SecureRandom.
            var passwordManager = new PasswordManager();
            return passwordManager.GetPasswordStrength(password);
        }

        /// <summary>
        /// Generates a secure password following the given policy
        /// </summary>
        /// <param name="policy">Policy</param>
        /// <param name="usernames">The usernames.</param>
        /// <returns>The generated password</returns>
        public static string GeneratePolicyPasswordStatic(PsrPolicy policy, List<string> usernames = null)
        {
            var passwordManager = new PasswordManager();
            return passwordManager.GeneratePolicyPassword(policy, usernames);
        }

        /// <summary>
        /// Checks a password against the given policy
        /// </summary>
        /// <param name="policy">The policy.</param>
        /// <param name="password">Password to check</param>
        /// <param name="usernames">Usernames to check</param>
        /// <returns>The operation result</returns>
        public static PolicyPasswordValidationResult ValidatePassword(PsrPolicy policy, string password, List<string> usernames = null)
        {
            // A null policy throws here, whereas GeneratePolicyPassword returns an empty string
            // for it. A null password is checked as the empty string.
            if (policy == null)
            {
                throw new ArgumentNullException(nameof(policy));
            }
            if (password == null)
            {
                password = string.Empty;
            }
            var results = new List<PsrApiExceptionCode>();
            var categoryErrors = new List<PsrApiExceptionCode>();
            var matchedCategoryCount = 0;
            var missingCategoryCount = 0;
            // Length errors, like the username, similar, disallowed and quality checks below, go
            // into results. Missing-category errors go into categoryErrors so that the final list
            // shows them first.
            if (policy.PasswordLenght > password.Length)
            {
                results.Add(PsrApiExceptionCode.PolicyPasswordLengthTooShort);
            }
            if (policy.LowerCase)
            {
                // Only the ASCII letters and digits in the constant sets count toward these
                // categories, so accented letters match neither case.
                if (!password.Any(LowerChars.Contains))
                {
                    categoryErrors.Add(PsrApiExceptionCode.PolicyLowerCaseRequired);
                }
                else
                {
                    matchedCategoryCount++;
                }
            }
            if (policy.UpperCase)
            {
                if (!password.Any(UpperChars.Contains))
                {
                    categoryErrors.Add(PsrApiExceptionCode.PolicyUpperCaseRequired);
                }
                else
                {
                    matchedCategoryCount++;
                }
            }
            if (policy.Numbers)
            {
                if (!password.Any(NumberChars.Contains))
                {
                    categoryErrors.Add(PsrApiExceptionCode.PolicyNumbersRequired);
                }
                else
                {
                    matchedCategoryCount++;
                }
            }
            if (policy.SpecialChars)
            {
                if (policy.SpecialCharList == null)
                {
                    // This writes back to the caller's policy object, so a null SpecialCharList
                    // stays replaced by the empty string after the call. With an empty list the
                    // special category can never be matched.
                    policy.SpecialCharList = string.Empty;
                }

                if (!password.Any(c => policy.SpecialCharList.Contains(c)))
                {
                    categoryErrors.Add(PsrApiExceptionCode.PolicySpecialCharsRequired);
                }
                else
                {
                    matchedCategoryCount++;
                }
            }
            // Example: with RequiredCategories 2, lower, upper and numbers enabled and the
            // password "abc1", two categories match, so the UpperCaseRequired error is dropped.
            // With RequiredCategories 0 the errors stay, so every enabled category becomes
            // mandatory.
            if (policy.RequiredCategories != 0 && matchedCategoryCount >= policy.RequiredCategories)
            {
                // Clear category errors, as one or more requirements were fulfilled
                categoryErrors = new List<PsrApiExceptionCode>();
            }
            if (policy.RequiredCategories > 0)
            {
                // The count goes negative when more categories match than are required, and
                // IsValid below accepts any value at or below zero. With 1 of 3 matched the count
                // is 2, which puts the plural code in front of the per-category errors.
                var missingCategories = policy.RequiredCategories - matchedCategoryCount;
                missingCategoryCount = missingCategories;
                if (missingCategories > 0)
                {
                    // Add number of missing categories
                    if (missingCategories == 1)
                    {
                        categoryErrors.Insert(0, PsrApiExceptionCode.PolicyRemainingCategoryRequired);
                    }
                    else
                    {
                        categoryErrors.Insert(0, PsrApiExceptionCode.PolicyRemainingCategoriesRequired);
                    }
                }
            }
            if (policy.NotAllowedPasswordUsername && usernames != null && usernames.Count > 0)
            {
                // Blank usernames are removed first, because string.Contains with an empty string
                // is true for every password.
                usernames = usernames.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                // This is a case-sensitive substring test: the password "myadmin1" fails for the
                // username "admin" but not for "Admin".
                if (usernames.Any(password.Contains))
                {
                    results.Add(PsrApiExceptionCode.PolicyNotAllowedPasswordUserName);
                }
            }
            if (!policy.SimilarChars)
            {
                if (password.Any(SimilarChars.Contains))
                {
                    results.Add(PsrApiExceptionCode.ContainerItemPolicySimilarChars);
                }
            }
            if (policy.NotAllowedChars != null)
            {
                var disallowedChars = policy.NotAllowedChars.ToCharArray();
                if (password.Any(disallowedChars.Contains))
                {
                    results.Add(PsrApiExceptionCode.PolicyNotAllowedChars);
                }
            }
            if (policy.NotAllowedPasswords != null)
            {
                // Each line of NotAllowedPasswords, split on the platform newline, is one
                // forbidden password, compared for an exact, case-sensitive match.
                List<string> disallowedPasswords = policy.NotAllowedPasswords.Split(new[] { Environment.NewLine }, StringSplitOptions.None).ToList();
                if (disallowedPasswords.Count != 0 && disallowedPasswords.Contains(password))
                {
                    results.Add(PsrApiExceptionCode.PolicyNotAllowedPassword);
                }
            }

            // Quality uses the same scoring as GetPasswordStrength. Because that score is never
            // below 0, a MinimumPasswordQuality of 0 can never fail here.
            var strength = GetPasswordStrengthStatic(password);
            if (strength < policy.MinimumPasswordQuality)
            {
                results.Add(PsrApiExceptionCode.PolicyMinimumPasswordQualityNotExceeded);
            }

            var errors = categoryErrors.Concat(results).ToList();

            // The password is valid only when there are no error codes at all and no categories
            // are still missing.
            return new PolicyPasswordValidationResult
            {
                IsValid = errors.Count == 0 && missingCategoryCount <= 0,
                Errors = errors,
                MissingCategoryCount = missingCategoryCount
            };
        }

        /// <summary>
        /// Generates a secure password following the given policy
        /// </summary>
        /// <param name="policy">Policy</param>
        /// <param name="usernames">The usernames.</param>
        /// <returns>The generated password</returns>
        public string GeneratePolicyPassword(PsrPolicy policy, List<string> usernames = null)
        {
            // A null policy yields an empty password rather than an exception.
            if (policy == null)
            {
                return string.Empty;
            }

            // One set is built per enabled category, in the order numbers, upper, lower, special.
            // The sets are then pruned of disallowed characters and, unless the policy allows
            // them, similar characters.
            var charCategories = new List<HashSet<char>>();

            if (policy.Numbers)
            {
                // Add numbers to charCategories
                var numberSet = new HashSet<char>();
                numberSet.UnionWith(NumberChars);
                charCategories.Add(numberSet);
            }
            if (policy.UpperCase)
            {
                // Add uppercase characters to charCategories
                var upperSet = new HashSet<char>();
                upperSet.UnionWith(UpperChars);
                charCategories.Add(upperSet);
            }
            if (policy.LowerCase)
            {
                // Add lowercase characters to charCategories
                var lowerSet = new HashSet<char>();
                lowerSet.UnionWith(LowerChars);
                charCategories.Add(lowerSet);
            }
            if (policy.SpecialChars)
            {
                // Add special characters to charCategories
                var specialSet = new HashSet<char>();
                specialSet.UnionWith(policy.SpecialCharList ?? string.Empty);
                charCategories.Add(specialSet);
            }

            foreach (var charCategory in charCategories)
            {
                if (!string.IsNullOrEmpty(policy.NotAllowedChars))
                {
                    charCategory.ExceptWith(policy.NotAllowedChars);
                }
                if (!policy.SimilarChars)
                {
                    charCategory.ExceptWith(SimilarChars);
                }
            }
            // A category emptied by pruning is dropped so it is never drawn from. If every
            // category is gone, the result is the empty string.
            charCategories = charCategories.Where(c => c.Count > 0).ToList();

            var password = string.Empty;
            if (charCategories.Count == 0)
            {
                return password;
            }
            // Makes up to 100 attempts. Each attempt builds PasswordLenght characters, picking a
            // category uniformly and then a character uniformly within it, and the first candidate
            // ValidatePassword accepts is kept. Picking the category first makes the 10 digits as
            // likely at each position as the 26 letters of one case.
            for (var i = 0; i < 100; i++)
            {
                for (var p = 0; p < policy.PasswordLenght; p++)
                {
                    var randomCategory = charCategories[_rnd.Next(charCategories.Count)];
                    var randomChar = GetRandomCharFromCharList(randomCategory);
                    password += randomChar;
                }
                if (ValidatePassword(policy, password, usernames).IsValid)
                {
                    break;
                }
                // A rejected candidate is discarded, so after 100 rejections the method returns
                // the empty string.
                password = string.Empty;
            }
            return password;
        }

        public static string GeneratePhoneticPasswordStatic(int length = 8, int syllableCount = 1, PasswordGeneratorSeparator separator = PasswordGeneratorSeparator.None, bool useLeetSpeak = false)
        {
            var passwordManager = new PasswordManager();
            return passwordManager.GeneratePhoneticPassword(length, syllableCount, separator, useLeetSpeak);
        }

        public string GeneratePhoneticPassword(int length = 8, int syllableCount = 1, PasswordGeneratorSeparator separator = PasswordGeneratorSeparator.None, bool useLeetSpeak = false)
        {
            var password = "";
            // This is integer division. Length 8 with 3 syllables gives segments of 2, so four
            // segments are produced. A syllableCount of zero throws DivideByZeroException.
            var segmentLength = length / syllableCount;
            if (segmentLength < 1)
            {
                segmentLength = 1;
            }

            var counter = 0;
            var charCounter = 0;

            while (password.Length < length)
            {
                var currentSegmentPart = "";
                // The separator slot goes before every segment but the first, and not before a last
                // single letter, so the password never ends with a separator.
                var separatorLength = counter == 0 || password.Length + 1 == length ? 0 : GetSeparatorExtraLength(separator);
                // A segment stops at the segment length, or when one more character plus the
                // separator slot would reach the total length. Example with length 8, 2 syllables
                // and Hyphen: the first segment takes 4 letters, the second stops at 3 because 4 +
                // 3 + 1 is not below 8, and the result with the hyphen has 8 characters.
                while (currentSegmentPart.Length < segmentLength && password.Length + currentSegmentPart.Length + separatorLength < length)
                {
                    // charCounter runs across segments, so letters alternate consonant, vowel,
                    // consonant over the whole password, starting with a consonant.
                    var nextPasswordChar = GetNextPasswordChar(useLeetSpeak, charCounter % 2 == 0);
                    currentSegmentPart += nextPasswordChar;
                    charCounter++;
                }

                if (separator == PasswordGeneratorSeparator.None)
                {
                    password += currentSegmentPart;
                }
                else if (separator == PasswordGeneratorSeparator.UpperCaseLetter)
                {
                    // UpperCaseLetter marks each segment, the first included, by capitalising its
                    // first letter instead of inserting a character, so it adds no length.
                    password += currentSegmentPart[0].ToString().ToUpper() + currentSegmentPart.Substring(1, currentSegmentPart.Length - 1);
                }
                else
                {
                    // The separator goes only between segments, never before the first one.
                    password += (separatorLength == 0 ? "" : SeparatorToString(separator)) + currentSegmentPart;
                }
                counter++;
            }

            return password;
        }

        private string SeparatorToString(PasswordGeneratorSeparator separator)
        {
            switch (separator)
            {
                case PasswordGeneratorSeparator.Hyphen:
                    return "-";
                case PasswordGeneratorSeparator.Space:
                    return " ";
                case PasswordGeneratorSeparator.Underscore:
                    return "_";
                default:
                    return "";
            }
        }

        private int GetSeparatorExtraLength(PasswordGeneratorSeparator separator)
        {
            // Only inserted separators take a character of the length budget. None and
            // UpperCaseLetter take none.
            if (separator == PasswordGeneratorSeparator.None || separator == PasswordGeneratorSeparator.UpperCaseLetter)
            {
                return 0;
            }
            return 1;
        }

        private string GetNextPasswordChar(bool useLeet, bool useConsonants)
        {
            string nextChar;
            if (useConsonants)
            {
                nextChar = useLeet ? _phoneticConsonantsLeet[_rnd.Next(_phoneticConsonantsLeet.Length)] : _phoneticConsonants[_rnd.Next(_phoneticConsonants.Length)];
            }
            else
            {
                nextChar = useLeet ? _phoneticVowelsLeet[_rnd.Next(_phoneticVowelsLeet.Length)] : _phoneticVowels[_rnd.Next(_phoneticVowels.Length)];
            }
            return nextChar;
        }

        private char GetRandomCharFromCharList(IEnumerable<char> charList)
        {
            // Flattens the set to a string so that a uniform index can be drawn. The order of the
            // set does not affect a uniform pick.
            var passwordCharsString = string.Join("", charList);
            return passwordCharsString[_rnd.Next(passwordCharsString.Length)];
        }

        /// <summary>
        /// Calculate the quality of the password
        /// </summary>
        /// <param name="password">The password.</param>
        /// <returns>number between 0 to 100 according to password strength</returns>
        private double CalculatePasswordQuality(string password)
        {
            // Null scores 0. An empty string also ends at 0 because Entropy returns 0 for length
            // 0.
            var passwordBytes = GetPasswordBytes(password);
            if (passwordBytes == null)
            {
                return 0;
            }

            // The base score is the Shannon entropy, in bits, of the encoded byte values, counted
            // over password.Length entries. "aaaa" has entropy 0, so the branch below is skipped
            // and it scores 0.
            var entropy = Entropy(passwordBytes, password.Length);

            if (Math.Abs(entropy) > 0)
            {
                // The length factor is the log base 16 of the length: 1 for 16 characters, 0.5 for
                // 4, and above 1 for longer passwords.
                entropy *= Math.Log(password.Length) / Math.Log(16);
                // This combines the entropy of keyboard-position differences with the entropy of
                // code-point differences. Any two-character password scores 0, because each
                // difference entropy is taken over a single value and is therefore 0.
                var diff = KeyDiff(password) + CharCodeDiff(password);
                // Only a nonzero sum is divided. A zero sum leaves the product at zero.
                if (Math.Abs(diff) > 0)
                {
                    diff /= 32;
                }
                entropy *= diff;

                if (entropy < 0)
                {
                    entropy = -entropy;
                }


                // Clamping to 1 keeps the final result between 0 and 100.
                if (entropy > 1)
                {
                    entropy = 1;
                }
            }

            return entropy * 100;
        }

        private double KeyDiff(string password)
        {
            var length = password.Length;

            // With fewer than two characters there is no difference to measure.
            if (length <= 1)
            {
                return 0;
            }

            var diffByte = new int[length];

            for (var i = 0; i < length; i++)
            {
                // Each character maps to its index in the fixed key-row string below, so
                // neighbouring keys give small differences. A character that is not found, or is
                // found at index 0, keeps its character code.
                diffByte[i] = password[i];
                var keyIndex = "^1234567890ß´qwertzuiopü+asdfghjklöä#<yxcvbnm,.-°!\"§$%&/()=?`QWERTZUIOPÜ*ASDFGHJKLÖÄ''>YXCVBNM;:_".IndexOf(password[i]);
                if (keyIndex > 0)
                {
                    diffByte[i] = keyIndex;
                }
            }

            // Computes forward differences in place: entry j-1 becomes its value minus the next
            // one. Entropy then reads only the first length-1 entries, which leaves out the
            // unchanged last one.
            for (var j = 1; j < length; j++)
            {
                diffByte[j - 1] -= diffByte[j];
            }

            return Entropy(diffByte, length - 1);
        }

        private double CharCodeDiff(string password)
        {
            var length = password.Length;

            if (length <= 1)
            {
                return 0;
            }

            var diffByte = new int[password.Length - 1];

            for (var i = 1; i < length; i++)
            {
                // These are differences between consecutive character codes. "abcd" gives -1, -1,
                // -1 with entropy 0, so a simple run adds nothing here.
                diffByte[i - 1] = password[i - 1] - password[i];
            }

            return Entropy(diffByte, length - 1);
        }

        private double Entropy(int[] passwordBytes, int length)
        {
            // Count table indexed by value. Negative differences are shifted up by the table
            // length, so -1 is counted at 65534.
            var table = new int[65535];
            double entropy = 0;
            if (length <= 0)
            {
                return entropy;
            }

            for (var i = 0; i < length; i++)
            {
                var tableIndex = passwordBytes[i];
                if (tableIndex < 0)
                {
                    tableIndex = table.Length + tableIndex;
                }
                table[tableIndex]++;
            }

            for (var a = 0; a < table.Length; a++)
            {
                if (table[a] != 0)
                {
                    // Each distinct value with probability p adds minus p times log2 p. For
                    // example, the values 1, 1, 2, 2 over length 4 give p = 0.5 each and 1 bit in
                    // total.
                    var probability = Convert.ToDouble(table[a]) / Convert.ToDouble(length);
                    entropy -= probability * (Math.Log(probability) / Math.Log(2));
                }
            }

            return entropy;
        }

        private int[] GetPasswordBytes(string password)
        {
            if (password == null)
            {
                return null;
            }
            // Encodes with Encoding.Default and widens each byte to an int for Entropy.
            return Encoding.Default.GetBytes(password).Select(x => (int)x).ToArray();
        }
    }
}
