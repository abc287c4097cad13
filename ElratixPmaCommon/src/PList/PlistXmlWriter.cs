/*
 * Turns an object tree into deferred writers that emit an XML property list onto one shared
 * XmlWriter. Primitive values become single elements via the converter, while arrays and
 * dictionaries wrap their children's Actions in array or dict elements. Nothing is written until
 * the returned Actions are invoked, and they then write in child order.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Elratix.Pma.Common.PList
{
    public class PlistXmlWriter : BaseTreeFolder<object, Action>
    {
        private readonly IPrimitiveDataConverter<object, KeyValuePair<string, string>> _primitiveDataConverter;

        private XmlWriter _writer;

        public PlistXmlWriter(XmlWriter writer, IPrimitiveDataConverter<object, KeyValuePair<string, string>> primitiveDataConverter = null)
        {
            _writer = writer;
            // Without a converter, ToXmlCompatibleString supplies the element name and text for
            // each primitive.
            _primitiveDataConverter = primitiveDataConverter ?? new ToXmlCompatibleString();
            QtCompatible = false;
        }

        public bool QtCompatible { get; set; }

        public override Func<Action> SelectPrimitiveFolder(Object obj)
        {
            var f = _primitiveDataConverter.SelectPrimitiveFolder(obj);
            // A null from the converter means it cannot handle this object, and null is passed on
            // unchanged.
            return f == null
                       ? null
                       : new Func<Action>(() => new Action(() =>
                           {
                               // Conversion runs at write time; a pair ("integer", "5") writes
                               // <integer>5</integer>.
                               var plistKeyValue = f();
                               _writer.WriteElementString(plistKeyValue.Key, plistKeyValue.Value);
                           }));
        }

        protected override Action AsArray(IEnumerable<Action> l)
        {
            return () =>
            {
                _writer.WriteStartElement("array");
                // QtCompatible is read when the Action runs, not when it is built.
                if (QtCompatible)
                {
                    _writer.WriteAttributeString("QtType", "QVariantList");
                }
                foreach (var writer in l)
                {
                    writer();
                }
                _writer.WriteEndElement();
            };
        }

        protected override Action AsDictionary(IEnumerable<KeyValuePair<string, Action>> dict)
        {
            return () =>
            {
                _writer.WriteStartElement("dict");
                if (QtCompatible)
                {
                    _writer.WriteAttributeString("QtType", "QVariantHash");
                }

                foreach (var l in dict)
                {
                    // Throwing here leaves the dict start tag and earlier pairs already written.
                    if (String.IsNullOrEmpty(l.Key))
                    {
                        throw new ArgumentException("Key name can't be empty", "keyName");
                    }
                    // The key element precedes its value element, which is how plist pairs them.
                    _writer.WriteElementString("key", l.Key);
                    l.Value();
                }

                _writer.WriteEndElement();
            };
        }
    }
}
