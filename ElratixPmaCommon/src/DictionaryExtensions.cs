/*
 * Extension helpers that read dictionary entries with a fallback value instead of throwing when a
 * key is missing, plus an add-or-replace Set.
 */
using System.Collections.Generic;

namespace Elratix.Pma.Common
{

public static class DictionaryExtensions
{
	public static T GetDefault<T>(this IDictionary<string, object> dict, string keyName, T defaultValue = default(T))
	{
		object v;
		// A missing key and a stored null both return defaultValue. A value of the wrong type also
		// falls back, because the failed cast below is caught; for example, a boxed int read as
		// long gives defaultValue.
		if (!dict.TryGetValue(keyName, out v) || v == null) return defaultValue;
		try
		{
			return (T) v;
		}
		catch (System.Exception)
		{
			return defaultValue;
		}
	}
	public static T GetDefault<K,T>(this IDictionary<K, T> dict, K key, T defaultValue = default(T))
	{
		T v;
		if (!dict.TryGetValue(key, out v)) return defaultValue;
		return v;
	}
	public static T? GetNullable<T>(this IDictionary<string, object> dict, string keyName)
		where T : struct
	{
		object v;
		// Follows the same rules as GetDefault, except that null stands for an absent, null or
		// mistyped value.
		if (!dict.TryGetValue(keyName, out v) || v == null) return null;
		try
		{
			return (T) v;
		}
		catch (System.Exception)
		{
			return null;
		}
	}
	public static T? GetNullable<T>(this IDictionary<string, T> dict, string keyName)
		where T : struct
	{
		T v;
		if (!dict.TryGetValue(keyName, out v)) return null;
		return v;
	}
	public static object Get(this IDictionary<string, object> dict, string keyName)
	{
		object v;
		return !dict.TryGetValue(keyName, out v) ? null : v;
	}
	public static T Get<T>(this IDictionary<string, T> dict, string keyName, T defaultValue = default(T))
	{
		T v;
		return !dict.TryGetValue(keyName, out v) ? defaultValue : v;
	}
	public static void Set<TKey,TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue value)
	{
		if (dict.ContainsKey(key)) dict[key] = value;
		else dict.Add(key, value);
	}
}

}
