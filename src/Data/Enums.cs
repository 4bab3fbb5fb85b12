/*
 * The enums of the library: rights flags, policy categories, entity types named in right
 * requests, phonetic password separators and the error codes of password validation.
 */
using System;

namespace PsrApi.Data.Enums
{
    [Flags]
    public enum PsrRights
    {
        None = 0,
        Read = 1,
        Write = 2,
        Delete = 4
    }

    public enum PsrPolicyCategory
    {
        Password,
        User
    }

    public enum PsrEntityObjectType
    {
        Container,
        Document
    }

    public enum PasswordGeneratorSeparator
    {
        None,
        Hyphen,
        Space,
        Underscore,
        UpperCaseLetter
    }

    public enum PsrApiExceptionCode
    {
        PolicyPasswordLengthTooShort,
        PolicyLowerCaseRequired,
        PolicyUpperCaseRequired,
        PolicyNumbersRequired,
        PolicySpecialCharsRequired,
        PolicyRemainingCategoryRequired,
        PolicyRemainingCategoriesRequired,
        PolicyNotAllowedPasswordUserName,
        ContainerItemPolicySimilarChars,
        PolicyNotAllowedChars,
        PolicyNotAllowedPassword,
        PolicyMinimumPasswordQualityNotExceeded
    }
}
