/*
 * Gives a COM interop view of an MSHTML document with only body, write and close. The Guid with
 * TypeIdentifier matches the COM interface, and each member is dispatched by its DispId.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace mshtml
{
	[ComImport]
	[TypeIdentifier]
	[Guid("332C4425-26CB-11D0-B483-00C04FD90119")]
	public interface IHTMLDocument2 : IHTMLDocument
	{
		[DispId(1004)]
		IHTMLElement body
		{
			[DispId(1004)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1054)]
		void write([In] params object[] psarray);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1057)]
		void close();
	}
}
