/*
 * Converts Bloomberg API messages into one JSON object, optionally writing each message's text to
 * its own file first. Each message's root element is merged into the shared ResponseJObject by a
 * recursive walk. Elements with a scalar value become properties, sequences and choices become
 * nested objects, and arrays become JArrays filled from the element's values. Properties that
 * already exist are reused, so results from several messages, such as partial responses, collect
 * under the same names.
 */
using System;
using System.IO;
using System.Linq;

using Bloomberglp.Blpapi;

using Newtonsoft.Json.Linq;


namespace Bloomberg.ApiService
{
    public class ApiResponseConverter
    {
        #region Public properties
        /// <summary>
        /// Accumulates across every ProcessMessages call on the same instance; this class never
        /// resets it.
        /// </summary>
        public JObject ResponseJObject = new JObject();
        public string DumpResponseToFilePath { get; set; }
        #endregion

        #region Public methods


        public void ProcessMessages(System.Collections.Generic.IEnumerable<Message> messages)
        {
            // Materialized once so the dump and the conversion see the same messages and a lazy
            // sequence is not enumerated twice.
            var messageList = messages.ToList();

            if (!String.IsNullOrWhiteSpace(DumpResponseToFilePath))
            {
                int count = 0;
                foreach (var m in messageList)
                {
                    // The path is a format string taking the message index: resp{0}.txt gives
                    // resp0.txt, resp1.txt and so on. A path without {0} sends every message to
                    // the same file, which ends up holding only the last one.
                    var filePath = String.Format(DumpResponseToFilePath, count);

                    File.Delete(filePath);

                    File.WriteAllText(filePath, m.ToString());

                    count++;
                }
            }

            messageList.Select(m => m.AsElement)
                       .ToList()
                       .ForEach(e => { ProcessBlpApiElementIntoJObject(e, ResponseJObject); });
        }
        #endregion Public methods

        #region Private methods
        /// <summary>
        /// Merges one element into token under the element's name. When the name is missing from an
        /// object token, a scalar is stored as a JValue and anything else gets a new JObject or
        /// JArray. When the name exists, the existing token is reused and only descended into, so a
        /// repeated scalar keeps its first value while a later array appends items to the existing
        /// JArray.
        /// </summary>
        private void ProcessBlpApiElementIntoJObject(Element element, JToken token)
        {
            string elementName = element.Name?.ToString() ?? "UNKNOWN";

            var obj = token as JObject;
            JToken subToken = null;

            // A non-object token, such as a JArray, never gets the lookup.
            if ((obj == null) ||
                !obj.TryGetValue(elementName,
                                 StringComparison.InvariantCulture,
                                 out subToken))
            {
                var elementValue = GetElementValue(element);

                // Sequences, choices and elements without values give null here, so they become
                // containers. Arrays always become containers, even when their datatype has a
                // scalar reader.
                if ((elementValue != null) && !element.IsArray)
                {
                    token[elementName] = new JValue(elementValue);
                }
                else
                {
                    // An array item that is itself an array is filled in place, as a JArray
                    // takes no named property.
                    subToken = !element.IsArray
                               ? new JObject()
                               : (token as JArray) ?? new JArray();

                    if (subToken != token)
                    {
                        token[elementName] = subToken;
                    }
                }
            }

            // subToken is null after a scalar was stored, so only containers, new or found, are
            // descended into.
            if ((subToken != null) &&
                (element.NumElements > 0))
            {
                element.Elements
                       .ToList()
                       .ForEach(e => { ProcessBlpApiElementIntoJObject(e, subToken); });
            }

            var jArray = subToken as JArray;
            if (jArray != null)
            {
                // Array items come from the element's values, not from its sub-elements. A complex
                // item gets a fresh JObject, or a JArray when the item is itself an array, and a
                // string is added as a plain value.
                for (int index = 0;
                     index < element.NumValues;
                     index++)
                {
                    var arrayElementValue = element.GetValue(index);
                    var arrayElementAsBlpApiElement = arrayElementValue as Element;
                    var arrayElementAsString = arrayElementValue as String;

                    if (arrayElementAsBlpApiElement != null)
                    {
                        var newSubToken = !arrayElementAsBlpApiElement.IsArray
                                          ? new JObject()
                                          : (JToken)new JArray();

                        jArray.Add(newSubToken);

                        ProcessBlpApiElementIntoJObject(arrayElementAsBlpApiElement,
                                                        newSubToken);
                    }
                    else if (arrayElementAsString != null)
                    {
                        jArray.Add(new JValue(arrayElementAsString));
                    }
                    else
                    {
                        // Any other kind of item ends the whole conversion with this exception.
                        throw new ApplicationException("arrayElementValue is not an Element");
                    }
                }
            }
        }

        /// <summary>
        /// Returns a boxed scalar for the datatypes with a typed reader, the string form for any
        /// other scalar datatype, and null for SEQUENCE, CHOICE or an element with no values. The
        /// null is what makes the caller build a nested container.
        /// </summary>
        private object GetElementValue(Element element)
        {
            object o = null;
            if (element.NumValues > 0)
            {
                switch (element.Datatype)
                {
                    case Schema.Datatype.BOOL:
                        o = element.GetValueAsBool();
                        break;
                    case Schema.Datatype.FLOAT32:
                        o = element.GetValueAsFloat32();
                        break;
                    case Schema.Datatype.FLOAT64:
                        o = element.GetValueAsFloat64();
                        break;
                    case Schema.Datatype.INT32:
                        o = element.GetValueAsInt32();
                        break;
                    case Schema.Datatype.INT64:
                        o = element.GetValueAsInt64();
                        break;
                    case Schema.Datatype.SEQUENCE:
                        break;
                    case Schema.Datatype.CHOICE:
                        break;
                    default:
                        o = element.GetValueAsString();
                        break;
                }
            }

            return o;
        }
        #endregion
    }
}
