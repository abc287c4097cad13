// Stand-in for the MSHTML engine (a renderer that can't be had here). It does no layout: the
// document's body text is its written HTML with the tags dropped and character entities decoded.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace mshtml
{
	public class HTMLDocument : IHTMLDocument2
	{
		readonly StringBuilder _html = new StringBuilder();
		HTMLBodyElement _body;

		public IHTMLElement body
		{
			get { return _body; }
		}

		public void write(params object[] psarray)
		{
			foreach (var item in psarray)
				_html.Append(item);
		}

		/// <summary>
		/// Ends the document and builds its body.
		/// </summary>
		public void close()
		{
			var html = _html.ToString();
			var bodyMatch = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			var text = Regex.Replace(bodyMatch.Success ? bodyMatch.Groups[1].Value : html, "<[^>]*>", string.Empty);
			_body = new HTMLBodyElement { outerText = WebUtility.HtmlDecode(text) };
		}
	}

	class HTMLBodyElement : IHTMLElement
	{
		public string outerText { get; set; }
	}
}
