/*
 * Tests of XlsmReportExporter, which fills the Cal_Form_Template.xlsm template from a
 * CalibrationDraft and writes a macro-enabled workbook. The result is read twice. NPOI resolves
 * the template's defined names to cells to check each value written, and the zip archive is opened
 * to check raw package parts: the content type that keeps the workbook macro-enabled, and the
 * media images a custom logo replaces. The template is found in a ReportTemplates folder beside
 * the test binaries, and one test moves it away to get the missing-file error.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ForceView.Models;
using ForceView.Services;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Xunit;

namespace ForceView.Tests
{
    public class XlsmReportExporterTests
    {
        /// <summary>
        /// The values are chosen so that several change form on the sheet. The date becomes text,
        /// the capacity unit, monitor model and ThHL become numbers, and the placement mask becomes
        /// per-place 0 or 1 cells. Mask 325 is binary 101000101.
        /// </summary>
        private static CalibrationDraft CreateDraft()
        {
            var draft = new CalibrationDraft();
            draft.CustomerPressInfo.Company = "Acme Stamping";
            draft.CustomerPressInfo.PressNumber = "7";
            draft.CustomerPressInfo.PressCapacity = "400";
            draft.CustomerPressInfo.PressCapacityUnit = CapacityUnit.MetricTons;
            draft.CustomerPressInfo.CalibrationDate = new DateTime(2026, 12, 1);
            draft.TonnageMonitorInfo.Model = "ZT-4";
            draft.TonnageMonitorInfo.SerialNumber = "M-1234";
            draft.TonnageMonitorInfo.ZtThHL = "th.l";
            draft.LoadCellInfo.Cells[0].SerialNumber = "LC-001";
            draft.LoadCellInfo.PlacementMask = 325;
            draft.TonnageSensorsInfo.Sensors[1].Ratio = "x10";

            // Recorded out of order: the sheet lists them by hit number.
            foreach (int number in new[] { 3, 1, 2 })
            {
                var hit = new CalibrationHitRecord { HitNumber = number };
                hit.LoadCells.Channels[1] = 100 + number;
                hit.TonnageMonitor.Channels[0] = 400 + number;
                draft.HitRecords.Add(hit);
            }

            draft.TonnageSignatureInfo.XValues = new[] { 0.0, 1.0 };
            draft.TonnageSignatureInfo.Channels[1] = new[] { 1.0, 2.0 };
            return draft;
        }

        /// <summary>
        /// The target folder is new and random, so Export must create it and return the path it was
        /// given.
        /// </summary>
        private static string Export(CalibrationDraft draft)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "report.xlsm");
            Assert.Equal(path, new XlsmReportExporter().Export(draft, path));
            return path;
        }

        /// <summary>
        /// Resolves a defined name to the first cell of its area; gives null when that row or cell
        /// was never created.
        /// </summary>
        private static ICell Named(XSSFWorkbook workbook, string name)
        {
            CellReference reference = new AreaReference(workbook.GetName(name).RefersToFormula, NPOI.SS.SpreadsheetVersion.EXCEL2007).FirstCell;
            return workbook.GetSheet(reference.SheetName).GetRow(reference.Row)?.GetCell(reference.Col);
        }

        private static byte[] ReadEntry(ZipArchive archive, string name)
        {
            // GetEntry gives null for a missing entry, so asking for an absent part throws here.
            using (var stream = archive.GetEntry(name).Open())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        [Fact]
        public void ReportHoldsTheDraftInTheTemplatesNamedCells()
        {
            string path = Export(CreateDraft());

            using (var workbook = new XSSFWorkbook(new MemoryStream(File.ReadAllBytes(path))))
            {
                Assert.Equal("Acme Stamping", Named(workbook, "Front_Company").StringCellValue);
                // The date is written as ISO text, not as an Excel date number.
                Assert.Equal("2026-12-01", Named(workbook, "Front_Date").StringCellValue);
                Assert.Equal("400", Named(workbook, "Front_PressCapacity_Value").StringCellValue);
                Assert.Equal(2, Named(workbook, "Front_PressCapacity_Unit").NumericCellValue);
                Assert.Equal(2, Named(workbook, "Front_MonitorModel").NumericCellValue);
                Assert.Equal("M-1234", Named(workbook, "Front_MonitorSerial").StringCellValue);
                // S2 reads RR although the draft sets no location for that sensor.
                Assert.Equal("RR", Named(workbook, "Front_S2_Location").StringCellValue);
                Assert.Equal("x10", Named(workbook, "Front_S2_X1X10").StringCellValue);
                Assert.Equal("LC-001", Named(workbook, "Back_Cell1_Serial").StringCellValue);
                Assert.Equal(3, Named(workbook, "Back_ZT_ThHL").NumericCellValue);
                Assert.Equal(1, Named(workbook, "Back_Place_RF").NumericCellValue);
                Assert.Equal(0, Named(workbook, "Back_Place_C").NumericCellValue);

                // Hits were added as 3, 1, 2, yet rows H1 to H3 hold hits 1 to 3, so the exporter
                // sorts by hit number. Hit n gives 100+n in the LR load cell column and 400+n in
                // the monitor total.
                for (int row = 1; row <= 3; row++)
                {
                    Assert.Equal(100 + row, Named(workbook, "Front_H" + row + "_LC_LR").NumericCellValue);
                    Assert.Equal(400 + row, Named(workbook, "Front_H" + row + "_TM_Total").NumericCellValue);
                }

                // Only three hits exist, so the fourth row stays empty or absent.
                ICell unused = Named(workbook, "Front_H4_TM_Total");
                Assert.True(unused == null || unused.CellType == CellType.Blank);

                var signatureDrawing = ((XSSFSheet)workbook.GetSheet("Signature")).GetDrawingPatriarch();
                // The Signature sheet must hold a picture whose bytes equal
                // SignatureImageRenderer.Png.
                Assert.Contains(signatureDrawing.GetShapes().OfType<XSSFPicture>(),
                    picture => picture.PictureData.Data.SequenceEqual(SignatureImageRenderer.Png));
            }

            using (ZipArchive archive = ZipFile.OpenRead(path))
            {
                string contentTypes = System.Text.Encoding.UTF8.GetString(ReadEntry(archive, "[Content_Types].xml"));
                // The saved package must still declare the macro-enabled workbook content type.
                Assert.Contains("PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.ms-excel.sheet.macroEnabled.main+xml\"", contentTypes);
            }
        }

        [Fact]
        public void CustomLogoReplacesTheThreeTemplateImages()
        {
            string logo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // The bytes open with the JPEG header FF D8 FF E0 despite the .png name. The exporter
            // copies them unchanged into each image entry.
            File.WriteAllBytes(logo, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 });
            // This sets the shared application branding, so the finally block restores the default
            // for other tests.
            AppServices.ReportBranding.SetCustomLogo(logo);

            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(Export(new CalibrationDraft())))
                {
                    foreach (string image in new[] { "xl/media/image1.png", "xl/media/image2.png", "xl/media/image3.png" })
                    {
                        Assert.Equal(File.ReadAllBytes(logo), ReadEntry(archive, image));
                    }
                }
            }
            finally
            {
                AppServices.ReportBranding.RestoreDefault();
            }
        }

        [Fact]
        public void MissingTemplateIsReported()
        {
            string template = Path.Combine(AppContext.BaseDirectory, "ReportTemplates", "Cal_Form_Template.xlsm");
            string moved = template + ".moved";
            // The template is moved aside and moved back in the finally block, so later tests
            // still find it.
            File.Move(template, moved);

            try
            {
                Assert.Throws<FileNotFoundException>(() => Export(new CalibrationDraft()));
            }
            finally
            {
                File.Move(moved, template);
            }
        }
    }
}
