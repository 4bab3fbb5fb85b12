/*
 * A password policy as the server stores it, and the result of checking a password against one.
 * PasswordLenght keeps the spelling that PasswordManager reads.
 */
using System;
using System.Collections.Generic;
using PsrApi.Data.Enums;

namespace PsrApi.Data
{
    public class PsrPolicy
    {
        public Guid Id { get; set; }
        public PsrPolicyCategory Category { get; set; }
        public int PasswordLenght { get; set; }
        public bool LowerCase { get; set; }
        public bool UpperCase { get; set; }
        public bool Numbers { get; set; }
        public bool SpecialChars { get; set; }
        public string SpecialCharList { get; set; }
        public int RequiredCategories { get; set; }
        public bool NotAllowedPasswordUsername { get; set; }
        public bool SimilarChars { get; set; }
        public string NotAllowedChars { get; set; }
        public string NotAllowedPasswords { get; set; }
        public int MinimumPasswordQuality { get; set; }
    }

    public class PolicyPasswordValidationResult
    {
        public bool IsValid { get; set; }
        public List<PsrApiExceptionCode> Errors { get; set; }
        public int MissingCategoryCount { get; set; }
    }
}
