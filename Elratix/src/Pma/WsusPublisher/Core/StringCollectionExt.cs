/*
 * Returns the first non-null, non-empty string of a StringCollection, or an empty string when the
 * collection is null or has none.
 */
using System.Collections.Specialized;
using System.Linq;
using Elratix.Pma.Common;

namespace Elratix.Pma.WsusPublisher.Core
{
    static class StringCollectionExt
    {
        public static string GetFirstNotEmptyString(this StringCollection sc)
        {
            if (sc == null)
                return string.Empty;
            return sc.Cast<string>().FirstOrDefault(s => !s.IsNullOrEmpty()) ?? string.Empty;
        }
    }
}
