/*
 * Writes a report either to a stream in a chosen encoding or to a text writer.
 */
using System.IO;
using System.Text;

namespace Obrotro.LTSRAssistant.Reporting
{
    public interface IReportRenderer
    {
        void Render(Stream stream, Encoding encoding);
        void Render(TextWriter writer);

    }
}
