/*
 * Builds a PDF calibration report from a CalibrationDraft using MigraDoc and saves it to a given
 * path. Export first writes up to four PNG images to the temp folder: branding, signature,
 * linearity chart and placement diagram. It then builds the document through CreateDocument,
 * renders it, saves it, and deletes the images in a finally block. Each page builder calls
 * CreateSection, which starts a new page and repeats the logo, title and page-number footer.
 * Missing parts of the draft are replaced with empty model objects so that every table still
 * prints its labels. Image blocks are left out when their temp file was not produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Resources;
using ForceView.Models;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;

namespace ForceView.Services
{
    /// <summary>
    /// Holds no instance state; every Export call builds its own Document and its own GUID-named
    /// temp images.
    /// </summary>
    public sealed class BasicPdfExporter
    {
        /// <summary>
        /// Set on the Normal, Heading1 and Heading2 styles in DefineStyles; paragraphs that do not
        /// override the font use it through those styles.
        /// </summary>
        private const string FontName = "Segoe UI";

        /// <summary>
        /// Throws ArgumentNullException for a null draft and ArgumentException for a blank path,
        /// then replaces any existing file at pdfFilePath with the new report.
        /// </summary>
        public void Export(CalibrationDraft draft, string pdfFilePath)
        {
            if (draft == null)
            {
                throw new ArgumentNullException("draft");
            }

            if (string.IsNullOrWhiteSpace(pdfFilePath))
            {
                throw new ArgumentException("A PDF output path is required.", "pdfFilePath");
            }

            // GetDirectoryName returns null or empty for a bare file name, so directory creation
            // is skipped and the path resolves against the current directory.
            string directory = Path.GetDirectoryName(pdfFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Declared outside the try so the finally block can delete whichever images were
            // written before a failure; DeleteTemporaryFile ignores null paths.
            string brandingImagePath = null;
            string signatureImagePath = null;
            string linearityImagePath = null;
            string placementImagePath = null;

            try
            {
                // Each helper returns null when it has nothing to write, and the page builders
                // then skip the image or print a placeholder. The files must exist before
                // CreateDocument, because MigraDoc images are added by file path.
                brandingImagePath = CreateTemporaryBrandingImage();
                signatureImagePath = CreateTemporarySignatureImage(draft.TonnageSignatureInfo);
                linearityImagePath = CreateTemporaryLinearityImage(draft.HitRecords);
                placementImagePath = CreateTemporaryPlacementImage(draft.LoadCellInfo);

                Document document = CreateDocument(draft, brandingImagePath, signatureImagePath, linearityImagePath, placementImagePath);
                PdfDocumentRenderer renderer = new PdfDocumentRenderer();
                renderer.Document = document;
                // Lays out the whole document; renderer.PdfDocument is saved only after this step.
                renderer.RenderDocument();

                // Removing an older report first means the existence check after Save can only
                // pass if this save produced the file.
                if (File.Exists(pdfFilePath))
                {
                    File.Delete(pdfFilePath);
                }

                renderer.PdfDocument.Save(pdfFilePath);

                if (!File.Exists(pdfFilePath))
                {
                    throw new IOException("The fallback PDF was not created.");
                }
            }
            finally
            {
                // Runs after success or failure. The images are read by path during rendering, so
                // they are deleted only after the PDF has been saved.
                DeleteTemporaryFile(brandingImagePath);
                DeleteTemporaryFile(signatureImagePath);
                DeleteTemporaryFile(linearityImagePath);
                DeleteTemporaryFile(placementImagePath);
            }
        }

        /// <summary>
        /// Fixes the page order: hits, then sensors and load cells, then monitor and checklist,
        /// then signature. Each builder starts its own section, so each begins on a new page.
        /// </summary>
        private static Document CreateDocument(CalibrationDraft draft, string brandingImagePath, string signatureImagePath, string linearityImagePath, string placementImagePath)
        {
            Document document = new Document();
            document.Info.Title = "Press Calibration Report";
            document.Info.Subject = "ForceView calibration report";
            document.Info.Author = "ForceView";

            DefineStyles(document);
            AddHitsPage(document, draft, brandingImagePath, linearityImagePath);
            AddSensorsAndLoadCellsPage(document, draft, brandingImagePath, placementImagePath);
            AddMonitorAndChecklistPage(document, draft, brandingImagePath);
            AddSignaturePage(document, draft, brandingImagePath, signatureImagePath);

            return document;
        }

        /// <summary>
        /// Normal sets the 8.5 pt base size for body and table text; headings override size and
        /// weight on top of it.
        /// </summary>
        private static void DefineStyles(Document document)
        {
            MigraDoc.DocumentObjectModel.Style normal = document.Styles["Normal"];
            normal.Font.Name = FontName;
            normal.Font.Size = Unit.FromPoint(8.5);
            normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(2);

            MigraDoc.DocumentObjectModel.Style heading1 = document.Styles["Heading1"];
            heading1.Font.Name = FontName;
            heading1.Font.Size = Unit.FromPoint(14);
            heading1.Font.Bold = true;
            heading1.ParagraphFormat.SpaceBefore = Unit.FromPoint(4);
            heading1.ParagraphFormat.SpaceAfter = Unit.FromPoint(6);

            MigraDoc.DocumentObjectModel.Style heading2 = document.Styles["Heading2"];
            heading2.Font.Name = FontName;
            heading2.Font.Size = Unit.FromPoint(10);
            heading2.Font.Bold = true;
            heading2.ParagraphFormat.SpaceBefore = Unit.FromPoint(6);
            heading2.ParagraphFormat.SpaceAfter = Unit.FromPoint(3);
        }

        /// <summary>
        /// Letter portrait with 0.45 in side margins leaves 8.5 − 0.9 = 7.6 in of usable width.
        /// Every table width in this class fits inside it; the widest is the 7.02 in hits table.
        /// The 1.2 in top margin reserves space for the header, which starts 0.2 in from the page
        /// edge.
        /// </summary>
        private static Section CreateSection(Document document, string brandingImagePath)
        {
            Section section = document.AddSection();
            section.PageSetup.PageFormat = PageFormat.Letter;
            section.PageSetup.Orientation = Orientation.Portrait;
            section.PageSetup.TopMargin = Unit.FromInch(1.2);
            section.PageSetup.HeaderDistance = Unit.FromInch(0.2);
            section.PageSetup.BottomMargin = Unit.FromInch(0.45);
            section.PageSetup.LeftMargin = Unit.FromInch(0.45);
            section.PageSetup.RightMargin = Unit.FromInch(0.45);

            AddHeader(section, brandingImagePath);
            AddFooter(section);

            return section;
        }
        /// <summary>
        /// The logo is added only when its temp file exists. The title and rule are always added,
        /// so a report without branding still has a header.
        /// </summary>
        private static void AddHeader(Section section, string brandingImagePath)
        {
            if (!string.IsNullOrWhiteSpace(brandingImagePath) && File.Exists(brandingImagePath))
            {
                Paragraph logoParagraph = section.Headers.Primary.AddParagraph();
                logoParagraph.Format.Alignment = ParagraphAlignment.Center;
                logoParagraph.Format.SpaceBefore = Unit.FromPoint(0);
                logoParagraph.Format.SpaceAfter = Unit.FromPoint(1);

                MigraDoc.DocumentObjectModel.Shapes.Image image = logoParagraph.AddImage(brandingImagePath);
                image.LockAspectRatio = true;
                // Width is fixed at 1.7 in and, with the aspect ratio locked, the height follows
                // from the image's proportions.
                image.Width = Unit.FromInch(1.7);
            }

            Paragraph paragraph = section.Headers.Primary.AddParagraph();
            paragraph.Format.Alignment = ParagraphAlignment.Center;
            paragraph.Format.SpaceBefore = Unit.FromPoint(0);
            paragraph.Format.SpaceAfter = Unit.FromPoint(2);

            FormattedText title = paragraph.AddFormattedText("PRESS CALIBRATION REPORT");
            title.Bold = true;
            title.Font.Size = Unit.FromPoint(11);

            // An empty paragraph with only a bottom border draws a horizontal line under the
            // title.
            Paragraph rule = section.Headers.Primary.AddParagraph();
            rule.Format.SpaceBefore = Unit.FromPoint(1);
            rule.Format.SpaceAfter = Unit.FromPoint(0);
            rule.Format.Borders.Bottom.Width = Unit.FromPoint(0.75);
        }

        /// <summary>
        /// The page and page-count fields are filled in at render time across the whole document,
        /// so page two of four reads "Page 2 of 4" in every section.
        /// </summary>
        private static void AddFooter(Section section)
        {
            Paragraph paragraph = section.Footers.Primary.AddParagraph();
            paragraph.Format.Alignment = ParagraphAlignment.Center;
            paragraph.Format.Font.Size = Unit.FromPoint(7);
            paragraph.AddText("ForceView Calibration Report  •  Page ");
            paragraph.AddPageField();
            paragraph.AddText(" of ");
            paragraph.AddNumPagesField();
        }

        private static void AddHitsPage(Document document, CalibrationDraft draft, string brandingImagePath, string linearityImagePath)
        {
            Section section = CreateSection(document, brandingImagePath);
            // Null draft parts become empty instances, so every label row still prints with a
            // blank value instead of failing on a null dereference.
            CustomerPressInfo customer = draft.CustomerPressInfo ?? new CustomerPressInfo();
            TonnageMonitorInfo monitor = draft.TonnageMonitorInfo ?? new TonnageMonitorInfo();

            AddSectionHeading(section, "Customer and Press Information");
            Table infoTable = CreateTwoColumnInformationTable(section);
            AddInformationPair(infoTable, "Company", customer.Company, "Press Manufacturer", customer.PressManufacturer);
            AddInformationPair(infoTable, "Address", customer.Address, "Press Number", customer.PressNumber);
            // JoinNonEmpty drops blank parts, so a city and ZIP with no state print as "city, ZIP"
            // with no doubled comma.
            AddInformationPair(infoTable, "City / State / ZIP", JoinNonEmpty(customer.City, customer.State, customer.Zip), "Press Model", customer.PressModel);
            // The unit text is never empty, so a capacity of "800" in US tons prints "800, US
            // Tons", and a blank capacity still prints "US Tons".
            AddInformationPair(infoTable, "Contact", customer.Contact, "Press Capacity", JoinNonEmpty(customer.PressCapacity, GetCapacityUnitText(customer.PressCapacityUnit)));
            AddInformationPair(infoTable, "Phone", customer.Phone, "Monitor Manufacturer", monitor.Manufacturer);
            AddInformationPair(infoTable, "Service Order", customer.ServiceOrder, "Monitor Model", monitor.Model);
            AddInformationPair(infoTable, "Calibrated By", customer.CalibratedBy, "Monitor Serial", monitor.SerialNumber);
            // An unset CompletedAt leaves the Completed cell blank, while the calibration date is
            // always formatted.
            AddInformationPair(infoTable, "Date", customer.CalibrationDate.ToString("yyyy-MM-dd"), "Completed", draft.CompletedAt.HasValue ? draft.CompletedAt.Value.ToString("yyyy-MM-dd HH:mm") : string.Empty);

            AddSectionHeading(section, "Calibration Hits");
            AddHitsTable(section, draft.HitRecords);

            // The linearity temp file is null when there are fewer than two hits or the renderer
            // returned no bytes, so the whole Linearity block, heading included, is left out.
            if (!string.IsNullOrWhiteSpace(linearityImagePath) && File.Exists(linearityImagePath))
            {
                AddSectionHeading(section, "Linearity");
                Paragraph linearityParagraph = section.AddParagraph();
                linearityParagraph.Format.Alignment = ParagraphAlignment.Center;
                MigraDoc.DocumentObjectModel.Shapes.Image linearityImage = linearityParagraph.AddImage(linearityImagePath);
                linearityImage.LockAspectRatio = true;
                linearityImage.Width = Unit.FromInch(5.8);
            }
        }

        /// <summary>
        /// Prints at most five hits and always shows five numbered body rows below two heading
        /// rows, padding with blank rows when fewer hits exist.
        /// </summary>
        private static void AddHitsTable(Section section, IList<CalibrationHitRecord> hits)
        {
            // Null hits are dropped, then hits are sorted by number and ties are broken by
            // RecordedAt. For hits numbered 1, 2, 2, 3, 4, 5, the rows are 1, 2, 2, 3, 4, and hit
            // 5 is cut by Take(5).
            List<CalibrationHitRecord> rows = hits == null
                ? new List<CalibrationHitRecord>()
                : hits.Where(hit => hit != null).OrderBy(hit => hit.HitNumber).ThenBy(hit => hit.RecordedAt).Take(5).ToList();

            Table table = section.AddTable();
            table.Borders.Width = Unit.FromPoint(0.5);
            table.Rows.LeftIndent = Unit.FromPoint(0);

            // Eleven columns: the hit number, then five applied values and five displayed values
            // in LR, RR, LF, RF, Total order. Total width is 0.38 + 8 × 0.65 + 2 × 0.72 = 7.02 in.
            foreach (double width in new double[] { 0.38, 0.65, 0.65, 0.65, 0.65, 0.72, 0.65, 0.65, 0.65, 0.65, 0.72 })
            {
                table.AddColumn(Unit.FromInch(width));
            }

            // HeadingFormat makes both heading rows repeat at the top of each page if the table
            // breaks across pages.
            Row group = table.AddRow();
            group.HeadingFormat = true;
            group.Shading.Color = Colors.LightGray;
            SetCellText(group.Cells[0], "Hit", true);
            // Merging columns 1 to 5 and 6 to 10 spans each group title over its five value
            // columns, while column 0 stays under "Hit".
            MergeAndSet(group, 1, 5, "Applied to Load Cells");
            MergeAndSet(group, 6, 10, "Displayed on Monitor");

            Row header = table.AddRow();
            header.HeadingFormat = true;
            header.Shading.Color = Colors.LightGray;
            string[] headers = new string[] { "", "LR", "RR", "LF", "RF", "Total", "LR", "RR", "LF", "RF", "Total" };
            for (int i = 0; i < headers.Length; i++)
            {
                SetCellText(header.Cells[i], headers[i], true);
            }

            foreach (CalibrationHitRecord hit in rows)
            {
                Row row = table.AddRow();
                SetCellText(row.Cells[0], hit.HitNumber.ToString(), false);

                // The channel array uses index 0 for the total and 1 to 4 for the LR, RR, LF and
                // RF corners, for both load-cell and monitor snapshots.
                double? lr = GetChannel(hit.LoadCells, 1);
                double? rr = GetChannel(hit.LoadCells, 2);
                double? lf = GetChannel(hit.LoadCells, 3);
                double? rf = GetChannel(hit.LoadCells, 4);
                // The applied total falls back to the sum of the available corners when channel 0
                // is missing. For LR 100, RR 98.5, LF missing and RF 101, it is 299.5. The monitor
                // total has no fallback and stays blank.
                double? total = GetChannel(hit.LoadCells, 0) ?? SumNullable(lr, rr, lf, rf);

                double? monitorLr = GetChannel(hit.TonnageMonitor, 1);
                double? monitorRr = GetChannel(hit.TonnageMonitor, 2);
                double? monitorLf = GetChannel(hit.TonnageMonitor, 3);
                double? monitorRf = GetChannel(hit.TonnageMonitor, 4);
                double? monitorTotal = GetChannel(hit.TonnageMonitor, 0);

                double?[] values = new double?[] { lr, rr, lf, rf, total, monitorLr, monitorRr, monitorLf, monitorRf, monitorTotal };
                for (int i = 0; i < values.Length; i++)
                {
                    // Cell i + 1 skips the hit-number column. Missing values print blank, and
                    // 99.456 prints as "99.46".
                    SetCellText(row.Cells[i + 1], FormatNumber(values[i]), false);
                }
            }

            // rows doubles as a counter here: each null placeholder raises Count, so two real hits
            // give padded rows labelled 3, 4 and 5. The labels follow position, not the HitNumber
            // values above them.
            while (rows.Count < 5)
            {
                Row row = table.AddRow();
                SetCellText(row.Cells[0], (rows.Count + 1).ToString(), false);
                rows.Add(null);
            }
        }

        /// <summary>
        /// Second page: sensor table, sensor comments, load-cell table, placement diagram and
        /// installation details, in that order.
        /// </summary>
        private static void AddSensorsAndLoadCellsPage(Document document, CalibrationDraft draft, string brandingImagePath, string placementImagePath)
        {
            Section section = CreateSection(document, brandingImagePath);

            AddSectionHeading(section, "Tonnage Sensors");
            AddTonnageSensorsTable(section, draft.TonnageSensorsInfo);

            AddSectionHeading(section, "Sensor Comments");
            // The comments box is at least 0.65 in tall and grows with longer text.
            AddTextBox(section, draft.TonnageSensorsInfo == null ? string.Empty : draft.TonnageSensorsInfo.Comments, 0.65);

            AddSectionHeading(section, "Load Cells");
            AddLoadCellTable(section, draft.LoadCellInfo);

            AddSectionHeading(section, "Load-Cell Placement");
            // The placement heading is printed even when no diagram file was produced.
            if (!string.IsNullOrWhiteSpace(placementImagePath) && File.Exists(placementImagePath))
            {
                Paragraph paragraph = section.AddParagraph();
                paragraph.Format.Alignment = ParagraphAlignment.Center;
                MigraDoc.DocumentObjectModel.Shapes.Image image = paragraph.AddImage(placementImagePath);
                image.LockAspectRatio = true;
                // At 6.65 in wide, the diagram stays inside the 7.6 in usable width.
                image.Width = Unit.FromInch(6.65);
            }

            AddSectionHeading(section, "Load-Cell Installation Information");
            AddLoadCellDetails(section, draft.LoadCellInfo);
        }

        /// <summary>
        /// Always prints four sensor rows numbered 1 to 4. Entries beyond the fourth are ignored,
        /// and missing or null entries produce blank rows.
        /// </summary>
        private static void AddTonnageSensorsTable(Section section, TonnageSensorsInfo info)
        {
            info = info ?? new TonnageSensorsInfo();
            Table table = section.AddTable();
            table.Borders.Width = Unit.FromPoint(0.5);

            // Ten column widths totalling 5.96 in.
            foreach (double width in new double[] { 0.35, 0.55, 0.52, 0.52, 0.65, 0.72, 0.60, 0.65, 0.68, 0.72 })
            {
                table.AddColumn(Unit.FromInch(width));
            }

            string[] headers = new string[] { "#", "Loc", "x1/x10", "Filter", "Pts/Ton", "Balance", "Gain", "Peak V", "Start", "Deviation" };
            Row header = table.AddRow();
            header.HeadingFormat = true;
            header.Shading.Color = Colors.LightGray;
            for (int i = 0; i < headers.Length; i++)
            {
                SetCellText(header.Cells[i], headers[i], true);
            }

            TonnageSensorEntry[] entries = info.Sensors ?? new TonnageSensorEntry[0];
            for (int index = 0; index < 4; index++)
            {
                // An index past the end of the array, or a null slot, falls back to an empty
                // entry, so its row shows only its number and an empty location.
                TonnageSensorEntry entry = index < entries.Length && entries[index] != null ? entries[index] : new TonnageSensorEntry();
                Row row = table.AddRow();
                string[] values = new string[]
                {
                    (index + 1).ToString(),
                    GetCornerText(entry.Location),
                    entry.Ratio,
                    entry.Filter,
                    entry.PointsPerTon,
                    entry.BalanceResistor,
                    entry.GainValue,
                    entry.PeakVoltage,
                    entry.StartingTonnage,
                    string.Empty
                };

                for (int i = 0; i < values.Length; i++)
                {
                    SetCellText(row.Cells[i], values[i], false);
                }
            }
        }

        /// <summary>
        /// Like the sensor table: four fixed rows, entries past the fourth ignored, null or missing
        /// slots printed blank. Columns total 6.2 in.
        /// </summary>
        private static void AddLoadCellTable(Section section, LoadCellInfo info)
        {
            info = info ?? new LoadCellInfo();
            Table table = section.AddTable();
            table.Borders.Width = Unit.FromPoint(0.5);

            table.AddColumn(Unit.FromInch(0.55));
            table.AddColumn(Unit.FromInch(2.15));
            table.AddColumn(Unit.FromInch(1.35));
            table.AddColumn(Unit.FromInch(2.15));

            Row header = table.AddRow();
            header.HeadingFormat = true;
            header.Shading.Color = Colors.LightGray;
            SetCellText(header.Cells[0], "Cell", true);
            SetCellText(header.Cells[1], "Type", true);
            SetCellText(header.Cells[2], "Capacity", true);
            SetCellText(header.Cells[3], "Serial Number", true);

            LoadCellEntry[] entries = info.Cells ?? new LoadCellEntry[0];
            for (int index = 0; index < 4; index++)
            {
                LoadCellEntry entry = index < entries.Length && entries[index] != null ? entries[index] : new LoadCellEntry();
                Row row = table.AddRow();
                SetCellText(row.Cells[0], (index + 1).ToString(), false);
                SetCellText(row.Cells[1], entry.Type, false);
                SetCellText(row.Cells[2], entry.CapacityTons, false);
                SetCellText(row.Cells[3], entry.SerialNumber, false);
            }
        }

        /// <summary>
        /// Two-column label/value table for the placement details; a null info prints every label
        /// with an empty value.
        /// </summary>
        private static void AddLoadCellDetails(Section section, LoadCellInfo info)
        {
            info = info ?? new LoadCellInfo();
            Table table = CreateSingleInformationTable(section);
            AddInformationRow(table, "Monitor Location", info.MonitorLocation);
            AddInformationRow(table, "Opening SDAU", info.OpeningSdau);
            AddInformationRow(table, "Shut Height Adjustment", info.ShutHeightAdjustment);
            AddInformationRow(table, "Stackup Source", info.StackupSource);
            AddInformationRow(table, "X Dimension", info.XDimensionTypical);
            AddInformationRow(table, "Y Dimension", info.YDimensionTypical);
        }

        /// <summary>
        /// Third page: monitor settings followed by the calibration checklist, both as two-column
        /// label/value tables.
        /// </summary>
        private static void AddMonitorAndChecklistPage(Document document, CalibrationDraft draft, string brandingImagePath)
        {
            Section section = CreateSection(document, brandingImagePath);
            TonnageMonitorInfo monitor = draft.TonnageMonitorInfo ?? new TonnageMonitorInfo();

            AddSectionHeading(section, "Tonnage Monitor");
            Table monitorTable = CreateSingleInformationTable(section);
            AddInformationRow(monitorTable, "Manufacturer", monitor.Manufacturer);
            AddInformationRow(monitorTable, "Model", monitor.Model);
            AddInformationRow(monitorTable, "Serial Number", monitor.SerialNumber);
            AddInformationRow(monitorTable, "Status Upon Arrival", monitor.StatusUponArrival);
            AddInformationRow(monitorTable, "Notes", monitor.Notes);
            // Each switch group is collapsed into one comma-separated cell. Blank switches are
            // dropped, so two filled switches print as "value1, value2".
            AddInformationRow(monitorTable, "ZT Mode Switches", JoinNonEmpty(monitor.ZtThHL, monitor.ZtOffAz, monitor.ZtOffPrb, monitor.ZtTrkPeak, monitor.ZtZroGain));
            AddInformationRow(monitorTable, "Resolver", JoinNonEmpty(monitor.ResolverMasterSlave, monitor.ResolverRotation4, monitor.ResolverStat1Div2, monitor.ResolverStat1Div3, monitor.ResolverStat1Div5, monitor.ResolverStat2Div2, monitor.ResolverStat2Div3, monitor.ResolverStat2Div5));
            AddInformationRow(monitorTable, "TT Mode Switches", JoinNonEmpty(monitor.TtRunCal, monitor.TtGainZero, monitor.TtTrackPeak, monitor.TtNormallyClosedOpen));
            AddInformationRow(monitorTable, "Other Settings", monitor.OtherSettings);

            AddSectionHeading(section, "Calibration Checklist");
            CalibrationChecklistInfo checklist = draft.CalibrationChecklistInfo ?? new CalibrationChecklistInfo();
            Table checklistTable = CreateSingleInformationTable(section);
            AddInformationRow(checklistTable, "Sensors Torqued", checklist.SensorsTorqued);
            AddInformationRow(checklistTable, "Trigger", checklist.Trigger);
            AddInformationRow(checklistTable, "Press Stops With Alarm", checklist.PressStopsWithAlarm);
            AddInformationRow(checklistTable, "Calibration Insert Filled Out", checklist.CalibrationInsertFilledOut);
            AddInformationRow(checklistTable, "Calibration Sticker Applied", checklist.CalibrationStickerApplied);
            AddInformationRow(checklistTable, "Signature Captured / Attached", checklist.SignatureCapturedAttached);
            AddInformationRow(checklistTable, "Trigger Setting", checklist.TriggerSetting);
            AddInformationRow(checklistTable, "Delay Setting", checklist.DelaySetting);
            AddInformationRow(checklistTable, "Calibration Method", checklist.CalibrationMethod);
            AddInformationRow(checklistTable, "Communication Address", checklist.CommunicationAddress);
        }

        /// <summary>
        /// Fourth page: the signature plot with a caption, or an italic placeholder message when
        /// there is nothing to show.
        /// </summary>
        private static void AddSignaturePage(Document document, CalibrationDraft draft, string brandingImagePath, string signatureImagePath)
        {
            Section section = CreateSection(document, brandingImagePath);
            AddSectionHeading(section, "Tonnage Signature");

            TonnageSignatureInfo signature = draft.TonnageSignatureInfo;
            // The placeholder also covers the case where the signature has data but no image file
            // was produced, for example when the renderer returned no bytes.
            if (signature == null || !signature.HasData() || string.IsNullOrWhiteSpace(signatureImagePath) || !File.Exists(signatureImagePath))
            {
                Paragraph paragraph = section.AddParagraph("No tonnage signature was captured for this calibration.");
                paragraph.Format.Font.Italic = true;
                paragraph.Format.SpaceBefore = Unit.FromPoint(20);
                return;
            }

            Paragraph title = section.AddParagraph();
            title.Format.Alignment = ParagraphAlignment.Center;
            // The caption joins the protocol, the axis label from GetAxisText and the X-value
            // count, such as "protocol  •  Time (ms)  •  500 points".
            title.AddText(signature.Protocol + "  •  " + GetAxisText(signature.XAxisType) + "  •  " + signature.XValues.Length + " points");
            title.AddLineBreak();
            title.AddText(signature.Approved ? "Signature reviewed and approved" : "Signature captured; review not required");

            Paragraph imageParagraph = section.AddParagraph();
            imageParagraph.Format.Alignment = ParagraphAlignment.Center;
            imageParagraph.Format.SpaceBefore = Unit.FromPoint(8);
            MigraDoc.DocumentObjectModel.Shapes.Image image = imageParagraph.AddImage(signatureImagePath);
            image.LockAspectRatio = true;
            // Fixing the height at 8.3 in, with the width following the aspect ratio, fills most
            // of the 11 − 1.2 − 0.45 = 9.35 in of usable height left after the heading and
            // caption.
            image.Height = Unit.FromInch(8.3);
        }
        /// <summary>
        /// Returns a temp PNG path, or null when there is no signature data or the renderer
        /// produced no bytes; Export deletes the file afterwards.
        /// </summary>
        private static string CreateTemporarySignatureImage(TonnageSignatureInfo signature)
        {
            if (signature == null || !signature.HasData())
            {
                return null;
            }

            SignatureImageRenderer renderer = new SignatureImageRenderer();
            byte[] imageBytes = renderer.RenderPng(signature);
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return null;
            }

            // The GUID in "N" format is 32 hex digits with no hyphens, so temp names from separate
            // exports do not collide.
            string path = Path.Combine(Path.GetTempPath(), "ForceView_Signature_" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, imageBytes);
            return path;
        }

        /// <summary>
        /// Fewer than two hits yields no chart. The count includes null entries, which AddHitsTable
        /// later drops.
        /// </summary>
        private static string CreateTemporaryLinearityImage(IList<CalibrationHitRecord> hits)
        {
            if (hits == null || hits.Count < 2)
            {
                return null;
            }

            LinearityImageRenderer renderer = new LinearityImageRenderer();
            byte[] imageBytes = renderer.RenderPng(hits);
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return null;
            }

            string path = Path.Combine(Path.GetTempPath(), "ForceView_Linearity_" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, imageBytes);
            return path;
        }

        /// <summary>
        /// Unlike the other image helpers, this one has no null check on its input; info is passed
        /// to the renderer as-is.
        /// </summary>
        private static string CreateTemporaryPlacementImage(LoadCellInfo info)
        {
            PlacementDiagramImageRenderer renderer = new PlacementDiagramImageRenderer();
            byte[] imageBytes = renderer.RenderPng(info);
            if (imageBytes == null || imageBytes.Length == 0)
            {
                return null;
            }

            string path = Path.Combine(Path.GetTempPath(), "ForceView_Placement_" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, imageBytes);
            return path;
        }

        /// <summary>
        /// Uses the custom logo bytes when branding reports one. Otherwise, or when those bytes are
        /// empty, it reads the logo embedded in the application's resources, and returns null when
        /// neither yields data.
        /// </summary>
        private static string CreateTemporaryBrandingImage()
        {
            byte[] imageBytes = null;

            if (AppServices.ReportBranding.HasCustomLogo)
            {
                imageBytes = AppServices.ReportBranding.GetCustomLogoBytes();
            }

            if (imageBytes == null || imageBytes.Length == 0)
            {
                // A relative component URI resolves to a resource compiled into the application
                // assembly.
                StreamResourceInfo resource = Application.GetResourceStream(new Uri("/ForceView;component/Resources/AlnolorLogo.png", UriKind.Relative));
                if (resource == null || resource.Stream == null)
                {
                    return null;
                }

                // Copying into a MemoryStream gives a byte array of unknown length, and both
                // streams are disposed once the copy finishes.
                using (Stream stream = resource.Stream)
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    imageBytes = memoryStream.ToArray();
                }
            }

            if (imageBytes == null || imageBytes.Length == 0)
            {
                return null;
            }

            string path = Path.Combine(Path.GetTempPath(), "ForceView_Branding_" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, imageBytes);
            return path;
        }

        /// <summary>
        /// Two label/value pairs per row; the columns total 6.75 in.
        /// </summary>
        private static Table CreateTwoColumnInformationTable(Section section)
        {
            Table table = section.AddTable();
            table.Borders.Width = Unit.FromPoint(0.4);
            table.AddColumn(Unit.FromInch(1.15));
            table.AddColumn(Unit.FromInch(2.2));
            table.AddColumn(Unit.FromInch(1.2));
            table.AddColumn(Unit.FromInch(2.2));
            return table;
        }

        /// <summary>
        /// One label column and one value column, totalling 6.9 in to match the comments box width.
        /// </summary>
        private static Table CreateSingleInformationTable(Section section)
        {
            Table table = section.AddTable();
            table.Borders.Width = Unit.FromPoint(0.4);
            table.AddColumn(Unit.FromInch(1.85));
            table.AddColumn(Unit.FromInch(5.05));
            return table;
        }

        /// <summary>
        /// Labels are bold and values plain; a null value prints as an empty cell through
        /// SetCellText.
        /// </summary>
        private static void AddInformationPair(Table table, string leftLabel, string leftValue, string rightLabel, string rightValue)
        {
            Row row = table.AddRow();
            SetCellText(row.Cells[0], leftLabel, true);
            SetCellText(row.Cells[1], leftValue, false);
            SetCellText(row.Cells[2], rightLabel, true);
            SetCellText(row.Cells[3], rightValue, false);
        }

        private static void AddInformationRow(Table table, string label, string value)
        {
            Row row = table.AddRow();
            SetCellText(row.Cells[0], label, true);
            SetCellText(row.Cells[1], value, false);
        }

        /// <summary>
        /// Heading2 text with a thin bottom border acts as the section divider used on every page.
        /// </summary>
        private static void AddSectionHeading(Section section, string text)
        {
            Paragraph paragraph = section.AddParagraph(text, "Heading2");
            paragraph.Format.Borders.Bottom.Width = Unit.FromPoint(0.5);
        }

        /// <summary>
        /// A single-cell bordered table forms the box. The AtLeast rule keeps the minimum height
        /// for empty text and lets the row grow for longer text.
        /// </summary>
        private static void AddTextBox(Section section, string text, double minimumHeightInches)
        {
            Table table = section.AddTable();
            table.Borders.Width = Unit.FromPoint(0.5);
            table.AddColumn(Unit.FromInch(6.9));

            Row row = table.AddRow();
            row.Height = Unit.FromInch(minimumHeightInches);
            row.HeightRule = RowHeightRule.AtLeast;
            SetCellText(row.Cells[0], text, false);
        }

        /// <summary>
        /// Each call appends a new centred paragraph, so calling it twice on one cell stacks two
        /// lines. Null text becomes an empty string.
        /// </summary>
        private static void SetCellText(Cell cell, string text, bool bold)
        {
            Paragraph paragraph = cell.AddParagraph();
            paragraph.Format.Alignment = ParagraphAlignment.Center;
            paragraph.Format.SpaceBefore = Unit.FromPoint(1);
            paragraph.Format.SpaceAfter = Unit.FromPoint(1);
            paragraph.AddFormattedText(text ?? string.Empty).Bold = bold;
        }

        /// <summary>
        /// MergeRight counts the extra cells to absorb, so columns 1 to 5 give 5 − 1 = 4.
        /// </summary>
        private static void MergeAndSet(Row row, int firstColumn, int lastColumn, string text)
        {
            Cell cell = row.Cells[firstColumn];
            cell.MergeRight = lastColumn - firstColumn;
            SetCellText(cell, text, true);
        }

        /// <summary>
        /// Returns null when the snapshot or its array is missing, the index is out of range, or
        /// the reading is NaN or infinite, and each of these prints as a blank cell.
        /// </summary>
        private static double? GetChannel(CalibrationReadingSnapshot snapshot, int channel)
        {
            if (snapshot == null || snapshot.Channels == null || channel < 0 || channel >= snapshot.Channels.Length)
            {
                return null;
            }

            double value = snapshot.Channels[channel];
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Returns null only when every input is null, so (null, null) gives null while (2.5, null)
        /// gives 2.5, and missing corners count as absent rather than zero.
        /// </summary>
        private static double? SumNullable(params double?[] values)
        {
            if (values == null)
            {
                return null;
            }

            double sum = 0.0;
            bool found = false;
            foreach (double? value in values)
            {
                if (value.HasValue)
                {
                    sum += value.Value;
                    found = true;
                }
            }

            return found ? sum : (double?)null;
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped, using the current culture's separator:
        /// 12.50 prints as "12.5", or "12,5" under a comma-decimal culture.
        /// </summary>
        private static string FormatNumber(double? value)
        {
            return value.HasValue ? value.Value.ToString("0.##") : string.Empty;
        }

        /// <summary>
        /// Any value other than MetricTons or Kilonewtons, including an undefined one, prints as US
        /// tons.
        /// </summary>
        private static string GetCapacityUnitText(CapacityUnit unit)
        {
            switch (unit)
            {
                case CapacityUnit.MetricTons:
                    return "Metric Tons";
                case CapacityUnit.Kilonewtons:
                    return "kN";
                default:
                    return "US Tons";
            }
        }

        /// <summary>
        /// An unmatched corner value prints as an empty cell.
        /// </summary>
        private static string GetCornerText(Corner corner)
        {
            switch (corner)
            {
                case Corner.LR:
                    return "LR";
                case Corner.RR:
                    return "RR";
                case Corner.LF:
                    return "LF";
                case Corner.RF:
                    return "RF";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// An unmatched axis type falls back to the generic "Sample" label.
        /// </summary>
        private static string GetAxisText(SignatureXAxisType axisType)
        {
            switch (axisType)
            {
                case SignatureXAxisType.PositionDegrees:
                    return "Position (degrees)";
                case SignatureXAxisType.TimeMilliseconds:
                    return "Time (ms)";
                default:
                    return "Sample";
            }
        }

        /// <summary>
        /// A null array gives an empty string. Null and whitespace-only entries are dropped before
        /// joining with ", ".
        /// </summary>
        private static string JoinNonEmpty(params string[] values)
        {
            return string.Join(", ", (values ?? new string[0]).Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        /// <summary>
        /// Skips null or missing paths, and a failed delete leaves the file in the temp folder
        /// without affecting the export.
        /// </summary>
        private static void DeleteTemporaryFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch
            {
                // Temporary images are cleaned up on a best-effort basis.
            }
        }
    }
}
