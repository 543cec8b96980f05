using System;

namespace ForceView.Services
{
    public sealed class ReportExportResult
    {
        public string XlsmFilePath { get; set; }

        public string PdfFilePath { get; set; }

        public PdfExportMethod PdfMethod { get; set; }

        /// <summary>
        /// Null when Excel was not available; set when Excel was tried and its export failed.
        /// </summary>
        public Exception ExcelExportException { get; set; }

        public bool UsedFallback { get; set; }
    }
}
