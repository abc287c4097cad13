/*
 * Token kinds as uint values: primary is 1, impersonation 2.
 */
using System;

namespace Elratix.Pma.Common.Interop.Win32.Security
{
    /// <summary>
    /// Token Type
    /// </summary>
    public enum TokenType : uint
    {
        TokenPrimary = 1,
        TokenImpersonation
    }
}
