/*
 * Lists PDF export methods; None is 0, the enum's default value.
 */
namespace ForceView.Services
{
	public enum PdfExportMethod
	{
		None = 0,
		Excel = 1,
		BasicFallback = 2
	}
}
