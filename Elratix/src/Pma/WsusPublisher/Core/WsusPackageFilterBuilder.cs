/*
 * Builds update predicates from a colon-separated list of security bulletin ids, trimming entries
 * and dropping blank ones. Null, empty or "*" matches every update. Otherwise, an update matches
 * when its first non-empty bulletin is in the set; e.g. "A: B" matches A or B.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Elratix.Pma.Common;

namespace Elratix.Pma.WsusPublisher.Core;

using IUpdate = Microsoft.UpdateServices.Administration.IUpdate;

internal static class WsusPackageFilterBuilder 
{
    public static Func<IUpdate, bool> BySecurityBulletinId(string filterSpec) 
    {
        if (filterSpec.IsNullOrEmpty() || filterSpec == "*") 
        {
            return update => true;
        }

        var sbSet = new HashSet<string>(filterSpec.Split(':').Select(s => s.Trim()).Where(s => !s.IsNullOrEmpty()));
        return update => 
        {
            var sb = update.SecurityBulletins.GetFirstNotEmptyString();
            // Updates without any bulletin never match a non-wildcard filter.
            return !sb.IsNullOrEmpty() && sbSet.Contains(sb);
        };
    }   
}
