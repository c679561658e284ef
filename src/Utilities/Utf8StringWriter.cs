using System.IO;
using System.Text;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// A StringWriter that declares UTF-8, so that XML saved through it says encoding="utf-8".
    /// </summary>
    public class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter(StringBuilder builder) : base(builder)
        {
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
