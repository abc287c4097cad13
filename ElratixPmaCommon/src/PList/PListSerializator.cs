using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Elratix.Pma.Common.PList
{
	/// <summary>
	/// Reads and writes XML property lists. Dictionaries are read as Dictionary&lt;string, object&gt;
	/// with their keys in order, arrays as List&lt;object&gt;, data as Base64Tag.
	/// </summary>
	public class PListSerializator
	{
		/// <summary>
		/// Gives the value of a &lt;plist&gt; element.
		/// </summary>
		public object Read(XmlNode plist)
		{
			return ReadValue(plist.ChildNodes.OfType<XmlElement>().First());
		}

		/// <summary>
		/// Parses plist text and gives its root dictionary. The DOCTYPE is not fetched.
		/// </summary>
		public IDictionary<string, object> Read(string xml)
		{
			var doc = new XmlDocument { XmlResolver = null };
			doc.LoadXml(xml);
			return Read(doc.SelectSingleNode("/plist")) as IDictionary<string, object>;
		}

		public void ToXml(object root, Stream output)
		{
			var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
			using (var writer = XmlWriter.Create(output, settings))
			{
				writer.WriteStartDocument();
				writer.WriteDocType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);
				writer.WriteStartElement("plist");
				writer.WriteAttributeString("version", "1.0");
				new ObjectTreeWalker<Action>().Walk(root, new PlistXmlWriter(writer))();
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
		}

		/// <summary>
		/// The consumer gets the whole document's bytes, and its result is returned.
		/// </summary>
		public T ToXml<T>(object root, Func<byte[], T> consumer)
		{
			using (var output = new MemoryStream())
			{
				ToXml(root, output);
				return consumer(output.ToArray());
			}
		}

		static object ReadValue(XmlElement node)
		{
			switch (node.Name)
			{
				case "dict":
					var dict = new Dictionary<string, object>();
					string key = null;
					foreach (var child in node.ChildNodes.OfType<XmlElement>())
					{
						// Each value follows the key element that names it.
						if (child.Name == "key")
							key = child.InnerText;
						else
							dict.Add(key, ReadValue(child));
					}
					return dict;
				case "array":
					return node.ChildNodes.OfType<XmlElement>().Select(ReadValue).ToList();
				case "string":
					return node.InnerText;
				case "integer":
					return XmlConvert.ToInt64(node.InnerText);
				case "real":
					return XmlConvert.ToDouble(node.InnerText);
				case "true":
					return true;
				case "false":
					return false;
				case "date":
					return XmlConvert.ToDateTime(node.InnerText, XmlDateTimeSerializationMode.Utc);
				case "data":
					return new Base64Tag(new string(node.InnerText.Where(c => !char.IsWhiteSpace(c)).ToArray()));
				default:
					throw new FormatException(string.Format("Unknown plist element <{0}>", node.Name));
			}
		}
	}

	public static class PListDictionaryExtensions
	{
		/// <summary>
		/// Gives the array under the key, or null when it is missing; a missing required array
		/// throws.
		/// </summary>
		public static IList<object> GetArray(this IDictionary<string, object> dict, string key, bool required = false)
		{
			return Required(dict.Get(key) as IList<object>, key, required);
		}

		/// <summary>
		/// Gives the dictionary under the key, or null when it is missing; a missing required
		/// dictionary throws.
		/// </summary>
		public static IDictionary<string, object> GetDict(this IDictionary<string, object> dict, string key, bool required = false)
		{
			return Required(dict.Get(key) as IDictionary<string, object>, key, required);
		}

		static T Required<T>(T value, string key, bool required) where T : class
		{
			if (value == null && required)
				throw new KeyNotFoundException(string.Format("Required plist key '{0}' is missing", key));
			return value;
		}
	}
}
