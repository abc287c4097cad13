/*
 * Maps Windows major and minor version numbers to a small enum. The string and int overloads join
 * the two parts into a float such as 6.1 before the comparison ladder. The running system's value
 * is computed once, lazily, the first time OperatingSystemVersion is read.
 */
using System;
using System.Globalization;
// ReSharper disable InconsistentNaming

namespace Elratix.Pma.Common
{
	public static class OsVersion
	{
		#region OSVersionEnum enum

		public enum OSVersionEnum
		{
			Unknown = 0,
			NT4 = 1,
			Win2000 = 2,
			XP = 3,
			Win2003 = 4,
			Vista = 5,
			Windows7 = 6,
			Windows8 = 7,
			Newer = 8
		} ;

		#endregion

		/// <summary>
		/// The Lazy defers reading Environment.OSVersion until first use and caches the mapped
		/// value for all later reads.
		/// </summary>
		private static readonly Lazy<OSVersionEnum> _osVersion;

		static OsVersion()
		{
			_osVersion = new Lazy<OSVersionEnum>(() =>
													 {
														 var os = Environment.OSVersion;
														 return GetOSVersion(os.Version.Major, os.Version.Minor);
													 });
		}

		public static OSVersionEnum OperatingSystemVersion
		{
			get
			{
				return _osVersion.Value;	
			}
		}

		public static OSVersionEnum GetOSVersion(string majorVer, string minorVer)
		{
			return GetOSVersion(Single.Parse(String.Format("{0}.{1}",majorVer, minorVer), CultureInfo.InvariantCulture));
		}

		public static OSVersionEnum GetOSVersion(int majorVer, int minorVer)
		{
			return GetOSVersion(Single.Parse(String.Format("{0}.{1}", majorVer, minorVer), CultureInfo.InvariantCulture));
		}

		public static OSVersionEnum GetOSVersion(float verNum)
		{

			// Any value above 6.2, such as 6.3 or 10.0, is reported as Newer. Below that only
			// exact matches count, so an unlisted value such as 5.5 returns Unknown.
			if (verNum > 6.2f)
			// looks as if it's a newer version
				return OSVersionEnum.Newer;

			//best used reverse sequential
			if (verNum == 6.2f)
				return OSVersionEnum.Windows8;
			if (verNum == 6.1f)
				return OSVersionEnum.Windows7;
			if (verNum == 6.0f)
				return OSVersionEnum.Vista;
			if (verNum == 5.2f)
				return OSVersionEnum.Win2003;
			if (verNum == 5.1f)
				return OSVersionEnum.XP;
			if (verNum == 5.0f)
				return OSVersionEnum.Win2000;
			if (verNum == 4.0f)
				return OSVersionEnum.NT4;

			return OSVersionEnum.Unknown;
		}
	}
}
