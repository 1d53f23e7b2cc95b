// Stand-in for TinyJSON, handing on to Newtonsoft.Json: Parse gives null on bad text, Get is false
// for a missing key, Dump writes through a handler.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TinyJSON
{
    public class JSON
    {
        public interface Readable
        {
            bool Read(Object o);
        }

        public struct Value
        {
            internal JToken token;

            public Object AsObject()
            {
                var o = token as JObject;
                return o == null ? null : new Object { o = o };
            }
        }

        public class Object
        {
            internal JObject o;

            public bool Get(string key, ref string value)
            {
                var token = o[key];
                if (token == null || token.Type != JTokenType.String) return false;
                value = (string)token;
                return true;
            }
        }

        public class Handler
        {
            private readonly StringWriter output = new StringWriter();
            private readonly JsonTextWriter writer;

            internal Handler()
            {
                writer = new JsonTextWriter(output);
            }

            public void StartTable()
            {
                writer.WriteStartObject();
            }

            public void EndTable()
            {
                writer.WriteEndObject();
            }

            public void Key(string key)
            {
                writer.WritePropertyName(key);
            }

            public void Int(int value)
            {
                writer.WriteValue(value);
            }

            public void String(string value)
            {
                writer.WriteValue(value);
            }

            public string Flush()
            {
                writer.Flush();
                return output.ToString();
            }
        }

        public Value? Parse(string text)
        {
            if (text == null) return null;
            try
            {
                return new Value { token = JToken.Parse(text) };
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }

        public string Dump(Func<Handler, string> write)
        {
            return write(new Handler());
        }
    }

    public static class JSONExt
    {
        public static bool Get(JSON.Object o, string key, ref uint value)
        {
            var token = o.o[key];
            if (token == null || token.Type != JTokenType.Integer) return false;
            value = (uint)token;
            return true;
        }
    }
}
