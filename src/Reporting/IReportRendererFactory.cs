/*
 * Creates report renderers through a single parameterless Create call.
 */
namespace Obrotro.LTSRAssistant.Reporting
{
    public interface IReportRendererFactory
    {
        IReportRenderer Create();
    }
}
