/*
 * The password jobs: strength, validation against a policy, policy passwords and phonetic
 * passwords, through PasswordManager as PsrApi exposes it and through its static calls.
 */
using System.Collections.Generic;
using System.Linq;
using PsrApi.Data;
using PsrApi.Data.Enums;
using PsrApi.Managers;
using Xunit;

namespace PsrApi.Tests
{
    [Collection("server")]
    public class PasswordTests
    {
        private readonly PasswordManager _passwordManager;

        public PasswordTests(ServerFixture server)
        {
            _passwordManager = server.Connect(ServerFixture.Alice).PasswordManager;
        }

        /// <summary>
        /// Every row of the validation theory starts from this policy: length 8, all four
        /// categories on, special chars limited to "!$", "#" forbidden, one banned password and a
        /// quality floor of 30. With requiredCategories at 0, the rows expect each missing category
        /// to be reported as its own error.
        /// </summary>
        private static PsrPolicy Policy(int requiredCategories = 0)
        {
            return new PsrPolicy
            {
                PasswordLenght = 8, LowerCase = true, UpperCase = true, Numbers = true, SpecialChars = true, SpecialCharList = "!$",
                RequiredCategories = requiredCategories, NotAllowedPasswordUsername = true, NotAllowedChars = "#",
                NotAllowedPasswords = "Banned7$Pw", MinimumPasswordQuality = 30
            };
        }

        [Fact]
        public void StrengthRisesWithLengthAndVariety()
        {
            // A single repeated letter rates 0 even at the policy length of 8, and null rates 0
            // rather than throwing.
            Assert.Equal(0, _passwordManager.GetPasswordStrength("aaaaaaaa"));
            Assert.Equal(0, PasswordManager.GetPasswordStrengthStatic(null));
            var short1 = _passwordManager.GetPasswordStrength("qwe8");
            var varied = PasswordManager.GetPasswordStrengthStatic("qZ8$wX3!eR");
            var longer = PasswordManager.GetPasswordStrengthStatic("qZ8$wX3!eRt7%yU2&");
            // Only the order of the scores is fixed here, so the failure message carries all three
            // values.
            Assert.True(short1 < varied && varied < longer, $"{short1} {varied} {longer}");
            // Even a 32-character password using every category must stay inside the 0..100 scale.
            Assert.InRange(PasswordManager.GetPasswordStrengthStatic("qZ8$wX3!eRt7%yU2&aS5(dF9)gH4/jK6"), 0, 100);
        }

        /// <summary>
        /// Each row looks for one code among possibly several. "abcdefgh" at 0 lacks uppercase,
        /// numbers and special chars, so three rows check those three errors in the same result. At
        /// 3 required categories, "abcdefgh" has one category and expects the plural code, while
        /// "abcdefg9" has two and expects the singular one. "Xbobby9$w" contains the username
        /// "bobby", and "Ab3$xyzq#w" contains the forbidden "#".
        /// </summary>
        [Theory]
        [InlineData("Ab3$", 0, PsrApiExceptionCode.PolicyPasswordLengthTooShort)]
        [InlineData("abcdefgh", 0, PsrApiExceptionCode.PolicyUpperCaseRequired)]
        [InlineData("abcdefgh", 0, PsrApiExceptionCode.PolicyNumbersRequired)]
        [InlineData("abcdefgh", 0, PsrApiExceptionCode.PolicySpecialCharsRequired)]
        [InlineData("abcdefgh", 3, PsrApiExceptionCode.PolicyRemainingCategoriesRequired)]
        [InlineData("abcdefg9", 3, PsrApiExceptionCode.PolicyRemainingCategoryRequired)]
        [InlineData("Xbobby9$w", 0, PsrApiExceptionCode.PolicyNotAllowedPasswordUserName)]
        [InlineData("Kl1$abcdef", 0, PsrApiExceptionCode.ContainerItemPolicySimilarChars)]
        [InlineData("Ab3$xyzq#w", 0, PsrApiExceptionCode.PolicyNotAllowedChars)]
        [InlineData("Banned7$Pw", 0, PsrApiExceptionCode.PolicyNotAllowedPassword)]
        [InlineData("Aa3$Aa3$", 0, PsrApiExceptionCode.PolicyMinimumPasswordQualityNotExceeded)]
        public void ValidationReportsEachError(string password, int requiredCategories, PsrApiExceptionCode expected)
        {
            // Every row passes the same username list. Only the "bobby" entry is matched by a row,
            // through "Xbobby9$w".
            var result = PasswordManager.ValidatePassword(Policy(requiredCategories), password, new List<string> { "bobby", " " });
            Assert.False(result.IsValid);
            Assert.Contains(expected, result.Errors);
        }

        [Fact]
        public void ValidationAcceptsGoodPasswordAndFulfilledCategories()
        {
            // This password uses only the allowed specials "!$", has neither "#" nor "bobby", and
            // is the same string ranked in the middle by the strength test.
            Assert.True(PasswordManager.ValidatePassword(Policy(), "qZ8$wX3!eR", new List<string> { "bobby" }).IsValid);
            // Three of four categories fulfil RequiredCategories 3; the missing special char is dropped.
            var result = PasswordManager.ValidatePassword(Policy(3), "qZ8wX3eRtY");
            // Joining the error codes into the message shows which rule rejected the password if
            // the test fails.
            Assert.True(result.IsValid, string.Join(",", result.Errors));
        }

        [Fact]
        public void GeneratedPolicyPasswordPassesValidation()
        {
            var policy = Policy();
            // Both the instance generator and the static one with a username list are checked
            // against the same policy.
            foreach (var password in new[] { _passwordManager.GeneratePolicyPassword(policy), PasswordManager.GeneratePolicyPasswordStatic(policy, new List<string> { "bobby" }) })
            {
                // The generated length equals PasswordLenght exactly, not just at least 8.
                Assert.Equal(8, password.Length);
                Assert.True(PasswordManager.ValidatePassword(policy, password).IsValid, password);
            }
            // A policy whose only category is emptied by its not-allowed chars yields no password.
            Assert.Equal("", _passwordManager.GeneratePolicyPassword(new PsrPolicy { PasswordLenght = 8, Numbers = true, NotAllowedChars = "0123456789" }));
        }

        /// <summary>
        /// The expected patterns show that separators count toward the requested length. For 12
        /// characters in 3 words, that gives 4+1+4+1+2 = 12. UpperCaseLetter inserts no character
        /// and instead capitalises each word's first letter, which gives three 4-letter words.
        /// </summary>
        [Theory]
        [InlineData(PasswordGeneratorSeparator.None, "^[a-z]{12}$")]
        [InlineData(PasswordGeneratorSeparator.Hyphen, "^[a-z]{4}-[a-z]{4}-[a-z]{2}$")]
        [InlineData(PasswordGeneratorSeparator.Space, "^[a-z]{4} [a-z]{4} [a-z]{2}$")]
        [InlineData(PasswordGeneratorSeparator.Underscore, "^[a-z]{4}_[a-z]{4}_[a-z]{2}$")]
        [InlineData(PasswordGeneratorSeparator.UpperCaseLetter, "^([A-Z][a-z]{3}){3}$")]
        public void PhoneticPasswordHonoursLengthAndSeparator(PasswordGeneratorSeparator separator, string pattern)
        {
            var password = _passwordManager.GeneratePhoneticPassword(12, 3, separator);
            Assert.Matches(pattern, password);
            // Consonants and vowels alternate, starting with a consonant.
            var letters = password.ToLower().Where(char.IsLetter).ToArray();
            // Separators are dropped and case is folded first, so the indexes refer to letters
            // only. Only odd positions are checked, and they must be vowels.
            Assert.All(letters.Where((c, i) => i % 2 == 1), c => Assert.Contains(c, "aeiou"));
        }

        [Fact]
        public void PhoneticPasswordEndsWithoutDanglingSeparator()
        {
            // With a single word no separator is written, so all 8 characters are letters.
            Assert.Matches("^[a-z]{8}$", _passwordManager.GeneratePhoneticPassword(8, 1, PasswordGeneratorSeparator.Hyphen));
            // Asking for 9 characters in 4 words is expected to give three words of 2, 2 and 3
            // letters (2+1+2+1+3 = 9), with no hyphen at the end.
            Assert.Matches("^[a-z]{2}-[a-z]{2}-[a-z]{3}$", _passwordManager.GeneratePhoneticPassword(9, 4, PasswordGeneratorSeparator.Hyphen));
        }

        [Fact]
        public void PhoneticLeetSpeakAddsDigits()
        {
            // Twenty 12-character passwords are joined so that the digit check rests on many
            // letters rather than one short password. The pattern also shows that the default
            // separator adds no punctuation.
            var leet = string.Concat(Enumerable.Range(0, 20).Select(_ => PasswordManager.GeneratePhoneticPasswordStatic(12, 2, useLeetSpeak: true)));
            Assert.Matches("^[a-z0-9]+$", leet);
            Assert.Contains(leet, char.IsDigit);
        }
    }
}
