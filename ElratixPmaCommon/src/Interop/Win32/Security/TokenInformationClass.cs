/*
 * Windows token-information classes and trustee kinds as uint enums, with values that match the
 * Win32 numbering for interop.
 */
namespace Elratix.Pma.Common.Interop.Win32.Security
{
    /// <summary>
    /// Token Information Class
    /// </summary>
    public enum TokenInformationClass : uint
    {
        /// <summary>
        /// Numbering starts at 1 and each member adds one, so TokenGroups is 2 and
        /// TokenSandBoxInert is 15.
        /// </summary>
        TokenUser = 1,
        TokenGroups,
        TokenPrivileges,
        TokenOwner,
        TokenPrimaryGroup,
        TokenDefaultDacl,
        TokenSource,
        TokenType,
        TokenImpersonationLevel,
        TokenStatistics,
        TokenRestrictedSids,
        TokenSessionId,
        TokenGroupsAndPrivileges,
        TokenSessionReference,
        TokenSandBoxInert,
    }

    public enum TRUSTEE_TYPE : uint
    {
        /// <summary>
        /// No explicit values, so this member is 0 and TRUSTEE_IS_COMPUTER is 8.
        /// </summary>
        TRUSTEE_IS_UNKNOWN,
        TRUSTEE_IS_USER,
        TRUSTEE_IS_GROUP,
        TRUSTEE_IS_DOMAIN,
        TRUSTEE_IS_ALIAS,
        TRUSTEE_IS_WELL_KNOWN_GROUP,
        TRUSTEE_IS_DELETED,
        TRUSTEE_IS_INVALID,
        TRUSTEE_IS_COMPUTER
    }
}
