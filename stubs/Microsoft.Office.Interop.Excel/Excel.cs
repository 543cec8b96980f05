// Stand-in for Microsoft.Office.Interop.Excel: declares only what ExcelPdfExporter uses. Nothing
// implements these interfaces, so without the real interop assembly Excel is never driven.
namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        bool Visible { get; set; }
        bool DisplayAlerts { get; set; }
        bool ScreenUpdating { get; set; }
        bool EnableEvents { get; set; }
        bool AskToUpdateLinks { get; set; }
        Microsoft.Office.Core.MsoAutomationSecurity AutomationSecurity { get; set; }
        Workbooks Workbooks { get; }
        bool Ready { get; }
        XlCalculationState CalculationState { get; }

        object Run(object Macro, object Arg1, object Arg2, object Arg3, object Arg4, object Arg5,
            object Arg6, object Arg7, object Arg8, object Arg9, object Arg10, object Arg11,
            object Arg12, object Arg13, object Arg14, object Arg15, object Arg16, object Arg17,
            object Arg18, object Arg19, object Arg20, object Arg21, object Arg22, object Arg23,
            object Arg24, object Arg25, object Arg26, object Arg27, object Arg28, object Arg29,
            object Arg30);

        void CalculateFull();
        void Quit();
    }

    public interface Workbooks
    {
        Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format,
            object Password, object WriteResPassword, object IgnoreReadOnlyRecommended,
            object Origin, object Delimiter, object Editable, object Notify, object Converter,
            object AddToMru, object Local, object CorruptLoad);
    }

    public interface Workbook
    {
        string Name { get; }

        void Save();
        void Close(object SaveChanges, object Filename, object RouteWorkbook);

        void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality,
            object IncludeDocProperties, object IgnorePrintAreas, object From, object To,
            object OpenAfterPublish, object FixedFormatExtClassPtr);
    }

    /// <summary>
    /// Only xlDone is declared here, while Excel's enum also has xlCalculating and xlPending.
    /// </summary>
    public enum XlCalculationState
    {
        xlDone
    }

    /// <summary>
    /// Excel also defines xlTypeXPS; this stub offers only the PDF type.
    /// </summary>
    public enum XlFixedFormatType
    {
        xlTypePDF
    }

    public enum XlFixedFormatQuality
    {
        xlQualityStandard
    }
}
