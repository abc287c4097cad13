/*
 * String helpers: conversion between SecureString and string, a control-character check,
 * whitespace collapsing and small null-tolerant wrappers.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Elratix.Pma.Common
{
	public static class StringExtensions
	{
		public static string ConvertToUnsecureString(this SecureString securePassword)
		{
			if (securePassword == null)
				return null;

			var ptr = System.IntPtr.Zero;

			try
			{
				// The unmanaged copy is zeroed and freed in the finally block even if building the
				// managed string fails.
				ptr = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
				return Marshal.PtrToStringUni(ptr);
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(ptr);
			}
		}

		public static SecureString ConvertToSecureString(this string secure)
		{
			var result = new SecureString();

			foreach (var c in secure)
				result.AppendChar(c);

			result.MakeReadOnly();

			return result;
		}

		public static bool IsContainSystemChars(this string input)
		{
			if (input == null) return false;

			for (int i = 0; i < input.Length; i++)
			{
				// Only values below 32, the C0 control codes such as tab and newline, count; DEL
				// (127) does not.
				if (input[i] < 32)
					return true;
			}
			return false;
		}

		public static string RemoveDuplicateCharacters(this string input)
		{
			if (input == null) return null;

			// Each character's first occurrence is kept, so "banana" gives "ban".
			return new string(input.ToCharArray().Distinct().ToArray());
		}


		public static string AppendTrailingCharacter(this string path, char charToAppend)
		{
			// Null, empty or whitespace-only paths are returned unchanged.
			return !string.IsNullOrWhiteSpace(path) && path[path.Length-1] != charToAppend
				? path + charToAppend.ToString()
				: path;
		}

		public static string PrependTrailingCharacter(this string path, char charToPrepend)
		{
			return !string.IsNullOrWhiteSpace(path) && path[0] != charToPrepend
				? charToPrepend.ToString() + path
				: path;
		}

		public static string GetNullableStrText(this string str)
		{
			return str ?? string.Empty;
		}

		public static string GetTrimmedString(this string str)
		{
			return str == null ? null : str.Trim();
		}

		public static bool IsNullOrWhiteSpace(this string s)
		{
			return string.IsNullOrWhiteSpace(s);
		}

		public static bool IsNullOrEmpty(this string s)
		{
			return string.IsNullOrEmpty(s);
		}

		/// <summary>
		/// Returns false when either string is null or empty, so an empty value never matches.
		/// </summary>
		public static bool Contains(this string source, string value, System.StringComparison cmp)
		{
			return !source.IsNullOrEmpty() &&
			       !value.IsNullOrEmpty() &&
			       source.IndexOf(value, cmp) >= 0;
		}

		/// <summary>
		/// Collapses whitespace runs to single spaces and drops leading and trailing whitespace, so
		/// "  a \t b  " gives "a b". start holds the index where the current word began, or -1
		/// between words, and len is the current index. A word is copied, followed by one space,
		/// when whitespace ends it. A trailing space left by a final whitespace run is removed
		/// after the loop.
		/// </summary>
		public static string Simplified(this string str)
		{
			if (str.IsNullOrEmpty()) return str;
			var sb = new StringBuilder();
			var len = 0;
			var start = -1;
			foreach (var c in str)
			{
				if (char.IsWhiteSpace(c))
				{
					if (start != -1)
					{
						sb.Append(str.Substring(start, len - start));
						sb.Append(' ');
						start = -1;
					}
				}
				else
				{
					if (start == -1)
						start = len;
				}

				++len;
			}
			if (start != -1)
				sb.Append(str.Substring(start, len - start));
			else if (sb.Length > 0) sb.Remove(sb.Length-1, 1);
			return sb.ToString();
		}
	}
}
