using System.Runtime.InteropServices;

namespace mshtml
{
	/// <summary>
	/// COM interop view of the base document interface; nothing here calls its members.
	/// </summary>
	[ComImport]
	[TypeIdentifier]
	[Guid("626FC520-A41E-11CF-A731-00A0C9082637")]
	public interface IHTMLDocument
	{
	}
}
