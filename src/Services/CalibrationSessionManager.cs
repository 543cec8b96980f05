/*
 * Saves, lists, loads and deletes calibration sessions as JSON files under the user's local
 * application data, one subfolder per session, and converts between the draft models and private
 * data-contract types used only for the file. Save trims the name, reuses or creates an ID, builds
 * a file object that carries over CreatedAt from any file already in the folder, writes it through
 * a temporary file and then prunes the folder's other JSON files. Load and GetSessions locate the
 * newest "*.fvcal.json" in a folder, falling back to "session.json", and deserialize it. The
 * conversion helpers pad or clip arrays to fixed shapes (sensor flags 3 by 4, channels and
 * capacities five long), so code reading either side can rely on those sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using ForceView.Models;

namespace ForceView.Services
{
    /// <summary>
    /// Its only state is the sessions folder path; every public method goes to disk on each call
    /// and nothing is cached between calls.
    /// </summary>
    public sealed class CalibrationSessionManager
    {
        /// <summary>
        /// Absolute path of the "ForceView\CalibrationSessions" folder under local application
        /// data; each session lives in a subfolder named by its sanitized ID.
        /// </summary>
        private readonly string _sessionsFolder;

        public CalibrationSessionManager()
        {
            string appDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ForceView");

            _sessionsFolder = Path.Combine(
                appDataFolder,
                "CalibrationSessions");

            // Directory.CreateDirectory does nothing when the folder already exists and throws if
            // it cannot be created, so construction itself can fail on an unwritable profile.
            Directory.CreateDirectory(_sessionsFolder);
        }

        /// <summary>
        /// Returns a summary built from the object just written; a blank existingSessionId starts a
        /// new session folder, any other value overwrites the file in that session's folder.
        /// </summary>
        public CalibrationSessionInfo Save(
            CalibrationDraft draft,
            string existingSessionId,
            string sessionName)
        {
            if (draft == null)
            {
                throw new ArgumentNullException("draft");
            }

            // A blank or null name throws here, before any folder or file is created.
            sessionName = NormalizeSessionName(sessionName);

            // A supplied ID is stored in the file exactly as given, while its folder uses only the
            // filtered characters; for example "ab/c" is saved in folder "abc" but records "ab/c",
            // and Load, Delete and Save with "ab/c" all resolve to that same folder.
            string sessionId = string.IsNullOrWhiteSpace(existingSessionId)
                ? CreateSessionId()
                : existingSessionId;

            string sessionFolder = GetSessionFolder(sessionId);
            Directory.CreateDirectory(sessionFolder);

            // The file name contains the session name, so renaming a session produces a new path
            // here, and the previous file is later removed by DeleteOldSessionFiles.
            string filePath = GetSessionFilePath(
                sessionFolder,
                sessionName,
                sessionId);

            // The old file is located and read for its CreatedAt before DeleteOldSessionFiles
            // runs, because a rename gives filePath a new name and the old file is deleted after
            // the write.
            string oldFilePath = FindSessionFilePath(sessionFolder);
            CalibrationSessionFile file = CreateSessionFile(draft, sessionId, sessionName, oldFilePath);

            // Old files are removed only after the new one is written, so a failed write leaves
            // the previous file in place. Every other "*.json" in the folder goes, including a
            // file under a previous name and session.json. A file that cannot be deleted stays,
            // but FindSessionFilePath picks the newest by write time, so the file just written
            // still wins.
            WriteSessionFile(filePath, file);
            DeleteOldSessionFiles(sessionFolder, filePath);
            // ModifiedAt in the summary is the time set while building the file object, not the
            // file's write time.
            return CreateSessionInfo(file);
        }

        /// <summary>
        /// Throws ArgumentException for a blank ID, InvalidOperationException when the ID has no
        /// letters, digits, '-' or '_', FileNotFoundException when the folder holds no session
        /// file, and InvalidDataException or serializer errors for unreadable JSON; sessionInfo is
        /// set only when it returns normally.
        /// </summary>
        public CalibrationDraft Load(string sessionId, out CalibrationSessionInfo sessionInfo)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                throw new ArgumentException("A session ID is required.", "sessionId");
            }

            string sessionFolder = GetSessionFolder(sessionId);
            string filePath = FindSessionFilePath(sessionFolder);

            // FindSessionFilePath returns null for a missing folder, so an unknown session ends
            // here instead of in a directory exception.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new FileNotFoundException("The calibration session file was not found.");
            }

            CalibrationSessionFile file = ReadSessionFile(filePath);
            sessionInfo = CreateSessionInfo(file);

            // Every section in the returned draft is non-null, even when the file lacks it.
            return CreateDraft(file);
        }

        /// <summary>
        /// A folder whose file is missing or fails to read is skipped without error, so one damaged
        /// session does not hide the rest.
        /// </summary>
        public IList<CalibrationSessionInfo> GetSessions()
        {
            List<CalibrationSessionInfo> result = new List<CalibrationSessionInfo>();

            // The constructor created this folder, but it may have been removed since.
            if (!Directory.Exists(_sessionsFolder))
            {
                return result;
            }

            // Only immediate subfolders are scanned; loose files in the sessions folder are
            // ignored.
            string[] folders = Directory.GetDirectories(_sessionsFolder);

            foreach (string sessionFolder in folders)
            {
                string filePath = FindSessionFilePath(sessionFolder);

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    continue;
                }

                try
                {
                    // The summary's SessionId comes from the file's contents, not from the folder
                    // name.
                    CalibrationSessionFile file = ReadSessionFile(filePath);
                    result.Add(CreateSessionInfo(file));
                }
                catch
                {
                }
            }

            // OrderByDescending is stable, so sessions with equal ModifiedAt keep the order in
            // which their folders were enumerated.
            return result
                .OrderByDescending(item => item.ModifiedAt)
                .ToList();
        }

        /// <summary>
        /// A blank ID returns quietly, but an ID with none of the allowed characters throws from
        /// GetSessionFolder; a missing folder is not an error.
        /// </summary>
        public void Delete(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            string sessionFolder = GetSessionFolder(sessionId);

            if (Directory.Exists(sessionFolder))
            {
                // Recursive, so every file in the folder goes, including any leftover ".tmp" file
                // or legacy "session.json".
                Directory.Delete(sessionFolder, true);
            }
        }

        /// <summary>
        /// Sections that are null in the draft are replaced with new defaults, so a written file
        /// always contains every section.
        /// </summary>
        private CalibrationSessionFile CreateSessionFile(
            CalibrationDraft draft,
            string sessionId,
            string sessionName,
            string existingFilePath)
        {
            DateTime createdAt = draft.CreatedAt;

            // The previous file's CreatedAt wins over the draft's; if that file cannot be read the
            // failure is swallowed and draft.CreatedAt is used.
            if (!string.IsNullOrWhiteSpace(existingFilePath) && File.Exists(existingFilePath))
            {
                try
                {
                    createdAt = ReadSessionFile(existingFilePath).CreatedAt;
                }
                catch
                {
                }
            }

            // FormatVersion is fixed at 2 and ModifiedAt takes the local clock;
            // NormalizeSignatureInfo changes the draft's own signature object in place when it is
            // not null, so saving also reshapes that object's arrays.
            return new CalibrationSessionFile
            {
                FormatVersion = 2,
                SessionId = sessionId,
                SessionName = sessionName,
                CreatedAt = createdAt,
                ModifiedAt = DateTime.Now,
                IsCompleted = draft.IsCompleted,
                CompletedAt = draft.CompletedAt,
                LinearityApproved = draft.LinearityApproved,
                TonnageMonitorReadingSource = (int)draft.TonnageMonitorReadingSource,
                LoadCellReadingSource = (int)draft.LoadCellReadingSource,
                CustomerPressInfo = draft.CustomerPressInfo ?? new CustomerPressInfo(),
                LoadCellInfo = draft.LoadCellInfo ?? new LoadCellInfo(),
                TonnageSensorsInfo = draft.TonnageSensorsInfo ?? new TonnageSensorsInfo(),
                CalibrationChecklistInfo = draft.CalibrationChecklistInfo ?? new CalibrationChecklistInfo(),
                TonnageSignatureInfo = NormalizeSignatureInfo(draft.TonnageSignatureInfo),
                TonnageMonitorInfo = CreateMonitorInfoData(draft.TonnageMonitorInfo),
                HitRecords = CreateHitData(draft.HitRecords)
            };
        }

        /// <summary>
        /// Reverse of CreateSessionFile; null sections become defaults and numeric reading sources
        /// go through ParseReadingSource.
        /// </summary>
        private static CalibrationDraft CreateDraft(CalibrationSessionFile file)
        {
            return new CalibrationDraft
            {
                CreatedAt = file.CreatedAt,
                LinearityApproved = file.LinearityApproved,
                CustomerPressInfo = file.CustomerPressInfo ?? new CustomerPressInfo(),
                TonnageMonitorInfo = CreateMonitorInfo(file.TonnageMonitorInfo),
                LoadCellInfo = file.LoadCellInfo ?? new LoadCellInfo(),
                TonnageSensorsInfo = file.TonnageSensorsInfo ?? new TonnageSensorsInfo(),
                CalibrationChecklistInfo = file.CalibrationChecklistInfo ?? new CalibrationChecklistInfo(),
                TonnageSignatureInfo = NormalizeSignatureInfo(file.TonnageSignatureInfo),
                TonnageMonitorReadingSource = ParseReadingSource(file.TonnageMonitorReadingSource),
                LoadCellReadingSource = ParseReadingSource(file.LoadCellReadingSource),
                HitRecords = CreateHitRecords(file.HitRecords),
                IsCompleted = file.IsCompleted,
                CompletedAt = file.CompletedAt
            };
        }

        /// <summary>
        /// Only 1 becomes ManualEntry; any other stored number, for example 0 or 7, becomes
        /// ConnectedDevice, so an unexpected value never throws.
        /// </summary>
        private static CalibrationReadingSource ParseReadingSource(int value)
        {
            return value == 1
                ? CalibrationReadingSource.ManualEntry
                : CalibrationReadingSource.ConnectedDevice;
        }

        /// <summary>
        /// Field-by-field copy into the file shape; a null source yields the values of a new
        /// TonnageMonitorInfo, and the rectangular sensor flags become a jagged array.
        /// </summary>
        private static TonnageMonitorInfoData CreateMonitorInfoData(TonnageMonitorInfo source)
        {
            source = source ?? new TonnageMonitorInfo();

            return new TonnageMonitorInfoData
            {
                Manufacturer = source.Manufacturer,
                Model = source.Model,
                SerialNumber = source.SerialNumber,
                StatusUponArrival = source.StatusUponArrival,
                Notes = source.Notes,

                ZtThHL = source.ZtThHL,
                ZtOffAz = source.ZtOffAz,
                ZtOffPrb = source.ZtOffPrb,
                ZtTrkPeak = source.ZtTrkPeak,
                ZtZroGain = source.ZtZroGain,

                ResolverMasterSlave = source.ResolverMasterSlave,
                ResolverRotation4 = source.ResolverRotation4,
                ResolverStat1Div2 = source.ResolverStat1Div2,
                ResolverStat1Div3 = source.ResolverStat1Div3,
                ResolverStat1Div5 = source.ResolverStat1Div5,
                ResolverStat2Div2 = source.ResolverStat2Div2,
                ResolverStat2Div3 = source.ResolverStat2Div3,
                ResolverStat2Div5 = source.ResolverStat2Div5,

                TtRunCal = source.TtRunCal,
                TtGainZero = source.TtGainZero,
                TtTrackPeak = source.TtTrackPeak,
                TtNormallyClosedOpen = source.TtNormallyClosedOpen,

                OtherSettings = source.OtherSettings,
                SensorSignal = ConvertSensorSignal(source.SensorSignal)
            };
        }

        /// <summary>
        /// Mirror of CreateMonitorInfoData; the two property lists must stay in step, because a
        /// property copied in one direction only is silently lost on a round trip.
        /// </summary>
        private static TonnageMonitorInfo CreateMonitorInfo(TonnageMonitorInfoData source)
        {
            source = source ?? new TonnageMonitorInfoData();

            return new TonnageMonitorInfo
            {
                Manufacturer = source.Manufacturer,
                Model = source.Model,
                SerialNumber = source.SerialNumber,
                StatusUponArrival = source.StatusUponArrival,
                Notes = source.Notes,

                ZtThHL = source.ZtThHL,
                ZtOffAz = source.ZtOffAz,
                ZtOffPrb = source.ZtOffPrb,
                ZtTrkPeak = source.ZtTrkPeak,
                ZtZroGain = source.ZtZroGain,

                ResolverMasterSlave = source.ResolverMasterSlave,
                ResolverRotation4 = source.ResolverRotation4,
                ResolverStat1Div2 = source.ResolverStat1Div2,
                ResolverStat1Div3 = source.ResolverStat1Div3,
                ResolverStat1Div5 = source.ResolverStat1Div5,
                ResolverStat2Div2 = source.ResolverStat2Div2,
                ResolverStat2Div3 = source.ResolverStat2Div3,
                ResolverStat2Div5 = source.ResolverStat2Div5,

                TtRunCal = source.TtRunCal,
                TtGainZero = source.TtGainZero,
                TtTrackPeak = source.TtTrackPeak,
                TtNormallyClosedOpen = source.TtNormallyClosedOpen,

                OtherSettings = source.OtherSettings,
                SensorSignal = ConvertSensorSignal(source.SensorSignal)
            };
        }

        /// <summary>
        /// Always returns three rows of four; extra cells are dropped and missing ones stay false.
        /// A 2 by 5 source copies columns 0 to 3 of rows 0 and 1, leaves row 2 all false and drops
        /// column 4.
        /// </summary>
        private static bool[][] ConvertSensorSignal(bool[,] source)
        {
            bool[][] result =
            {
                new bool[4],
                new bool[4],
                new bool[4]
            };

            if (source == null)
            {
                return result;
            }

            int rows = Math.Min(3, source.GetLength(0));
            int columns = Math.Min(4, source.GetLength(1));

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    result[row][column] = source[row, column];
                }
            }

            return result;
        }

        /// <summary>
        /// Each row is clipped on its own and null rows stay all false; for rows [true], null and
        /// five trues, the result has row 0 column 0 set, row 1 clear and all of row 2 set.
        /// </summary>
        private static bool[,] ConvertSensorSignal(bool[][] source)
        {
            bool[,] result = new bool[3, 4];

            if (source == null)
            {
                return result;
            }

            int rows = Math.Min(3, source.Length);

            for (int row = 0; row < rows; row++)
            {
                if (source[row] == null)
                {
                    continue;
                }

                int columns = Math.Min(4, source[row].Length);

                for (int column = 0; column < columns; column++)
                {
                    result[row, column] = source[row][column];
                }
            }

            return result;
        }

        /// <summary>
        /// Null records are skipped, so the list can be shorter than the source; order and
        /// HitNumber values are copied unchanged, not renumbered.
        /// </summary>
        private static List<CalibrationHitData> CreateHitData(IList<CalibrationHitRecord> source)
        {
            List<CalibrationHitData> result = new List<CalibrationHitData>();

            if (source == null)
            {
                return result;
            }

            foreach (CalibrationHitRecord record in source)
            {
                if (record == null)
                {
                    continue;
                }

                result.Add(new CalibrationHitData
                {
                    HitNumber = record.HitNumber,
                    RecordedAt = record.RecordedAt,
                    TonnageMonitor = CreateSnapshotData(record.TonnageMonitor),
                    LoadCells = CreateSnapshotData(record.LoadCells)
                });
            }

            return result;
        }

        /// <summary>
        /// Mirror of CreateHitData with the same handling of nulls and order.
        /// </summary>
        private static List<CalibrationHitRecord> CreateHitRecords(IList<CalibrationHitData> source)
        {
            List<CalibrationHitRecord> result = new List<CalibrationHitRecord>();

            if (source == null)
            {
                return result;
            }

            foreach (CalibrationHitData record in source)
            {
                if (record == null)
                {
                    continue;
                }

                result.Add(new CalibrationHitRecord
                {
                    HitNumber = record.HitNumber,
                    RecordedAt = record.RecordedAt,
                    TonnageMonitor = CreateSnapshot(record.TonnageMonitor),
                    LoadCells = CreateSnapshot(record.LoadCells)
                });
            }

            return result;
        }

        /// <summary>
        /// Channels are always stored five long, and a null snapshot is written as the values of a
        /// new CalibrationReadingSnapshot.
        /// </summary>
        private static CalibrationSnapshotData CreateSnapshotData(CalibrationReadingSnapshot source)
        {
            source = source ?? new CalibrationReadingSnapshot();

            return new CalibrationSnapshotData
            {
                Channels = CopyChannels(source.Channels),
                Source = (int)source.Source,
                Timestamp = source.Timestamp
            };
        }

        /// <summary>
        /// Fills the Channels array that the new snapshot already holds instead of assigning a new
        /// one, reading from a five-element copy padded with zeros.
        /// </summary>
        private static CalibrationReadingSnapshot CreateSnapshot(CalibrationSnapshotData source)
        {
            source = source ?? new CalibrationSnapshotData();

            CalibrationReadingSnapshot result = new CalibrationReadingSnapshot
            {
                Source = ParseReadingSource(source.Source),
                Timestamp = source.Timestamp
            };

            double[] channels = CopyChannels(source.Channels);

            for (int index = 0; index < result.Channels.Length; index++)
            {
                result.Channels[index] = channels[index];
            }

            return result;
        }

        /// <summary>
        /// Returns a new five-element array, so the caller never shares the source; [1, 2, 3]
        /// becomes [1, 2, 3, 0, 0] and a seven-element source loses its last two values.
        /// </summary>
        private static double[] CopyChannels(double[] source)
        {
            double[] result = new double[5];

            if (source == null)
            {
                return result;
            }

            int count = Math.Min(result.Length, source.Length);
            Array.Copy(source, result, count);

            return result;
        }

        /// <summary>
        /// Serializes to "&lt;path&gt;.tmp" first, so a serializer error leaves the existing target
        /// untouched; only after the temp file is complete is the target deleted and replaced by a
        /// move.
        /// </summary>
        private void WriteSessionFile(string filePath, CalibrationSessionFile file)
        {
            string tempPath = filePath + ".tmp";

            DataContractJsonSerializer serializer =
                new DataContractJsonSerializer(typeof(CalibrationSessionFile));

            using (FileStream output = File.Create(tempPath))
            {
                serializer.WriteObject(output, file);
            }

            // File.Move does not overwrite an existing file, so the old target has to be removed
            // first.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            File.Move(tempPath, filePath);
        }

        /// <summary>
        /// Lets serializer exceptions for malformed JSON propagate; Load passes them on, while
        /// GetSessions and CreateSessionFile catch them.
        /// </summary>
        private static CalibrationSessionFile ReadSessionFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The calibration session file was not found.", filePath);
            }

            DataContractJsonSerializer serializer =
                new DataContractJsonSerializer(typeof(CalibrationSessionFile));

            using (FileStream input = File.OpenRead(filePath))
            {
                CalibrationSessionFile file = serializer.ReadObject(input)
                    as CalibrationSessionFile;

                // Covers a document that deserializes to null rather than failing outright.
                if (file == null)
                {
                    throw new InvalidDataException("The calibration session file is invalid.");
                }

                return file;
            }
        }

        /// <summary>
        /// Mutates and returns the same object; afterwards XValues is non-null, Channels and
        /// CcmChannels each hold exactly five non-null arrays, and Capacities holds exactly five
        /// values.
        /// </summary>
        private static TonnageSignatureInfo NormalizeSignatureInfo(TonnageSignatureInfo source)
        {
            source = source ?? new TonnageSignatureInfo();
            source.XValues = source.XValues ?? new double[0];
            source.Channels = NormalizeSignatureChannels(source.Channels);
            source.CcmChannels = NormalizeSignatureChannels(source.CcmChannels);
            source.Capacities = NormalizeSignatureCapacities(source.Capacities);
            return source;
        }

        /// <summary>
        /// Two entries [a, null] become [a, empty, empty, empty, empty], and entries past the fifth
        /// are dropped; kept inner arrays are the same objects, not copies.
        /// </summary>
        private static double[][] NormalizeSignatureChannels(double[][] source)
        {
            double[][] result = { new double[0], new double[0], new double[0], new double[0], new double[0] };
            if (source == null)
            {
                return result;
            }

            int count = Math.Min(result.Length, source.Length);
            for (int index = 0; index < count; index++)
            {
                result[index] = source[index] ?? new double[0];
            }

            return result;
        }

        /// <summary>
        /// Pads with zeros or clips to five values, as CopyChannels does for readings.
        /// </summary>
        private static double[] NormalizeSignatureCapacities(double[] source)
        {
            double[] result = new double[5];
            if (source == null)
            {
                return result;
            }

            Array.Copy(source, result, Math.Min(source.Length, result.Length));
            return result;
        }

        /// <summary>
        /// Keeps only letters, digits, '-' and '_', so separators and dots never reach
        /// Path.Combine; "../x" maps to folder "x".
        /// </summary>
        private string GetSessionFolder(string sessionId)
        {
            string safeSessionId = new string(sessionId
                .Where(character =>
                    char.IsLetterOrDigit(character) ||
                    character == '-' ||
                    character == '_')
                .ToArray());

            // An ID such as "..." filters down to nothing and is rejected here.
            if (string.IsNullOrWhiteSpace(safeSessionId))
            {
                throw new InvalidOperationException("The session ID is invalid.");
            }

            return Path.Combine(_sessionsFolder, safeSessionId);
        }

        /// <summary>
        /// Produces a 24-character ID of the form yyyyMMdd_HHmmss_ plus the first eight hex digits
        /// of a new GUID; it has only letters, digits and underscores, so GetSessionFolder keeps it
        /// unchanged.
        /// </summary>
        private static string CreateSessionId()
        {
            string datePart = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string unique = Guid.NewGuid().ToString("N").Substring(0, 8);

            return datePart + "_" + unique;
        }

        private static string NormalizeSessionName(string sessionName)
        {
            sessionName = sessionName == null
                ? string.Empty
                : sessionName.Trim();

            if (sessionName.Length == 0)
            {
                throw new InvalidOperationException("Enter a session name.");
            }

            // The cut happens after trimming, so a 100-character result can end in a space.
            if (sessionName.Length > 100)
            {
                sessionName = sessionName.Substring(0, 100);
            }

            return sessionName;
        }

        /// <summary>
        /// Builds "&lt;safe name&gt;__&lt;last eight letters or digits of the ID&gt;.fvcal.json";
        /// name "Press 4" with a generated ID ending in "_1a2b3c4d" gives "Press
        /// 4__1a2b3c4d.fvcal.json".
        /// </summary>
        private static string GetSessionFilePath(
            string sessionFolder,
            string sessionName,
            string sessionId)
        {
            string safeName = CreateSafeFileName(sessionName);
            string shortSessionId = GetShortSessionId(sessionId);
            string fileName = safeName + "__" + shortSessionId + ".fvcal.json";

            return Path.Combine(sessionFolder, fileName);
        }

        /// <summary>
        /// Returns the newest "*.fvcal.json" by last write time, else a legacy "session.json", else
        /// null; a blank or missing folder also gives null.
        /// </summary>
        private static string FindSessionFilePath(string sessionFolder)
        {
            if (string.IsNullOrWhiteSpace(sessionFolder) ||
                !Directory.Exists(sessionFolder))
            {
                return null;
            }

            string newestNamedFile = Directory
                .GetFiles(sessionFolder, "*.fvcal.json")
                .OrderByDescending(File.GetLastWriteTime)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(newestNamedFile))
            {
                return newestNamedFile;
            }

            string oldFilePath = Path.Combine(
                sessionFolder,
                "session.json");

            if (File.Exists(oldFilePath))
            {
                return oldFilePath;
            }

            return null;
        }

        private static void DeleteOldSessionFiles(string sessionFolder, string fileToKeep)
        {
            if (!Directory.Exists(sessionFolder))
            {
                return;
            }

            // The pattern "*.json" also matches the current "*.fvcal.json" files, which is why the
            // file just written is explicitly skipped.
            string[] oldFiles = Directory.GetFiles(sessionFolder, "*.json");

            foreach (string oldFile in oldFiles)
            {
                // fileToKeep was built with Path.Combine from the same folder string that GetFiles
                // prefixes to its results, so a plain string comparison identifies it.
                if (string.Equals(
                    oldFile,
                    fileToKeep,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    // Failures are ignored so one locked file does not abort the save.
                    File.Delete(oldFile);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Replaces invalid file-name characters with '_', trims spaces and dots, collapses runs of
        /// spaces and caps the length; "  A/B..  " becomes "A_B", and a result left empty becomes
        /// "Calibration".
        /// </summary>
        private static string CreateSafeFileName(string value)
        {
            value = string.IsNullOrWhiteSpace(value)
                ? "Calibration"
                : value.Trim();

            char[] invalidCharacters = Path.GetInvalidFileNameChars();

            string safe = new string(value
                .Select(character => invalidCharacters.Contains(character)
                    ? '_'
                    : character)
                .ToArray());

            safe = safe.Trim().Trim('.');

            // One Replace pass only halves runs of spaces, so the loop repeats; four spaces become
            // two, then one.
            while (safe.Contains("  "))
            {
                safe = safe.Replace("  ", " ");
            }

            if (safe.Length == 0)
            {
                safe = "Calibration";
            }

            // With the 80-character cap, "__", eight ID characters and ".fvcal.json", a file name
            // is at most 101 characters.
            if (safe.Length > 80)
            {
                safe = safe.Substring(0, 80).Trim();
            }

            return safe;
        }

        /// <summary>
        /// Returns "session" for a blank ID and an empty string for an ID made only of '-' and '_'.
        /// </summary>
        private static string GetShortSessionId(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return "session";
            }

            string idOnly = new string(sessionId
                .Where(char.IsLetterOrDigit)
                .ToArray());

            if (idOnly.Length <= 8)
            {
                return idOnly;
            }

            // For a generated ID the last eight letters and digits are exactly the GUID part.
            return idOnly.Substring(idOnly.Length - 8);
        }

        /// <summary>
        /// Company and PressNumber fall back to empty strings when the press section is missing;
        /// HitCount counts the stored records.
        /// </summary>
        private static CalibrationSessionInfo CreateSessionInfo(CalibrationSessionFile file)
        {
            CustomerPressInfo press = file.CustomerPressInfo;

            return new CalibrationSessionInfo
            {
                SessionId = file.SessionId,
                SessionName = file.SessionName,
                CreatedAt = file.CreatedAt,
                ModifiedAt = file.ModifiedAt,
                IsCompleted = file.IsCompleted,
                HitCount = file.HitRecords == null ? 0 : file.HitRecords.Count,
                Company = press == null ? string.Empty : press.Company,
                PressNumber = press == null ? string.Empty : press.PressNumber
            };
        }

        /// <summary>
        /// On-disk shape of a session; DataContractJsonSerializer writes only [DataMember]
        /// properties, keyed by property name, so renaming one changes its JSON key and older files
        /// then load that value as its default.
        /// </summary>
        [DataContract]
        private sealed class CalibrationSessionFile
        {
            /// <summary>
            /// Written as 2 on every save; no shown read path checks it.
            /// </summary>
            [DataMember]
            public int FormatVersion { get; set; }

            [DataMember]
            public string SessionId { get; set; }

            [DataMember]
            public string SessionName { get; set; }

            [DataMember]
            public DateTime CreatedAt { get; set; }

            [DataMember]
            public DateTime ModifiedAt { get; set; }

            [DataMember]
            public bool IsCompleted { get; set; }

            [DataMember]
            public DateTime? CompletedAt { get; set; }

            /// <summary>
            /// Reading sources are stored as the enum's integer value and read back through
            /// ParseReadingSource.
            /// </summary>
            [DataMember]
            public int TonnageMonitorReadingSource { get; set; }

            [DataMember]
            public int LoadCellReadingSource { get; set; }

            [DataMember]
            public bool LinearityApproved { get; set; }

            [DataMember]
            public CustomerPressInfo CustomerPressInfo { get; set; }

            [DataMember]
            public TonnageMonitorInfoData TonnageMonitorInfo { get; set; }

            [DataMember]
            public LoadCellInfo LoadCellInfo { get; set; }

            [DataMember]
            public TonnageSensorsInfo TonnageSensorsInfo { get; set; }

            [DataMember]
            public CalibrationChecklistInfo CalibrationChecklistInfo { get; set; }

            [DataMember]
            public TonnageSignatureInfo TonnageSignatureInfo { get; set; }

            /// <summary>
            /// Null records never appear here after a save, since CreateHitData drops them.
            /// </summary>
            [DataMember]
            public List<CalibrationHitData> HitRecords { get; set; }
        }

        /// <summary>
        /// Serializable copy of TonnageMonitorInfo, identical except that SensorSignal is jagged.
        /// </summary>
        [DataContract]
        private sealed class TonnageMonitorInfoData
        {
            [DataMember]
            public string Manufacturer { get; set; }

            [DataMember]
            public string Model { get; set; }

            [DataMember]
            public string SerialNumber { get; set; }

            [DataMember]
            public string StatusUponArrival { get; set; }

            [DataMember]
            public string Notes { get; set; }

            [DataMember]
            public string ZtThHL { get; set; }

            [DataMember]
            public string ZtOffAz { get; set; }

            [DataMember]
            public string ZtOffPrb { get; set; }

            [DataMember]
            public string ZtTrkPeak { get; set; }

            [DataMember]
            public string ZtZroGain { get; set; }

            [DataMember]
            public string ResolverMasterSlave { get; set; }

            [DataMember]
            public string ResolverRotation4 { get; set; }

            [DataMember]
            public string ResolverStat1Div2 { get; set; }

            [DataMember]
            public string ResolverStat1Div3 { get; set; }

            [DataMember]
            public string ResolverStat1Div5 { get; set; }

            [DataMember]
            public string ResolverStat2Div2 { get; set; }

            [DataMember]
            public string ResolverStat2Div3 { get; set; }

            [DataMember]
            public string ResolverStat2Div5 { get; set; }

            [DataMember]
            public string TtRunCal { get; set; }

            [DataMember]
            public string TtGainZero { get; set; }

            [DataMember]
            public string TtTrackPeak { get; set; }

            [DataMember]
            public string TtNormallyClosedOpen { get; set; }

            /// <summary>
            /// Three rows of four when written by this class; other shapes in a file are clipped or
            /// padded on load.
            /// </summary>
            [DataMember]
            public bool[][] SensorSignal { get; set; }

            [DataMember]
            public string OtherSettings { get; set; }
        }

        /// <summary>
        /// One recorded hit, with the monitor and load-cell readings taken for it.
        /// </summary>
        [DataContract]
        private sealed class CalibrationHitData
        {
            [DataMember]
            public int HitNumber { get; set; }

            [DataMember]
            public DateTime RecordedAt { get; set; }

            [DataMember]
            public CalibrationSnapshotData TonnageMonitor { get; set; }

            [DataMember]
            public CalibrationSnapshotData LoadCells { get; set; }
        }

        /// <summary>
        /// Channels is five long when written here, and Source holds the reading source as an
        /// integer.
        /// </summary>
        [DataContract]
        private sealed class CalibrationSnapshotData
        {
            [DataMember]
            public double[] Channels { get; set; }

            [DataMember]
            public int Source { get; set; }

            [DataMember]
            public DateTime Timestamp { get; set; }
        }
    }
}
