// Stand-in for the Office core type that ExcelPdfExporter uses; see Excel.cs beside this file.
namespace Microsoft.Office.Core
{
    public enum MsoAutomationSecurity
    {
        msoAutomationSecurityLow,
        msoAutomationSecurityByUI
    }
}
