/*
 * Turns a colon-separated filter into an exact, case-sensitive membership test. An empty, null or
 * "*" filter matches everything, and " a: b::" yields {a, b}.
 */
namespace Elratix.Pma.WsusPublisher.Core {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Elratix.Pma.Common;

	class StringPredicateBuilder {
		public static Func<string, bool> Make(string filterSpec)
		{
			if (filterSpec.IsNullOrEmpty() || filterSpec == "*") {
				return (update) => true;
			}

			var filterSet = new HashSet<string>(
					filterSpec.Split(':')
							.Select(s => s.Trim())
							.Where(s => !s.IsNullOrEmpty()));

			return filterSet.Contains;
		}
	}
}
