/*
 * Gives a minimal COM interop view of an MSHTML element with only outerText, marshalled as a BSTR
 * both ways. Getter and setter share one DispId.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace mshtml
{
	[ComImport]
	[TypeIdentifier]
	[Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B")]
	public interface IHTMLElement
	{
		[DispId(-2147417083)]
		string outerText
		{
			[DispId(-2147417083)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(-2147417083)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: MarshalAs(UnmanagedType.BStr)]
			[param: In]
			set;
		}
	}
}
