namespace Elratix.Pma.Common.PList
{
	/// <summary>
	/// Base64 text of a plist &lt;data&gt; element.
	/// </summary>
	public class Base64Tag
	{
		public Base64Tag(string base64String)
		{
			Base64String = base64String;
		}

		public string Base64String { get; private set; }
	}
}
