// Stand-in for the CodeTitans.JSon library: only the reading members the installer calls, on Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace CodeTitans.JSon
{
    public interface IJSonObject
    {
        IJSonObject this[string name] { get; }
        IJSonObject this[int index] { get; }
        int Length { get; }
        string StringValue { get; }
        int Int32Value { get; }
    }

    public class JSonReader
    {
        public IJSonObject ReadAsJSonObject(string text)
        {
            return new JSonObject(JToken.Parse(text));
        }

        private class JSonObject : IJSonObject
        {
            private readonly JToken mToken;

            public JSonObject(JToken token)
            {
                mToken = token;
            }

            // a missing member throws
            public IJSonObject this[string name]
            {
                get
                {
                    JToken member = ((JObject)mToken)[name];
                    if (member == null)
                    {
                        throw new KeyNotFoundException("No member " + name);
                    }
                    return new JSonObject(member);
                }
            }

            public IJSonObject this[int index]
            {
                get { return new JSonObject(((JArray)mToken)[index]); }
            }

            public int Length
            {
                get { return ((JContainer)mToken).Count; }
            }

            public string StringValue
            {
                get { return mToken.Type == JTokenType.Null ? null : Convert.ToString(((JValue)mToken).Value, CultureInfo.InvariantCulture); }
            }

            public int Int32Value
            {
                get { return Convert.ToInt32(((JValue)mToken).Value, CultureInfo.InvariantCulture); }
            }
        }
    }
}
