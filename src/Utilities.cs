/*
 * A StringWriter over a caller's StringBuilder whose Encoding reports UTF-8. Writers that consult
 * it, such as an XML declaration, then state utf-8 instead of StringWriter's default UTF-16.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Reflection.Emit;
using System.ServiceModel;
using System.ServiceModel.Web;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;

namespace RENNOTIA.UploadServiceAPI
{
    public class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter(StringBuilder stringBuilder)
            : base(stringBuilder) { }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
