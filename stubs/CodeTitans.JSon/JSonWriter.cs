// Stand-in for the CodeTitans.JSon library: only the writing members the installer calls, on Newtonsoft.Json.
using System.IO;
using Newtonsoft.Json;

namespace CodeTitans.JSon
{
    public interface IJSonWriter
    {
        void WriteArrayBegin();
        void WriteArrayEnd();
        void WriteObjectBegin();
        void WriteObjectEnd();
        void WriteMember(string name, string value);
        void WriteMember(string name, int value);
    }

    public class JSonWriter : IJSonWriter
    {
        private readonly StringWriter mText = new StringWriter();
        private readonly JsonTextWriter mWriter;

        public JSonWriter()
        {
            mWriter = new JsonTextWriter(mText);
        }

        public void WriteArrayBegin()
        {
            mWriter.WriteStartArray();
        }

        public void WriteArrayEnd()
        {
            mWriter.WriteEndArray();
        }

        public void WriteObjectBegin()
        {
            mWriter.WriteStartObject();
        }

        public void WriteObjectEnd()
        {
            mWriter.WriteEndObject();
        }

        public void WriteMember(string name, string value)
        {
            mWriter.WritePropertyName(name);
            mWriter.WriteValue(value);
        }

        public void WriteMember(string name, int value)
        {
            mWriter.WritePropertyName(name);
            mWriter.WriteValue(value);
        }

        public override string ToString()
        {
            mWriter.Flush();
            return mText.ToString();
        }
    }
}
