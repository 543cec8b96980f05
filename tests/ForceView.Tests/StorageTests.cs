/*
 * Tests of on-disk storage that reopen data through fresh instances reading files under the test
 * data folder. CalibrationSessionManager saves a CalibrationDraft into a per-session folder and
 * lists it with summary fields. It loads the draft back, renames it in place and deletes it. The
 * tests also cover blank names, failed writes and corrupt files. CornerStore keeps at most one
 * address per press corner and writes the assignments to a JSON file that tolerates damage.
 */
using System;
using System.IO;
using System.Linq;
using ForceView.Models;
using ForceView.Services;
using Xunit;

namespace ForceView.Tests
{
    public class StorageTests
    {
        [Fact]
        public void SavedSessionIsListedLoadsBackAndIsGoneAfterDelete()
        {
            var manager = new CalibrationSessionManager();
            // One value is set in each kind of field: nested info, enums, per-hit channels,
            // signature arrays and a two-dimensional sensor flag array, so the round trip covers
            // each.
            var draft = new CalibrationDraft();
            draft.CustomerPressInfo.Company = "Acme Stamping";
            draft.CustomerPressInfo.PressNumber = "7";
            draft.CustomerPressInfo.PressCapacityUnit = CapacityUnit.MetricTons;
            draft.LoadCellReadingSource = CalibrationReadingSource.ManualEntry;
            var hit = new CalibrationHitRecord { HitNumber = 1 };
            hit.LoadCells.Channels[1] = 101.5;
            hit.TonnageMonitor.Channels[0] = 402;
            draft.HitRecords.Add(hit);
            draft.TonnageSignatureInfo.XValues = new[] { 0.0, 1.0 };
            draft.TonnageSignatureInfo.Channels[2] = new[] { 5.0, 6.0 };
            draft.TonnageMonitorInfo.SensorSignal[1, 3] = true;

            // A null session id starts a new session, and the name's outer spaces are trimmed.
            CalibrationSessionInfo saved = manager.Save(draft, null, "  Line 2 / Press 7  ");

            CalibrationSessionInfo listed = manager.GetSessions().Single(item => item.SessionId == saved.SessionId);
            Assert.Equal("Line 2 / Press 7", listed.SessionName);
            Assert.Equal("Acme Stamping", listed.Company);
            // The listing carries summary fields such as company and hit count without loading the
            // whole draft.
            Assert.Equal(1, listed.HitCount);

            CalibrationDraft loaded = manager.Load(saved.SessionId, out CalibrationSessionInfo info);
            Assert.Equal("Line 2 / Press 7", info.SessionName);
            Assert.Equal("7", loaded.CustomerPressInfo.PressNumber);
            Assert.Equal(CapacityUnit.MetricTons, loaded.CustomerPressInfo.PressCapacityUnit);
            Assert.Equal(CalibrationReadingSource.ManualEntry, loaded.LoadCellReadingSource);
            Assert.Equal(101.5, loaded.HitRecords.Single().LoadCells.Channels[1]);
            Assert.Equal(402, loaded.HitRecords.Single().TonnageMonitor.Channels[0]);
            Assert.Equal(new[] { 5.0, 6.0 }, loaded.TonnageSignatureInfo.Channels[2]);
            Assert.True(loaded.TonnageMonitorInfo.SensorSignal[1, 3]);

            manager.Delete(saved.SessionId);

            Assert.DoesNotContain(manager.GetSessions(), item => item.SessionId == saved.SessionId);
            // Once deleted, loading by the old id fails with FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => manager.Load(saved.SessionId, out _));
        }

        [Fact]
        public void SavingUnderANewNameReplacesTheSessionFileAndKeepsCreatedAt()
        {
            var manager = new CalibrationSessionManager();
            var draft = new CalibrationDraft { CreatedAt = new DateTime(2026, 1, 2, 3, 4, 5) };
            CalibrationSessionInfo first = manager.Save(draft, null, "First");

            // CreatedAt is changed before the second save, and the assertions show the saved
            // session keeps the first value.
            draft.CreatedAt = DateTime.Now;
            // Passing the existing id saves into the same session instead of creating one.
            CalibrationSessionInfo renamed = manager.Save(draft, first.SessionId, "Second");

            Assert.Equal(first.SessionId, renamed.SessionId);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), renamed.CreatedAt);
            string folder = Path.Combine(TestEnvironment.DataFolder, "CalibrationSessions", first.SessionId);
            // After the rename the folder holds a single file, named with the new session name
            // followed by "__".
            string secondFile = Directory.GetFiles(folder).Single();
            Assert.StartsWith("Second__", Path.GetFileName(secondFile));

            // A rename whose write fails keeps the file saved before it.
            Directory.CreateDirectory(secondFile.Replace("Second__", "Third__") + ".tmp");
            Assert.Throws<UnauthorizedAccessException>(() => manager.Save(draft, first.SessionId, "Third"));
            // The failed rename left the "Second" file intact and loadable.
            manager.Load(first.SessionId, out CalibrationSessionInfo kept);
            Assert.Equal("Second", kept.SessionName);
            manager.Delete(first.SessionId);
        }

        [Fact]
        public void BlankNameAndCorruptFileGiveTheirErrors()
        {
            var manager = new CalibrationSessionManager();

            // A name that is only whitespace is rejected before anything is written.
            var blank = Assert.Throws<InvalidOperationException>(() => manager.Save(new CalibrationDraft(), null, "   "));
            Assert.Equal("Enter a session name.", blank.Message);

            CalibrationSessionInfo saved = manager.Save(new CalibrationDraft(), null, "Corrupt");
            string folder = Path.Combine(TestEnvironment.DataFolder, "CalibrationSessions", saved.SessionId);
            // "null" is valid JSON but gives no draft, which must be reported as an invalid file.
            File.WriteAllText(Directory.GetFiles(folder).Single(), "null");

            var invalid = Assert.Throws<InvalidDataException>(() => manager.Load(saved.SessionId, out _));
            Assert.Equal("The calibration session file is invalid.", invalid.Message);
            // The listing skips the corrupt session instead of failing.
            Assert.DoesNotContain(manager.GetSessions(), item => item.SessionId == saved.SessionId);
            // Delete still removes a session that cannot be loaded.
            manager.Delete(saved.SessionId);
        }

        [Fact]
        public void CornerMovesExclusivelyAndPersists()
        {
            // 0xA1 takes LR and 0xB2 takes RR; moving 0xB2 to LR must unassign 0xA1 and free RR.
            var store = new CornerStore();
            store.SetExclusive(0xA1, Corner.LR);
            store.SetExclusive(0xB2, Corner.RR);

            store.SetExclusive(0xB2, Corner.LR);

            // A new store reads the assignments back from the file, proving they were persisted.
            var reloaded = new CornerStore();
            Assert.Equal(Corner.Unassigned, reloaded.Get(0xA1));
            Assert.Equal(Corner.LR, reloaded.Get(0xB2));
            Assert.Equal(0xB2UL, reloaded.GetAddressFor(Corner.LR));
            Assert.Null(reloaded.GetAddressFor(Corner.RR));

            // Setting Unassigned removes the address entirely, so nothing is left to list.
            reloaded.SetExclusive(0xB2, Corner.Unassigned);
            Assert.Empty(new CornerStore().GetAll());
        }

        [Fact]
        public void UnreadableCornerFileLoadsAsNoAssignments()
        {
            // A damaged file loads as no assignments instead of throwing.
            File.WriteAllText(Path.Combine(TestEnvironment.DataFolder, "corner_assignments.json"), "{not json");

            Assert.Empty(new CornerStore().GetAll());
        }
    }
}
