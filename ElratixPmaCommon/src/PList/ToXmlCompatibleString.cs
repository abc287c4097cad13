/*
 * Decides how one object becomes a plist-style pair of element name and text. Integers map to
 * "integer" and floating types to "real". Strings map to "string", dates to "date" and Base64Tag
 * values to "data". Booleans become an element named "true" or "false" with null text.
 * SelectPrimitiveFolder does not convert right away: it returns a function that builds the pair
 * when called, or null for types it does not handle. Converters registered with AddConverter are
 * consulted first, in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Elratix.Pma.Common.PList
{
    public class ToXmlCompatibleString : IPrimitiveDataConverter<object, KeyValuePair<string, string>>
    {
        #region IPrimitiveDataConverter Members

        public Func<KeyValuePair<string, string>> SelectPrimitiveFolder(object input)
        {
            if (_additionalConverters != null)
            {
                // FirstOrDefault pulls from the lazy Select, so converters after the first
                // non-null answer are never invoked.
                var res = _additionalConverters.Select(f => f(input)).FirstOrDefault(r => r != null);
                if (res != null) return res;
            }
            // A null input throws here, since GetType is called on it.
            var type = input.GetType();
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                    return () => MakePair("integer", XmlConvert.ToString((byte) input));

                case TypeCode.UInt16:
                    return () => MakePair("integer", XmlConvert.ToString((UInt16) input));

                case TypeCode.UInt32:
                    return () => MakePair("integer", XmlConvert.ToString((UInt32) input));

                case TypeCode.UInt64:
                    return () => MakePair("integer", XmlConvert.ToString((UInt64) input));

                case TypeCode.SByte:
                    return () => MakePair("integer", XmlConvert.ToString((SByte) input));

                case TypeCode.Int16:
                    return () => MakePair("integer", XmlConvert.ToString((Int16) input));

                case TypeCode.Int32:
                    return () => MakePair("integer", XmlConvert.ToString((Int32) input));

                case TypeCode.Int64:
                    return () => MakePair("integer", XmlConvert.ToString((Int64) input));

                case TypeCode.Single:
                    return () => MakePair("real", XmlConvert.ToString((Single) input));

                case TypeCode.Double:
                    return () => MakePair("real", XmlConvert.ToString((Double) input));

                case TypeCode.Decimal:
                    return () =>
                               	{
                               		var d = (decimal) input;
                               		// A decimal with a fraction, such as 2.5m, becomes real "2.5".
                               		// A whole value such as 3.00m becomes integer "3". Abs handles
                               		// negatives, where -2.5m % 1 gives -0.5m.
                               		return (Math.Abs(d%decimal.One) > Decimal.Zero)
                               		       	? MakePair("real", XmlConvert.ToString(d))
                               		       	: MakePair("integer", XmlConvert.ToString(Decimal.Round(d)));
                               	};

                case TypeCode.String:
                    return () => MakePair("string", input.ToString());

                case TypeCode.Boolean:
                    return () => MakePair((bool) input ? "true" : "false", null);

                case TypeCode.DateTime:

                    // The round-trip "o" format keeps fractional seconds and the DateTimeKind
                    // information.
                    return () => MakePair("date", ((DateTime) input).ToString("o"));
                default:
                    // Types without a TypeCode of their own arrive here as Object; any of them
                    // other than Base64Tag fall through to return null.
                    if (type == typeof (Base64Tag))
                        return () => MakePair("data", ((Base64Tag) input).Base64String);
                    break;
            }

            return null;
        }

        public void AddConverter(Func<object, Func<KeyValuePair<string, string>>> conv)
        {
            if (conv == null) throw new ArgumentNullException("conv");
            if (_additionalConverters == null)
                _additionalConverters = new List<Func<object, Func<KeyValuePair<string, string>>>>();

            _additionalConverters.Add(conv);
        }

        #endregion

        #region Private & protected members

        private List<Func<object, Func<KeyValuePair<string, string>>>> _additionalConverters;

        private static KeyValuePair<string, string> MakePair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }

        #endregion
    }
}
