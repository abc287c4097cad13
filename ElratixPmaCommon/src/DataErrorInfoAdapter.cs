/*
 * Wraps an IDataErrorInfo so its errors can be looked up under other property names.
 * MapPropertyNames copies a name table into a private Impl, whose indexer translates each
 * requested name before querying the wrapped object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace Elratix.Pma.Common
{
	public static class DataErrorInfoAdapter
	{
		private class Impl : IDataErrorInfo
		{
			private readonly IDictionary<string, string> _translations;
			private readonly IDataErrorInfo _adoptee;


			public Impl(IDataErrorInfo adoptee, IEnumerable<KeyValuePair<string,string>> nameMappings)
			{
				if (adoptee == null)
				{
					throw new ArgumentNullException("adoptee");
				}

				_adoptee = adoptee;
				_translations = new Dictionary<string, string>();
				foreach (var n in nameMappings)
				{
					_translations.Add(n.Key, n.Value);
				}
			}

			public string this[string columnName]
			{
				get
				{
					string apiField;
					// A name missing from the table returns an empty string, meaning no error,
					// instead of querying the wrapped object under the untranslated name.
					if (_translations.TryGetValue(columnName, out apiField))
					{
						return _adoptee[apiField];						
					}
					return String.Empty;
				}
			}

			public string Error
			{
				get
				{
					return _adoptee.Error;
				}
			}
		}

		public static IDataErrorInfo MapPropertyNames(IDataErrorInfo adoptee, IDictionary<string, string> nameMappings)
		{
			return new Impl(adoptee, nameMappings);
		}
	}
}
