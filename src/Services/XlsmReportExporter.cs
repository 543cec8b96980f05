/*
 * Fills a macro-enabled Excel calibration report from a CalibrationDraft. It copies a template,
 * writes values into named cells with NPOI, and then edits the saved package's zip entries
 * directly. Export stages everything in a .tmp copy. WriteWorkbook loads that copy into memory,
 * writes each form section through named-range helpers, and collects dropdown and checkbox choices
 * in a dictionary keyed by linked cell address. It then saves to a .rewrite file that replaces the
 * .tmp, copies control, drawing, person and printer-setting parts back from the template, patches
 * the collected choices into control and VML XML, and swaps three media images for an optional
 * custom logo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using ForceView.Models;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace ForceView.Services
{
    /// <summary>
    /// Every helper is static and Export is the only instance member, so one instance can serve
    /// several exports; the only outside state read is AppServices.ReportBranding.
    /// </summary>
    public sealed class XlsmReportExporter
    {
        /// <summary>
        /// File name looked up under the ReportTemplates folder beside the application (see
        /// GetTemplatePath). The same file is both the starting copy and the source of the parts
        /// restored after NPOI saves.
        /// </summary>
        private const string TemplateFileName = "Cal_Form_Template.xlsm";

        /// <summary>
        /// Produces the report at outputFilePath and returns that same path. An existing report at
        /// that path is only deleted after the whole workbook has been built in a sibling .tmp
        /// file, so a failure while building leaves it in place. Besides the argument and template
        /// checks here, any exception from WriteWorkbook is rethrown after cleanup.
        /// </summary>
        public string Export(CalibrationDraft draft, string outputFilePath)
        {
            if (draft == null)
            {
                throw new ArgumentNullException(nameof(draft));
            }

            if (string.IsNullOrWhiteSpace(outputFilePath))
            {
                throw new ArgumentException("An output file path is required.", nameof(outputFilePath));
            }

            string templatePath = GetTemplatePath();
            if (!File.Exists(templatePath))
            {
                throw new FileNotFoundException("The calibration report template was not found.", templatePath);
            }

            // GetDirectoryName gives an empty string for a bare name such as "report.xlsm". In
            // that case no folder is created and the file lands in the current directory.
            string outputDirectory = Path.GetDirectoryName(outputFilePath);
            if (!string.IsNullOrWhiteSpace(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            // The staging name sits next to the output, e.g. Reports/A.xlsm becomes
            // Reports/A.xlsm.tmp, so the final File.Move stays within one folder. A leftover from
            // an earlier failed run is removed first.
            string tempFilePath = outputFilePath + ".tmp";

            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }

            try
            {
                // WriteWorkbook reads this copy, rebuilds it, and leaves the finished report under
                // the same tempFilePath.
                File.Copy(templatePath, tempFilePath, overwrite: true);
                WriteWorkbook(templatePath, tempFilePath, draft);

                // This two-argument File.Move throws when the destination exists, so any existing
                // report is deleted first.
                if (File.Exists(outputFilePath))
                {
                    File.Delete(outputFilePath);
                }

                File.Move(tempFilePath, outputFilePath);
                return outputFilePath;
            }
            catch
            {
                // Any failure, including a missing branding image or signature range raised inside
                // WriteWorkbook, removes the half-built temp file. A failing delete is swallowed
                // so that the original exception is the one rethrown.
                if (File.Exists(tempFilePath))
                {
                    try { File.Delete(tempFilePath); }
                    catch { /* Best-effort cleanup */ }
                }

                throw;
            }
        }

        /// <summary>
        /// Rewrites workingFilePath in place: NPOI fills the named cells, the result goes to a
        /// .rewrite sibling that then replaces the working file, and three zip passes follow on the
        /// saved package. templatePath is passed separately because RestoreTemplatePackageParts
        /// copies parts from the untouched template, not from the working copy NPOI has already
        /// rewritten.
        /// </summary>
        private static void WriteWorkbook(string templatePath, string workingFilePath, CalibrationDraft draft)
        {
            if (draft == null)
            {
                throw new ArgumentNullException(nameof(draft));
            }

            // The signature PNG is rendered before the workbook is opened. It stays null when
            // there is no signature data, and InsertSignatureImage is then skipped.
            byte[] signatureImageBytes = null;
            if (draft.TonnageSignatureInfo != null && draft.TonnageSignatureInfo.HasData())
            {
                var renderer = new SignatureImageRenderer();
                signatureImageBytes = renderer.RenderPng(draft.TonnageSignatureInfo);
            }

            // Maps a linked cell address to the integer choice to store in the form control linked
            // to that cell. AddNamedSelection writes plain keys such as "B12", with no sheet or $
            // signs, the same form NormalizeLinkedCell makes from a control's link. The comparer
            // ignores case, and a later add for the same cell replaces the earlier value.
            var selections = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Missing sections become empty objects so the mappings run without null checks. The
            // two mapped numbers are computed once and reused for the control selections added
            // below.
            var pressInfo = draft.CustomerPressInfo ?? new CustomerPressInfo();
            var monitorInfo = draft.TonnageMonitorInfo ?? new TonnageMonitorInfo();
            int pressCapacityUnitSelection = MapCapacityUnit(pressInfo.PressCapacityUnit);
            int monitorModelSelection = MapMonitorModel(monitorInfo.Model);

            // NPOI reads from this in-memory buffer rather than from the file, so no handle stays
            // open on workingFilePath and it can be deleted and replaced once the save finishes.
            byte[] originalWorkbookBytes = File.ReadAllBytes(workingFilePath);
            string rewrittenFilePath = workingFilePath + ".rewrite";

            if (File.Exists(rewrittenFilePath))
            {
                File.Delete(rewrittenFilePath);
            }

            try
            {
                using (var templateWorkbookStream = new MemoryStream(originalWorkbookBytes, writable: false))
                using (var workbook = new XSSFWorkbook(templateWorkbookStream))
                {
                    // Each section writes plain values into named cells. A name the template does
                    // not define is skipped without error.
                    WriteCustomerPressInfo(workbook, pressInfo);
                    WriteTonnageMonitorFront(workbook, monitorInfo);
                    WriteTonnageSensorsFront(workbook, draft.TonnageSensorsInfo);
                    WriteHitsFront(workbook, draft.HitRecords);

                    WriteLoadCellInfoBack(workbook, draft.LoadCellInfo);
                    WriteTonnageMonitorBack(workbook, monitorInfo);
                    WriteChecklistBack(workbook, draft.CalibrationChecklistInfo);

                    // Selections are only collected here and take effect later, when
                    // PatchDropdownSelections edits the saved file.
                    AddNamedSelection(workbook, selections, "Front_PressCapacity_Unit", pressCapacityUnitSelection);
                    AddNamedSelection(workbook, selections, "Front_MonitorModel", monitorModelSelection);
                    AddNamedSelection(workbook, selections, "Front_GainUnits", MapGainMode(draft.TonnageSensorsInfo?.GainMode));
                    AddBackSheetSelections(workbook, selections, monitorInfo, draft.CalibrationChecklistInfo);

                    if (signatureImageBytes != null && signatureImageBytes.Length > 0)
                    {
                        InsertSignatureImage(workbook, signatureImageBytes);
                    }

                    // Tells Excel to recalculate all formulas when the file is opened, so formulas
                    // that depend on the cells just written show current results.
                    workbook.SetForceFormulaRecalculation(true);

                    using (var output = new FileStream(rewrittenFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // The save goes to a separate .rewrite file, not over the working file the
                        // buffer came from.
                        workbook.Write(output, leaveOpen: false);
                    }
                }

                // The rewritten file replaces the working copy only after a successful save, and
                // the following passes open it by path. Restore must precede the dropdown patch
                // because it overwrites the same xl/ctrlProps and VML entries the patch edits.
                // Running it afterwards would wipe the selections.
                File.Delete(workingFilePath);
                File.Move(rewrittenFilePath, workingFilePath);
                RestoreTemplatePackageParts(templatePath, workingFilePath);
                PatchDropdownSelections(workingFilePath, selections);
                ApplyReportBranding(workingFilePath);
            }
            catch
            {
                // This cleanup covers only the .rewrite file; Export's own catch deletes the
                // working copy.
                if (File.Exists(rewrittenFilePath))
                {
                    try { File.Delete(rewrittenFilePath); }
                    catch { /* Best-effort cleanup */ }
                }

                throw;
            }
        }
        /// <summary>
        /// Swaps the template's media images for a custom logo when the app-wide branding service
        /// supplies one. With no service, no custom logo, or an empty byte array, the workbook is
        /// left as written.
        /// </summary>
        private static void ApplyReportBranding(string workbookPath)
        {
            var branding = AppServices.ReportBranding;
            if (branding == null || !branding.HasCustomLogo)
            {
                return;
            }

            var imageBytes = branding.GetCustomLogoBytes();
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return;
            }

            // The same logo bytes go into all three entries. Entry names are kept, so the drawings
            // that reference them now show the new content. If any of these names is missing,
            // ReplaceMediaImage throws and Export deletes the temp file.
            string[] entriesToReplace =
            {
                "xl/media/image1.png",
                "xl/media/image2.png",
                "xl/media/image3.png"
            };

            using (var fileStream = new FileStream(
                       workbookPath,
                       FileMode.Open,
                       FileAccess.ReadWrite,
                       FileShare.None))
            using (var archive = new ZipArchive(
                       fileStream,
                       ZipArchiveMode.Update))
            {
                foreach (var entryName in entriesToReplace)
                {
                    ReplaceMediaImage(
                        archive,
                        entryName,
                        imageBytes);
                }
            }
        }

        /// <summary>
        /// Replaces one entry's content in an archive opened for update. Invalid arguments return
        /// quietly, but a missing entry throws InvalidOperationException, so a template without the
        /// expected image fails the export instead of skipping the logo.
        /// </summary>
        private static void ReplaceMediaImage(
            ZipArchive archive,
            string entryName,
            byte[] imageBytes)
        {
            if (archive == null ||
                string.IsNullOrWhiteSpace(entryName) ||
                imageBytes == null ||
                imageBytes.Length == 0)
            {
                return;
            }

            var existingEntry = archive.GetEntry(entryName);

            if (existingEntry == null)
            {
                throw new InvalidOperationException(
                    "The calibration report template is missing " +
                    "the expected branding image: " + entryName);
            }

            // The old entry is deleted before creating the new one, so only one entry carries that
            // name afterwards.
            existingEntry.Delete();

            using (var entryStream = archive.CreateEntry(
                       entryName,
                       CompressionLevel.Optimal).Open())
            {
                entryStream.Write(imageBytes, 0, imageBytes.Length);
            }
        }
        /// <summary>
        /// Copies selected parts from the template over the package NPOI saved: the entries chosen
        /// by ShouldRestoreTemplateEntry. Each matching template entry replaces a same-named output
        /// entry, or is added if the output has none. Output entries the template lacks are left
        /// alone.
        /// </summary>
        private static void RestoreTemplatePackageParts(string templatePath, string workbookPath)
        {
            using (var templateStream = new FileStream(templatePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var templateArchive = new ZipArchive(templateStream, ZipArchiveMode.Read))
            using (var outputStream = new FileStream(workbookPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var outputArchive = new ZipArchive(outputStream, ZipArchiveMode.Update))
            {
                foreach (var entry in templateArchive.Entries
                             .Where(entry => ShouldRestoreTemplateEntry(entry.FullName))
                             .ToList())
                {
                    ReplaceArchiveEntry(entry, outputArchive);
                }
            }
        }

        /// <summary>
        /// Decides which template entries are copied back; matching ignores case. Whole folders are
        /// taken for xl/ctrlProps/, xl/persons/ and xl/printerSettings/. Drawings are limited to
        /// the exact names listed, so xl/drawings/drawing3.xml, for instance, keeps whatever NPOI
        /// wrote.
        /// </summary>
        private static bool ShouldRestoreTemplateEntry(string entryName)
        {
            if (string.IsNullOrWhiteSpace(entryName))
            {
                return false;
            }

            if (entryName.StartsWith("xl/ctrlProps/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(entryName, "xl/drawings/vmlDrawing1.vml", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entryName, "xl/drawings/vmlDrawing2.vml", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(entryName, "xl/drawings/drawing1.xml", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entryName, "xl/drawings/drawing2.xml", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entryName, "xl/drawings/_rels/drawing1.xml.rels", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entryName, "xl/drawings/_rels/drawing2.xml.rels", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (entryName.StartsWith("xl/persons/", StringComparison.OrdinalIgnoreCase) ||
                entryName.StartsWith("xl/printerSettings/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes any same-named destination entry, then streams the source bytes into a fresh
        /// entry, so the result holds exactly the template's content under that name.
        /// </summary>
        private static void ReplaceArchiveEntry(ZipArchiveEntry sourceEntry, ZipArchive destinationArchive)
        {
            var existingEntry = destinationArchive.GetEntry(sourceEntry.FullName);
            if (existingEntry != null)
            {
                existingEntry.Delete();
            }

            var replacementEntry = destinationArchive.CreateEntry(sourceEntry.FullName, CompressionLevel.Optimal);
            using (var sourceStream = sourceEntry.Open())
            using (var destinationStream = replacementEntry.Open())
            {
                sourceStream.CopyTo(destinationStream);
            }
        }

        /// <summary>
        /// Resolved against the application's base directory rather than the current working
        /// directory, e.g. &lt;base&gt;/ReportTemplates/Cal_Form_Template.xlsm.
        /// </summary>
        private static string GetTemplatePath()
        {
            return Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "ReportTemplates",
                TemplateFileName);
        }

        // ---------------------------------------------------------------
        //  Front_Cust_Press_Info
        // ---------------------------------------------------------------
        private static void WriteCustomerPressInfo(XSSFWorkbook workbook, CustomerPressInfo info)
        {
            // Each field goes to its named cell, and blank or whitespace values clear the cell
            // rather than leave template text behind. The calibration date is written as text in
            // year-month-day form, not as an Excel date value.
            info = info ?? new CustomerPressInfo();

            SetStringNamed(workbook, "Front_Company", info.Company);
            SetStringNamed(workbook, "Front_Address", info.Address);
            SetStringNamed(workbook, "Front_City", info.City);
            SetStringNamed(workbook, "Front_State", info.State);
            SetStringNamed(workbook, "Front_Zip", info.Zip);
            SetStringNamed(workbook, "Front_Contact", info.Contact);
            SetStringNamed(workbook, "Front_Phone", info.Phone);
            SetStringNamed(workbook, "Front_ServiceOrder", info.ServiceOrder);

            SetStringNamed(workbook, "Front_CalibratedBy", info.CalibratedBy);
            SetStringNamed(workbook, "Front_Date", info.CalibrationDate.ToString("yyyy-MM-dd"));
            SetStringNamed(workbook, "Front_PressMfg", info.PressManufacturer);
            SetStringNamed(workbook, "Front_PressNumber", info.PressNumber);
            SetStringNamed(workbook, "Front_PressModel", info.PressModel);

            // aliasing for template naming differences
            SetStringNamedAny(workbook, info.PressCapacity, "Front_PressCapacity_Value", "Front_PressCapacityValue");
            // The unit goes in as the number 1, 2 or 3. AddNamedSelection later stores the same
            // value for the control linked to Front_PressCapacity_Unit, and only that first name
            // is used there.
            SetIntNamedAny(workbook, MapCapacityUnit(info.PressCapacityUnit), "Front_PressCapacity_Unit", "Front_PressCapacityUnit");
        }

        // ---------------------------------------------------------------
        //  Front_Tonnage_Monitor
        // ---------------------------------------------------------------
        private static void WriteTonnageMonitorFront(XSSFWorkbook workbook, TonnageMonitorInfo info)
        {
            // The free-text model is reduced to a choice number by MapMonitorModel rather than
            // written as text; the same number is later used for the linked control.
            info = info ?? new TonnageMonitorInfo();

            SetStringNamed(workbook, "Front_MonitorMfg", info.Manufacturer);
            SetIntNamed(workbook, "Front_MonitorModel", MapMonitorModel(info.Model));
            SetStringNamed(workbook, "Front_MonitorSerial", info.SerialNumber);
        }

        // ---------------------------------------------------------------
        //  Front_Tonnage_Sensors
        // ---------------------------------------------------------------
        private static void WriteTonnageSensorsFront(XSSFWorkbook workbook, TonnageSensorsInfo info)
        {
            // Gain mode is stored as a number: 1 for blank, 2 when the text contains V-DC or VDC,
            // and 3 otherwise.
            info = info ?? new TonnageSensorsInfo();
            SetIntNamed(workbook, "Front_GainUnits", MapGainMode(info.GainMode));

            // Exactly four sensor slots are written. Missing or null entries become empty
            // TonnageSensorEntry objects, so unused slots are blanked; entries past the fourth are
            // ignored.
            var sensors = info.Sensors ?? new TonnageSensorEntry[0];

            for (int i = 0; i < 4; i++)
            {
                var sensor = (i < sensors.Length && sensors[i] != null)
                    ? sensors[i]
                    : new TonnageSensorEntry();

                int sensorNum = i + 1;
                string s = "Front_S" + sensorNum;
                // Each field tries the Front_S{n}_ name first and falls back to the alternative
                // Front_Sensor{n}_ name. Only the first name that exists is written, e.g. sensor
                // 2's gain goes to Front_S2_GainValue, or else to Front_Sensor2_Gain.
                string legacy = "Front_Sensor" + sensorNum;

                // The corner becomes LR, RR, LF or RF text; any other value gives an empty string,
                // which blanks the cell.
                SetStringNamedAny(workbook, GetCornerText(sensor.Location), s + "_Location", legacy + "_Location");
                SetStringNamedAny(workbook, sensor.Ratio, s + "_X1X10", legacy + "_X1X10");
                SetStringNamedAny(workbook, sensor.Filter, s + "_Filter", legacy + "_Filter");
                SetStringNamedAny(workbook, sensor.PointsPerTon, s + "_PtsPerTon", legacy + "_PtsPerTon");
                SetStringNamedAny(workbook, sensor.BalanceResistor, s + "_BalanceResistor", legacy + "_BalanceRes");
                SetStringNamedAny(workbook, sensor.GainValue, s + "_GainValue", legacy + "_Gain");
                SetStringNamedAny(workbook, sensor.PeakVoltage, s + "_PeakVoltage", legacy + "_PeakV");
                SetStringNamedAny(workbook, sensor.StartingTonnage, s + "_StartingTonnage", legacy + "_StartTons");
            }

            // SetStringNamedAny returns true as soon as a name exists, even when it only blanked
            // the cell. So the fixed cell B68 on sheet Front is used only when neither comment
            // name is defined.
            if (!SetStringNamedAny(workbook, info.Comments, "Front_Comments", "Front_SensorComments"))
            {
                SetStringCell(workbook, "Front", "B68", info.Comments);
            }
        }

        // ---------------------------------------------------------------
        //  Front_Hits_and_MoreHits (Front_H1..Front_H5 only)
        // ---------------------------------------------------------------
        private static void WriteHitsFront(XSSFWorkbook workbook, IList<CalibrationHitRecord> hits)
        {
            // All five hit rows are blanked first, so rows beyond the supplied hits don't keep
            // values from the template.
            ClearHitRows(workbook);

            if (hits == null || hits.Count == 0)
            {
                return;
            }

            // Null hits are dropped. Hits with a positive number come first in number order, and
            // those numbered zero or below go after them; ties are broken by RecordedAt. E.g. hit
            // numbers 3, 0, 1 come out as 1, 3, 0. At most five are kept, one for each of Front_H1
            // to Front_H5.
            var ordered = hits
                .Where(hit => hit != null)
                .OrderBy(hit => hit.HitNumber > 0 ? hit.HitNumber : int.MaxValue)
                .ThenBy(hit => hit.RecordedAt)
                .Take(5)
                .ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                var hit = ordered[i];
                int hitIndex = i + 1;
                string r = "Front_H" + hitIndex;

                // Load-cell channels 1 to 4 feed the LR, RR, LF and RF cells. A missing snapshot,
                // a short channel array, or a NaN or infinite reading blanks the cell.
                SetNumberNamedPreserveStyle(workbook, r + "_LC_LR", GetChannel(hit.LoadCells, 1));
                SetNumberNamedPreserveStyle(workbook, r + "_LC_RR", GetChannel(hit.LoadCells, 2));
                SetNumberNamedPreserveStyle(workbook, r + "_LC_LF", GetChannel(hit.LoadCells, 3));
                SetNumberNamedPreserveStyle(workbook, r + "_LC_RF", GetChannel(hit.LoadCells, 4));

                SetNumberNamedPreserveStyle(workbook, r + "_TM_LR", GetChannel(hit.TonnageMonitor, 1));
                SetNumberNamedPreserveStyle(workbook, r + "_TM_RR", GetChannel(hit.TonnageMonitor, 2));
                SetNumberNamedPreserveStyle(workbook, r + "_TM_LF", GetChannel(hit.TonnageMonitor, 3));
                SetNumberNamedPreserveStyle(workbook, r + "_TM_RF", GetChannel(hit.TonnageMonitor, 4));
                // Monitor channel 0 fills the total cell; channels 1 to 4 fill the corner cells in
                // the same order as the load cells.
                SetNumberNamedPreserveStyle(workbook, r + "_TM_Total", GetChannel(hit.TonnageMonitor, 0));
            }
        }

        // ---------------------------------------------------------------
        //  Back_Load_Cell_Information
        // ---------------------------------------------------------------
        private static void WriteLoadCellInfoBack(XSSFWorkbook workbook, LoadCellInfo info)
        {
            // A null section becomes an empty LoadCellInfo, so every named cell below is still
            // cleared rather than skipped.
            info = info ?? new LoadCellInfo();

            // Load cell information
            var cells = info.Cells ?? new LoadCellEntry[0];
            // Four load-cell slots are written regardless of array length. Missing or null entries
            // are padded with empty ones so their three cells are blanked, and entries past the
            // fourth are ignored.
            for (int i = 0; i < 4; i++)
            {
                var cell = (i < cells.Length && cells[i] != null)
                    ? cells[i]
                    : new LoadCellEntry();

                int cellNum = i + 1;
                SetStringNamed(workbook, "Back_Cell" + cellNum + "_Type", cell.Type);
                SetStringNamed(workbook, "Back_Cell" + cellNum + "_CapacityTons", cell.CapacityTons);
                SetStringNamed(workbook, "Back_Cell" + cellNum + "_Serial", cell.SerialNumber);
            }

            SetStringNamed(workbook, "Back_MonitorLocation", info.MonitorLocation);
            SetStringNamed(workbook, "Back_OpeningSDAU", info.OpeningSdau);
            // These three fields try a long name and then a short alias; only the first that
            // exists receives the value.
            SetStringNamedAny(workbook, info.ShutHeightAdjustment, "Back_ShutHeightAdjustment", "Back_ShutHeightAdj");
            SetStringNamed(workbook, "Back_StackupSource", info.StackupSource);
            SetStringNamedAny(workbook, info.XDimensionTypical, "Back_XDimensionTypical", "Back_XDimTypical");
            SetStringNamedAny(workbook, info.YDimensionTypical, "Back_YDimensionTypical", "Back_YDimTypical");

            // Placement reference
            WritePlacementValues(workbook, info.PlacementMask);
        }

        // ---------------------------------------------------------------
        //  Back_Tonnage_Monitor (checkbox selection + notes)
        // ---------------------------------------------------------------
        private static void WriteTonnageMonitorBack(XSSFWorkbook workbook, TonnageMonitorInfo info)
        {
            // Most settings here are two-way switches stored by MapTwoChoiceWithBlank as 1 blank,
            // 2 first option, 3 second option. AddBackSheetSelections repeats the same name and
            // option pairs so the linked controls match, and an edit to a pair here needs the same
            // edit there.
            info = info ?? new TonnageMonitorInfo();

            // Status goes to whichever of the two names exists first; see MapStatusUponArrival for
            // the numbers.
            SetIntNamedAny(workbook, MapStatusUponArrival(info.StatusUponArrival),
                "Back_MonitorStatusUponArrival", "Back_StatusUponArrival");

            SetStringNamed(workbook, "Back_MonitorNotes", info.Notes);

            // Sensor signal switches are written as 0 or 1 cells and are not added to the
            // selection dictionary.
            WriteSensorSignalConfiguration(workbook, info.SensorSignal);

            SetIntNamed(workbook, "Back_ZT_ThHL", MapTwoChoiceWithBlank(info.ZtThHL, "TH.H", "TH.L"));
            SetIntNamed(workbook, "Back_ZT_OffAz", MapTwoChoiceWithBlank(info.ZtOffAz, "OFF", "AZ"));
            SetIntNamed(workbook, "Back_ZT_OffPrb", MapTwoChoiceWithBlank(info.ZtOffPrb, "OFF", "PRB"));
            SetIntNamed(workbook, "Back_ZT_TrkPeak", MapTwoChoiceWithBlank(info.ZtTrkPeak, "TRK", "PEAK"));
            SetIntNamed(workbook, "Back_ZT_ZroGain", MapTwoChoiceWithBlank(info.ZtZroGain, "ZRO", "GAIN"));

            SetIntNamed(workbook, "Back_Res_MstrSlv", MapTwoChoiceWithBlank(info.ResolverMasterSlave, "MSTR", "SLV"));
            SetIntNamed(workbook, "Back_Res_Rot4", MapTwoChoiceWithBlank(info.ResolverRotation4, "OFF", "/4"));
            SetIntNamed(workbook, "Back_Res_Stat12", MapTwoChoiceWithBlank(info.ResolverStat1Div2, "OFF", "/2"));
            SetIntNamed(workbook, "Back_Res_Stat13", MapTwoChoiceWithBlank(info.ResolverStat1Div3, "OFF", "/3"));
            SetIntNamed(workbook, "Back_Res_Stat15", MapTwoChoiceWithBlank(info.ResolverStat1Div5, "OFF", "/5"));
            SetIntNamed(workbook, "Back_Res_Stat22", MapTwoChoiceWithBlank(info.ResolverStat2Div2, "OFF", "/2"));
            SetIntNamed(workbook, "Back_Res_Stat23", MapTwoChoiceWithBlank(info.ResolverStat2Div3, "OFF", "/3"));
            SetIntNamed(workbook, "Back_Res_Stat25", MapTwoChoiceWithBlank(info.ResolverStat2Div5, "OFF", "/5"));

            SetIntNamed(workbook, "Back_TT_RunCal", MapTwoChoiceWithBlank(info.TtRunCal, "RUN", "CAL"));
            SetIntNamed(workbook, "Back_TT_GainZro", MapTwoChoiceWithBlank(info.TtGainZero, "GAIN", "ZRO"));
            SetIntNamed(workbook, "Back_TT_TrkPk", MapTwoChoiceWithBlank(info.TtTrackPeak, "TRK", "PK"));
            SetIntNamed(workbook, "Back_TT_NcNo", MapTwoChoiceWithBlank(info.TtNormallyClosedOpen, "N.C.", "N.O."));

            SetStringNamed(workbook, "Back_OtherSettings", info.OtherSettings);
        }

        /// <summary>
        /// Writes twelve 0/1 cells. For each of the four sensors (array columns 0 to 3), array row
        /// 0 goes to _VC, row 1 to _LgSm and row 2 to _FIL. E.g. sensorSignal[1, 2] set to true
        /// puts 1 into Back_Sig_S3_LgSm.
        /// </summary>
        private static void WriteSensorSignalConfiguration(XSSFWorkbook workbook, bool[,] sensorSignal)
        {
            for (int sensor = 0; sensor < 4; sensor++)
            {
                int sensorNumber = sensor + 1;

                SetIntNamed(
                    workbook,
                    "Back_Sig_S" + sensorNumber + "_VC",
                    GetSensorSignalValue(sensorSignal, 0, sensor));

                SetIntNamed(
                    workbook,
                    "Back_Sig_S" + sensorNumber + "_LgSm",
                    GetSensorSignalValue(sensorSignal, 1, sensor));

                SetIntNamed(
                    workbook,
                    "Back_Sig_S" + sensorNumber + "_FIL",
                    GetSensorSignalValue(sensorSignal, 2, sensor));
            }
        }

        /// <summary>
        /// Returns 1 for a true element. A false element, a null array, or an index outside either
        /// dimension all give 0, so a smaller array leaves the extra cells at 0.
        /// </summary>
        private static int GetSensorSignalValue(bool[,] values, int row, int column)
        {
            if (values == null ||
                row < 0 ||
                column < 0 ||
                row >= values.GetLength(0) ||
                column >= values.GetLength(1))
            {
                return 0;
            }

            return values[row, column] ? 1 : 0;
        }

        // ---------------------------------------------------------------
        //  Back_Calibration_Checklist
        // ---------------------------------------------------------------
        private static void WriteChecklistBack(XSSFWorkbook workbook, CalibrationChecklistInfo info)
        {
            // The mapped numbers written here match those added for the controls in
            // AddBackSheetSelections. The trigger and delay settings and the communication address
            // are written as plain text.
            info = info ?? new CalibrationChecklistInfo();

            SetIntNamedAny(workbook, MapChecklistSensorsTorqued(info.SensorsTorqued),
                "Back_Check_SensorsTorqued", "Back_SensorsTorqued");

            SetIntNamedAny(workbook, MapChecklistTrigger(info.Trigger),
                "Back_Check_Trigger", "Back_Trigger");

            SetIntNamedAny(workbook, MapChecklistPressStops(info.PressStopsWithAlarm),
                "Back_Check_PressStopsWithAlarm", "Back_PressStopsWithAlarm");

            SetIntNamedAny(workbook, MapTwoChoiceWithBlank(info.CalibrationInsertFilledOut, "YES", "NO"),
                "Back_Check_CalInsertFilledOut", "Back_CalInsertFilledOut");

            SetIntNamedAny(workbook, MapTwoChoiceWithBlank(info.CalibrationStickerApplied, "YES", "NO"),
                "Back_Check_CalStickerApplied", "Back_CalStickerApplied");

            SetIntNamedAny(workbook, MapTwoChoiceWithBlank(info.SignatureCapturedAttached, "YES", "N/A"),
                "Back_Check_SignatureCapturedAttached", "Back_SignatureCaptured");

            SetStringNamedAny(workbook, info.TriggerSetting, "Back_Check_TriggerSetting", "Back_TriggerSetting");
            SetStringNamedAny(workbook, info.DelaySetting, "Back_Check_DelaySetting", "Back_DelaySetting");

            SetIntNamedAny(workbook, MapChecklistCalibrationMethod(info.CalibrationMethod),
                "Back_Check_CalMethod", "Back_CalMethod");

            SetStringNamedAny(workbook, info.CommunicationAddress, "Back_Check_ComAddress", "Back_ComAddress");
        }

        // ---------------------------------------------------------------
        //  Mapping helpers
        // ---------------------------------------------------------------
        private static int MapCapacityUnit(CapacityUnit unit)
        {
            // Capacity-unit choices: metric tons 2, kilonewtons 3, any other enum value 1.
            switch (unit)
            {
                case CapacityUnit.MetricTons: return 2;
                case CapacityUnit.Kilonewtons: return 3;
                default: return 1; // US tons
            }
        }

        /// <summary>
        /// Turns the free-text model into a choice number by substring tests on the trimmed
        /// upper-case text, so the order of tests matters. Blank gives 1 and unrecognized text
        /// gives 11. E.g. "ZT Slim 2" reaches the slim test and returns 3 before the digit test is
        /// tried, and "SLM R2" returns 4 even without ZT.
        /// </summary>
        private static int MapMonitorModel(string model)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return 1;
            }

            string normalized = model.Trim().ToUpperInvariant();

            if (normalized.Contains("SLM") && normalized.Contains("R2"))
            {
                return 4;
            }

            if (normalized.Contains("ZT") &&
                (normalized.Contains("SLM") || normalized.Contains("SLIM")))
            {
                return 3;
            }

            // ZT text with a 1, 2 or 4 anywhere lands here, e.g. "ZT-4" gives 2. ZT text without
            // those digits falls through to the later tests.
            if (normalized.Contains("ZT") &&
                (normalized.Contains("1") ||
                 normalized.Contains("2") ||
                 normalized.Contains("4")))
            {
                return 2;
            }

            if (normalized.Contains("TTLM"))
            {
                return 5;
            }

            if (normalized.Contains("PWI"))
            {
                return 6;
            }

            if (normalized.Contains("QUIK") || normalized.Contains("QUICK"))
            {
                return 7;
            }

            if (normalized.Contains("TQM"))
            {
                return 8;
            }

            if (normalized.Contains("N260") || normalized.Contains("N-260"))
            {
                return 9;
            }

            if (normalized.Contains("N600") || normalized.Contains("N-600"))
            {
                return 10;
            }

            return 11;
        }

        /// <summary>
        /// Blanks all nine number cells in each of the five hit rows; names the template lacks are
        /// skipped.
        /// </summary>
        private static void ClearHitRows(XSSFWorkbook workbook)
        {
            for (int i = 1; i <= 5; i++)
            {
                string r = "Front_H" + i;
                string[] names =
                {
                    r + "_LC_LR", r + "_LC_RR", r + "_LC_LF", r + "_LC_RF",
                    r + "_TM_LR", r + "_TM_RR", r + "_TM_LF", r + "_TM_RF",
                    r + "_TM_Total"
                };

                foreach (var name in names)
                {
                    SetNumberNamedPreserveStyle(workbook, name, null);
                }
            }
        }

        /// <summary>
        /// Writes a number into the named cell object already present in the sheet, so its template
        /// formatting is kept. Null, NaN and infinity clear the cell instead of being written.
        /// </summary>
        private static void SetNumberNamedPreserveStyle(XSSFWorkbook workbook, string rangeName, double? value)
        {
            var cell = ResolveNamedCell(workbook, rangeName);
            if (cell == null)
            {
                return;
            }

            if (!value.HasValue ||
                double.IsNaN(value.Value) ||
                double.IsInfinity(value.Value))
            {
                SetCellBlank(cell);
                return;
            }

            cell.SetCellValue(value.Value);
        }

        /// <summary>
        /// Reads one channel from a snapshot. It returns null for a null snapshot or array, an
        /// index outside the array, or a NaN or infinite reading, and null makes the caller blank
        /// the cell.
        /// </summary>
        private static double? GetChannel(CalibrationReadingSnapshot snapshot, int channel)
        {
            if (snapshot == null ||
                snapshot.Channels == null ||
                channel < 0 ||
                channel >= snapshot.Channels.Length)
            {
                return null;
            }

            double value = snapshot.Channels[channel];
            if (Double.IsNaN(value) || Double.IsInfinity(value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Each bit of placementMask drives one 0/1 cell: bit 0 LR, 1 RC, 2 RR, 3 L, 4 C, 5 R, 6
        /// LF, 7 FC, 8 RF. E.g. a mask of 257 (bits 0 and 8) sets LR and RF to 1 and the other
        /// seven to 0; bits 9 and up are ignored.
        /// </summary>
        private static void WritePlacementValues(XSSFWorkbook workbook, int placementMask)
        {
            SetPlacementValue(workbook, placementMask, 0, "Back_Place_LR", "Back_Placement_LR");
            SetPlacementValue(workbook, placementMask, 2, "Back_Place_RR", "Back_Placement_RR");
            SetPlacementValue(workbook, placementMask, 6, "Back_Place_LF", "Back_Placement_LF");
            SetPlacementValue(workbook, placementMask, 8, "Back_Place_RF", "Back_Placement_RF");

            SetPlacementValue(workbook, placementMask, 3, "Back_Place_L", "Back_Placement_L");
            SetPlacementValue(workbook, placementMask, 5, "Back_Place_R", "Back_Placement_R");
            SetPlacementValue(workbook, placementMask, 4, "Back_Place_C", "Back_Placement_C");
            SetPlacementValue(workbook, placementMask, 1, "Back_Place_RC", "Back_Placement_RC");
            SetPlacementValue(workbook, placementMask, 7, "Back_Place_FC", "Back_Placement_FC");
        }

        /// <summary>
        /// Tests one bit: for mask 5 and bit 2, 5 &amp; 4 = 4, so the cell gets 1. The value goes
        /// to the first of rangeNames that exists.
        /// </summary>
        private static void SetPlacementValue(XSSFWorkbook workbook, int placementMask, int bit, params string[] rangeNames)
        {
            bool active = (placementMask & (1 << bit)) != 0;
            int value = active ? 1 : 0;
            SetIntNamedAny(workbook, value, rangeNames);
        }

        /// <summary>
        /// Blank gives 1, text containing V-DC or VDC gives 2, and any other non-blank text gives
        /// 3.
        /// </summary>
        private static int MapGainMode(string gainMode)
        {
            if (string.IsNullOrWhiteSpace(gainMode))
            {
                return 1;
            }

            string normalized = gainMode.Trim().ToUpperInvariant();

            if (normalized.Contains("V-DC") || normalized.Contains("VDC"))
            {
                return 2;
            }

            return 3;
        }

        /// <summary>
        /// Only the four named corners produce text; every other value gives an empty string, which
        /// the writer turns into a blank cell.
        /// </summary>
        private static string GetCornerText(Corner corner)
        {
            switch (corner)
            {
                case Corner.LR: return "LR";
                case Corner.RR: return "RR";
                case Corner.LF: return "LF";
                case Corner.RF: return "RF";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Keywords are checked in order on trimmed upper-case text: WORKING 2, NEW 3, CORNER 4,
        /// VALUE 5, and blank is 1. The first match wins, so text holding both WORKING and NEW
        /// gives 2.
        /// </summary>
        private static int MapStatusUponArrival(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 1;
            }

            string normalized = value.Trim().ToUpperInvariant();

            if (normalized.Contains("WORKING")) return 2;
            if (normalized.Contains("NEW")) return 3;
            if (normalized.Contains("CORNER")) return 4;
            if (normalized.Contains("VALUE")) return 5;

            return 6; // Other
        }

        /// <summary>
        /// Blank is 1. Text with both YES and NEW is 2; otherwise any text containing NO is 3, and
        /// anything else is 4. E.g. "Yes" gives 4 and "No" gives 3.
        /// </summary>
        private static int MapChecklistSensorsTorqued(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 1;
            }

            string normalized = value.Trim().ToUpperInvariant();

            if (normalized.Contains("YES") && normalized.Contains("NEW")) return 2;
            if (normalized.Contains("NO")) return 3;

            return 4;
        }

        /// <summary>
        /// Blank is 1, then PROBE 2, THRESH 3, RESOL 4, and anything else 5. The stems let longer
        /// words such as "Threshold" and "Resolver" match.
        /// </summary>
        private static int MapChecklistTrigger(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 1;
            }

            string normalized = value.Trim().ToUpperInvariant();

            if (normalized.Contains("PROBE")) return 2;
            if (normalized.Contains("THRESH")) return 3;
            if (normalized.Contains("RESOL")) return 4;

            return 5;
        }

        /// <summary>
        /// Blank is 1, and exactly NO is 2. IMM is tested before TOP STOP, so text holding both
        /// gives 4. Unmatched text also returns 1, the same as blank.
        /// </summary>
        private static int MapChecklistPressStops(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 1;
            }

            string normalized = value.Trim().ToUpperInvariant();

            if (normalized == "NO") return 2;
            if (normalized.Contains("IMM")) return 4;
            if (normalized.Contains("TOP STOP")) return 3;

            return 1;
        }

        /// <summary>
        /// Blank is 1, any text containing ANALOG is 2, and everything else is 3.
        /// </summary>
        private static int MapChecklistCalibrationMethod(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 1;
            }

            string normalized = value.Trim().ToUpperInvariant();

            if (normalized.Contains("ANALOG"))
            {
                return 2;
            }

            return 3;
        }

        /// <summary>
        /// Three-state mapping: blank 1, option A 2, option B 3, no match 1. A value matches when
        /// it equals or contains the option, both trimmed and upper-cased, and A is tested first.
        /// E.g. with OFF and AZ, "az" gives 3, "Off" gives 2, and text holding both gives 2. An
        /// empty option matches only by equality, which a non-blank value never meets.
        /// </summary>
        private static int MapTwoChoiceWithBlank(string value, string optionA, string optionB)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 1;
            }

            string normalized = value.Trim().ToUpperInvariant();
            string a = optionA == null ? string.Empty : optionA.Trim().ToUpperInvariant();
            string b = optionB == null ? string.Empty : optionB.Trim().ToUpperInvariant();

            if (normalized == a || (!string.IsNullOrWhiteSpace(a) && normalized.Contains(a)))
            {
                return 2;
            }

            if (normalized == b || (!string.IsNullOrWhiteSpace(b) && normalized.Contains(b)))
            {
                return 3;
            }

            return 1;
        }

        /// <summary>
        /// Writes text to a fixed address on a sheet found by name, creating the row and cell if
        /// needed. A missing workbook, sheet or address does nothing, and blank text clears the
        /// cell.
        /// </summary>
        private static void SetStringCell(XSSFWorkbook workbook, string sheetName, string cellAddress, string value)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(sheetName) || string.IsNullOrWhiteSpace(cellAddress))
            {
                return;
            }

            var sheet = workbook.GetSheet(sheetName);
            if (sheet == null)
            {
                return;
            }

            var reference = new CellReference(cellAddress);
            var row = sheet.GetRow(reference.Row) ?? sheet.CreateRow(reference.Row);
            var cell = row.GetCell(reference.Col) ?? row.CreateCell(reference.Col);

            if (string.IsNullOrWhiteSpace(value))
            {
                SetCellBlank(cell);
                return;
            }

            cell.SetCellValue(value);
        }

        /// <summary>
        /// Opens the saved package once for update and applies the collected selections to both
        /// kinds of control storage, the ctrlProps XML and the VML drawings. The file is not opened
        /// at all when no selection was collected.
        /// </summary>
        private static void PatchDropdownSelections(string workbookPath, IDictionary<string, int> selections)
        {
            if (string.IsNullOrWhiteSpace(workbookPath) ||
                selections == null ||
                selections.Count == 0)
            {
                return;
            }

            using (var fileStream = new FileStream(
                       workbookPath,
                       FileMode.Open,
                       FileAccess.ReadWrite,
                       FileShare.None))
            using (var archive = new ZipArchive(
                       fileStream,
                       ZipArchiveMode.Update))
            {
                PatchControlProperties(archive, selections);
                PatchVmlDropdowns(archive, selections);
            }
        }

        /// <summary>
        /// Looks up the named range, takes its first cell, and records selection under that cell's
        /// plain address; a name pointing at Back!$C$12 is stored under C12. Names that are absent,
        /// empty or unparseable add nothing.
        /// </summary>
        private static void AddNamedSelection(
            XSSFWorkbook workbook,
            IDictionary<string, int> selections,
            string rangeName,
            int selection)
        {
            if (workbook == null || selections == null || string.IsNullOrWhiteSpace(rangeName))
            {
                return;
            }

            var name = workbook.GetName(rangeName);
            if (name == null || string.IsNullOrWhiteSpace(name.RefersToFormula))
            {
                return;
            }

            try
            {
                var reference = new NPOI.SS.Util.AreaReference(
                    name.RefersToFormula,
                    NPOI.SS.SpreadsheetVersion.EXCEL2007);

                var first = reference.FirstCell;
                if (first == null)
                {
                    return;
                }

                // Rebuilt from row and column only, dropping the sheet name and $ signs, so the
                // key has the form NormalizeLinkedCell gives a control's link.
                string normalizedLink = new CellReference(first.Row, first.Col).FormatAsString();
                selections[normalizedLink] = selection;
            }
            catch
            {
                // Keep export resilient if a named range is malformed.
            }
        }

        /// <summary>
        /// Repeats the value mappings of WriteTonnageMonitorBack and WriteChecklistBack, but
        /// records them as control selections. The cell writers stop at the first existing alias,
        /// whereas here both status names and every checklist alias are recorded, so whichever
        /// names the template defines get their controls set.
        /// </summary>
        private static void AddBackSheetSelections(
            XSSFWorkbook workbook,
            IDictionary<string, int> selections,
            TonnageMonitorInfo monitorInfo,
            CalibrationChecklistInfo checklistInfo)
        {
            monitorInfo = monitorInfo ?? new TonnageMonitorInfo();
            checklistInfo = checklistInfo ?? new CalibrationChecklistInfo();

            AddNamedSelection(workbook, selections, "Back_MonitorStatusUponArrival", MapStatusUponArrival(monitorInfo.StatusUponArrival));
            AddNamedSelection(workbook, selections, "Back_StatusUponArrival", MapStatusUponArrival(monitorInfo.StatusUponArrival));

            AddNamedSelection(workbook, selections, "Back_ZT_ThHL", MapTwoChoiceWithBlank(monitorInfo.ZtThHL, "TH.H", "TH.L"));
            AddNamedSelection(workbook, selections, "Back_ZT_OffAz", MapTwoChoiceWithBlank(monitorInfo.ZtOffAz, "OFF", "AZ"));
            AddNamedSelection(workbook, selections, "Back_ZT_OffPrb", MapTwoChoiceWithBlank(monitorInfo.ZtOffPrb, "OFF", "PRB"));
            AddNamedSelection(workbook, selections, "Back_ZT_TrkPeak", MapTwoChoiceWithBlank(monitorInfo.ZtTrkPeak, "TRK", "PEAK"));
            AddNamedSelection(workbook, selections, "Back_ZT_ZroGain", MapTwoChoiceWithBlank(monitorInfo.ZtZroGain, "ZRO", "GAIN"));

            AddNamedSelection(workbook, selections, "Back_Res_MstrSlv", MapTwoChoiceWithBlank(monitorInfo.ResolverMasterSlave, "MSTR", "SLV"));
            AddNamedSelection(workbook, selections, "Back_Res_Rot4", MapTwoChoiceWithBlank(monitorInfo.ResolverRotation4, "OFF", "/4"));
            AddNamedSelection(workbook, selections, "Back_Res_Stat12", MapTwoChoiceWithBlank(monitorInfo.ResolverStat1Div2, "OFF", "/2"));
            AddNamedSelection(workbook, selections, "Back_Res_Stat13", MapTwoChoiceWithBlank(monitorInfo.ResolverStat1Div3, "OFF", "/3"));
            AddNamedSelection(workbook, selections, "Back_Res_Stat15", MapTwoChoiceWithBlank(monitorInfo.ResolverStat1Div5, "OFF", "/5"));
            AddNamedSelection(workbook, selections, "Back_Res_Stat22", MapTwoChoiceWithBlank(monitorInfo.ResolverStat2Div2, "OFF", "/2"));
            AddNamedSelection(workbook, selections, "Back_Res_Stat23", MapTwoChoiceWithBlank(monitorInfo.ResolverStat2Div3, "OFF", "/3"));
            AddNamedSelection(workbook, selections, "Back_Res_Stat25", MapTwoChoiceWithBlank(monitorInfo.ResolverStat2Div5, "OFF", "/5"));

            AddNamedSelection(workbook, selections, "Back_TT_RunCal", MapTwoChoiceWithBlank(monitorInfo.TtRunCal, "RUN", "CAL"));
            AddNamedSelection(workbook, selections, "Back_TT_GainZro", MapTwoChoiceWithBlank(monitorInfo.TtGainZero, "GAIN", "ZRO"));
            AddNamedSelection(workbook, selections, "Back_TT_TrkPk", MapTwoChoiceWithBlank(monitorInfo.TtTrackPeak, "TRK", "PK"));
            AddNamedSelection(workbook, selections, "Back_TT_NcNo", MapTwoChoiceWithBlank(monitorInfo.TtNormallyClosedOpen, "N.C.", "N.O."));

            AddNamedSelectionAny(workbook, selections, MapChecklistSensorsTorqued(checklistInfo.SensorsTorqued), "Back_Check_SensorsTorqued", "Back_SensorsTorqued");
            AddNamedSelectionAny(workbook, selections, MapChecklistTrigger(checklistInfo.Trigger), "Back_Check_Trigger", "Back_Trigger");
            AddNamedSelectionAny(workbook, selections, MapChecklistPressStops(checklistInfo.PressStopsWithAlarm), "Back_Check_PressStopsWithAlarm", "Back_PressStopsWithAlarm");
            AddNamedSelectionAny(workbook, selections, MapTwoChoiceWithBlank(checklistInfo.CalibrationInsertFilledOut, "YES", "NO"), "Back_Check_CalInsertFilledOut", "Back_CalInsertFilledOut");
            AddNamedSelectionAny(workbook, selections, MapTwoChoiceWithBlank(checklistInfo.CalibrationStickerApplied, "YES", "NO"), "Back_Check_CalStickerApplied", "Back_CalStickerApplied");
            AddNamedSelectionAny(workbook, selections, MapTwoChoiceWithBlank(checklistInfo.SignatureCapturedAttached, "YES", "N/A"), "Back_Check_SignatureCapturedAttached", "Back_SignatureCaptured");
            AddNamedSelectionAny(workbook, selections, MapChecklistCalibrationMethod(checklistInfo.CalibrationMethod), "Back_Check_CalMethod", "Back_CalMethod");
        }

        /// <summary>
        /// Records the same selection for every name given; names that don't resolve add nothing.
        /// </summary>
        private static void AddNamedSelectionAny(
            XSSFWorkbook workbook,
            IDictionary<string, int> selections,
            int selection,
            params string[] rangeNames)
        {
            if (rangeNames == null)
            {
                return;
            }

            foreach (var name in rangeNames)
            {
                AddNamedSelection(workbook, selections, name, selection);
            }
        }

        /// <summary>
        /// Places the signature PNG on the sheet named in Sig_ImageAnchor, stretched between the
        /// Sig_ImageAnchor and Sig_ImageBR cells. Unlike the value writers, a missing range or
        /// sheet throws here and fails the whole export.
        /// </summary>
        private static void InsertSignatureImage(XSSFWorkbook workbook, byte[] pngBytes)
        {
            if (workbook == null || pngBytes == null || pngBytes.Length == 0)
            {
                return;
            }

            var anchorReference = ResolveNamedReference(workbook, "Sig_ImageAnchor");
            var bottomRightReference = ResolveNamedReference(workbook, "Sig_ImageBR");

            if (anchorReference == null)
            {
                throw new InvalidOperationException(
                    "The Sig_ImageAnchor named range was not found in the report template.");
            }

            if (bottomRightReference == null)
            {
                throw new InvalidOperationException(
                    "The Sig_ImageBR named range was not found in the report template.");
            }

            var sheet = workbook.GetSheet(anchorReference.SheetName);
            if (sheet == null)
            {
                throw new InvalidOperationException(
                    "The Signature worksheet was not found.");
            }

            // AddPicture stores the bytes in the package and returns the index that CreatePicture
            // needs. The drawing patriarch is the sheet's drawing layer that holds the picture.
            int pictureIndex = workbook.AddPicture(pngBytes, PictureType.PNG);
            var drawing = sheet.CreateDrawingPatriarch();
            var helper = workbook.GetCreationHelper();

            var anchor = helper.CreateClientAnchor();
            // Both corners come from the first cell of each named range. With all four offsets
            // zero, the picture runs from the top-left of the anchor cell to the top-left of the
            // Sig_ImageBR cell. E.g. anchor B2 and BR F8 cover columns B to E and rows 2 to 7.
            anchor.Col1 = anchorReference.Col;
            anchor.Row1 = anchorReference.Row;
            anchor.Col2 = bottomRightReference.Col;
            anchor.Row2 = bottomRightReference.Row;

            anchor.Dx1 = 0;
            anchor.Dy1 = 0;
            anchor.Dx2 = 0;
            anchor.Dy2 = 0;

            drawing.CreatePicture(anchor, pictureIndex);
        }

        /// <summary>
        /// Returns the first cell of a named range, carrying the sheet name when the formula
        /// includes one. It returns null for a missing name, an empty formula, or a formula
        /// AreaReference cannot parse. Unlike ResolveNamedCell, it creates no rows or cells.
        /// </summary>
        private static NPOI.SS.Util.CellReference ResolveNamedReference(
            XSSFWorkbook workbook,
            string rangeName)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(rangeName))
            {
                return null;
            }

            var name = workbook.GetName(rangeName);
            if (name == null || string.IsNullOrWhiteSpace(name.RefersToFormula))
            {
                return null;
            }

            try
            {
                var reference = new NPOI.SS.Util.AreaReference(
                    name.RefersToFormula,
                    NPOI.SS.SpreadsheetVersion.EXCEL2007);

                return reference.FirstCell;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Sets the sel attribute on the root of each xl/ctrlProps XML part whose linked cell has a
        /// collected selection. The fmlaLink attribute is read unqualified first, then in the
        /// namespace declared here. Only parts with a match are rewritten, through WriteXmlEntry.
        /// </summary>
        private static void PatchControlProperties(
            ZipArchive archive,
            IDictionary<string, int> selections)
        {
            XNamespace relationshipNamespace =
                "http://schemas.microsoft.com/office/spreadsheetml/2009/9/main";

            // The entry list is copied with ToList because WriteXmlEntry deletes and adds entries
            // in this same archive while the loop runs.
            foreach (var entry in archive.Entries
                                         .Where(entry =>
                                             entry.FullName.StartsWith(
                                                 "xl/ctrlProps/",
                                                 StringComparison.OrdinalIgnoreCase) &&
                                             entry.FullName.EndsWith(
                                                 ".xml",
                                                 StringComparison.OrdinalIgnoreCase))
                                         .ToList())
            {
                var document = ReadXmlEntry(entry);

                var checkBox = document.Root;
                if (checkBox == null)
                {
                    continue;
                }

                var fmlaLink =
                    checkBox.Attribute("fmlaLink") ??
                    checkBox.Attribute(relationshipNamespace + "fmlaLink");

                if (fmlaLink == null)
                {
                    continue;
                }

                // Lookup uses the case-insensitive dictionary built in WriteWorkbook, so "c12" and
                // "C12" find the same selection.
                string normalizedLink =
                    NormalizeLinkedCell(fmlaLink.Value);

                int selection;

                if (!selections.TryGetValue(
                        normalizedLink,
                        out selection))
                {
                    continue;
                }

                // The new sel replaces any earlier value. Parts with no matching link keep the
                // template's value.
                checkBox.SetAttributeValue(
                    "sel",
                    selection);

                WriteXmlEntry(
                    archive,
                    entry.FullName,
                    document);
            }
        }
        /// <summary>
        /// Does the same for VML drawings. In each .vml under xl/drawings/, every ClientData of
        /// object type Drop whose FmlaLink matches a collected cell gets its Sel element set, and
        /// one is added when absent. A drawing is rewritten only if at least one dropdown in it
        /// changed.
        /// </summary>
        private static void PatchVmlDropdowns(
ZipArchive archive,
            IDictionary<string, int> selections)
        {
            var vmlNamespace =
                (XNamespace)
                    "urn:schemas-microsoft-com:office:excel";

            // Copied with ToList for the same reason as in PatchControlProperties: entries are
            // replaced during the loop.
            foreach (var entry in archive.Entries
                                         .Where(entry =>
                                             entry.FullName.StartsWith(
                                                 "xl/drawings/",
                                                 StringComparison.OrdinalIgnoreCase) &&
                                             entry.FullName.EndsWith(
                                                 ".vml",
                                                 StringComparison.OrdinalIgnoreCase))
                                         .ToList())
            {
                var document = ReadXmlEntry(entry);

                bool changed = false;

                foreach (var clientData in
                         document.Descendants(
                             vmlNamespace + "ClientData"))
                {
                    var objectType =
                        clientData.Attribute("ObjectType");

                    if (objectType == null ||
                        !string.Equals(
                            objectType.Value,
                            "Drop",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var fmlaLink =
                        clientData.Element(
                            vmlNamespace + "FmlaLink");

                    if (fmlaLink == null)
                    {
                        continue;
                    }

                    string normalizedLink =
                        NormalizeLinkedCell(
                            fmlaLink.Value);

                    int selection;

                    if (!selections.TryGetValue(
                            normalizedLink,
                            out selection))
                    {
                        continue;
                    }

                    // An existing Sel element is updated where it is; a missing one is appended at
                    // the end of ClientData.
                    var selectionElement =
                        clientData.Element(
                            vmlNamespace + "Sel");

                    if (selectionElement == null)
                    {
                        selectionElement =
                            new XElement(
                                vmlNamespace + "Sel");

                        clientData.Add(
                            selectionElement);
                    }

                    selectionElement.Value =
                        selection.ToString();

                    changed = true;
                }

                if (changed)
                {
                    WriteXmlEntry(
                        archive,
                        entry.FullName,
                        document);
                }
            }
        }
        /// <summary>
        /// Reduces a link to an upper-case address with no $ signs or sheet prefix, e.g.
        /// "'Back'!$c$12" becomes C12. Blank gives an empty string, which never matches a key. A
        /// trailing "!" with nothing after it leaves the text as it is.
        /// </summary>
        private static string NormalizeLinkedCell(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string normalized =
                value.Trim()
                     .Replace("$", string.Empty)
                     .ToUpperInvariant();

            int sheetDelimiter =
                normalized.LastIndexOf('!');

            if (sheetDelimiter >= 0 &&
                sheetDelimiter < normalized.Length - 1)
            {
                normalized =
                    normalized.Substring(
                        sheetDelimiter + 1);
            }

            return normalized;
        }

        /// <summary>
        /// Loads an entry as XML, keeping whitespace so untouched text survives the round trip. The
        /// entry stream is closed before callers delete the entry.
        /// </summary>
        private static XDocument ReadXmlEntry(
          ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            {
                return XDocument.Load(
                    stream,
                    LoadOptions.PreserveWhitespace);
            }
        }

        /// <summary>
        /// Replaces an entry with the serialized document, deleting the old entry first so only one
        /// entry carries the name. Formatting is disabled, so no indentation is added on save.
        /// </summary>
        private static void WriteXmlEntry(
            ZipArchive archive,
            string entryName,
            XDocument document)
        {
            var existingEntry = archive.GetEntry(entryName);

            if (existingEntry != null)
            {
                existingEntry.Delete();
            }

            using (var stream = archive.CreateEntry(
                    entryName,
                    CompressionLevel.Optimal).Open())
            {
                document.Save(
                    stream,
                    SaveOptions.DisableFormatting);
            }
        }
        /// <summary>
        /// Writes text to a named cell, clearing it for null or whitespace; a name that cannot be
        /// resolved is skipped.
        /// </summary>
        private static void SetStringNamed(XSSFWorkbook workbook, string rangeName, string value)
        {
            var cell = ResolveNamedCell(workbook, rangeName);
            if (cell == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                SetCellBlank(cell);
                return;
            }

            cell.SetCellValue(value);
        }

        /// <summary>
        /// Writes to the first of rangeNames that resolves and returns true, leaving later aliases
        /// untouched. It returns false when none resolves, so callers can pick a fallback, as the
        /// sensor comments do.
        /// </summary>
        private static bool SetStringNamedAny(XSSFWorkbook workbook, string value, params string[] rangeNames)
        {
            if (rangeNames == null)
            {
                return false;
            }

            foreach (var name in rangeNames)
            {
                var cell = ResolveNamedCell(workbook, name);
                if (cell == null)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(value))
                {
                    SetCellBlank(cell);
                }
                else
                {
                    cell.SetCellValue(value);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the integer as a numeric cell value; an unresolved name is ignored.
        /// </summary>
        private static void SetIntNamed(XSSFWorkbook workbook, string rangeName, int value)
        {
            var cell = ResolveNamedCell(workbook, rangeName);
            if (cell != null)
            {
                cell.SetCellValue(value);
            }
        }

        /// <summary>
        /// Integer counterpart of SetStringNamedAny: the first resolving name wins, and the result
        /// says whether any did.
        /// </summary>
        private static bool SetIntNamedAny(XSSFWorkbook workbook, int value, params string[] rangeNames)
        {
            if (rangeNames == null)
            {
                return false;
            }

            foreach (var name in rangeNames)
            {
                var cell = ResolveNamedCell(workbook, name);
                if (cell == null)
                {
                    continue;
                }

                cell.SetCellValue(value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shared lookup behind every named-cell writer. It finds the defined name, parses its
        /// formula as an Excel 2007 area, and returns the top-left cell, creating the row and cell
        /// if the sheet has none there. It returns null when the name is missing or empty, the
        /// formula doesn't parse, the reference has no sheet name, or that sheet doesn't exist.
        /// </summary>
        private static ICell ResolveNamedCell(XSSFWorkbook workbook, string rangeName)
        {
            if (workbook == null || string.IsNullOrWhiteSpace(rangeName))
            {
                return null;
            }

            var name = workbook.GetName(rangeName);
            if (name == null || string.IsNullOrWhiteSpace(name.RefersToFormula))
            {
                return null;
            }

            AreaReference reference;
            try
            {
                reference = new AreaReference(name.RefersToFormula, NPOI.SS.SpreadsheetVersion.EXCEL2007);
            }
            catch
            {
                return null;
            }

            var first = reference.FirstCell;
            if (first == null || string.IsNullOrWhiteSpace(first.SheetName))
            {
                return null;
            }

            var sheet = workbook.GetSheet(first.SheetName);
            if (sheet == null)
            {
                return null;
            }

            var row = sheet.GetRow(first.Row) ?? sheet.CreateRow(first.Row);
            var cell = row.GetCell(first.Col) ?? row.CreateCell(first.Col);
            return cell;
        }

        /// <summary>
        /// Clears the value by switching the cell to the blank type; the cell object itself stays
        /// in its row.
        /// </summary>
        private static void SetCellBlank(ICell cell)
        {
            if (cell == null)
            {
                return;
            }

            cell.SetCellType(CellType.Blank);
        }
    }
}
