using System;
using ForceView.Models;
using PdfSharp.Fonts;

namespace ForceView.Services
{
    /// <summary>
    /// Writes the XLSM report, then has Excel turn it into the PDF. Where Excel is missing or its
    /// export fails, the basic PDF is written instead. A failure writing the XLSM or the basic PDF
    /// reaches the caller.
    /// </summary>
    public sealed class ReportExportService
    {
        static ReportExportService()
        {
            // Set once, before PDFsharp touches any font.
            GlobalFontSettings.FontResolver = new WindowsFontResolver();
        }

        public ReportExportResult Export(CalibrationDraft draft, string xlsmPath, string pdfPath)
        {
            var result = new ReportExportResult
            {
                XlsmFilePath = new XlsmReportExporter().Export(draft, xlsmPath),
                PdfFilePath = pdfPath
            };

            var excelExporter = new ExcelPdfExporter();
            if (excelExporter.IsExcelAvailable())
            {
                try
                {
                    excelExporter.Export(result.XlsmFilePath, pdfPath);
                    result.PdfMethod = PdfExportMethod.Excel;
                    return result;
                }
                catch (Exception exception)
                {
                    result.ExcelExportException = exception;
                }
            }

            new BasicPdfExporter().Export(draft, pdfPath);
            result.PdfMethod = PdfExportMethod.BasicFallback;
            result.UsedFallback = true;
            return result;
        }
    }
}
