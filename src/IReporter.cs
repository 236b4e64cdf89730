/*
 * A report producer; Report receives a ReporterContext to work through.
 */
namespace Diagnostics
{
	public interface IReporter
	{
		void Report(ReporterContext context);
	}
}
