/*
 * Keeps a saved mapping from Bluetooth addresses to Corner values in memory and mirrors it to a
 * JSON file under the user's local application data folder. The constructor builds the file path
 * and calls Load. Each change through SetExclusive rewrites the whole file through Save.
 * Corner.Unassigned is never stored: Get returns it for unknown addresses, and passing it to
 * SetExclusive removes the address.
 */
using ForceView.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ForceView.Services
{
  public sealed class CornerStore
  {
    private readonly string _filePath;
    /// <summary>
    /// Address-to-corner map. Load and SetExclusive both filter out Corner.Unassigned, so the map
    /// never holds it.
    /// </summary>
    private readonly Dictionary<ulong, Corner> _assignments = new Dictionary<ulong, Corner>();

    public CornerStore()
    {
      string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ForceView");
      Directory.CreateDirectory(directory);
      _filePath = Path.Combine(directory, "corner_assignments.json");
      Load();
    }

    public Corner Get(ulong bluetoothAddress)
    {
      if (_assignments.TryGetValue(bluetoothAddress, out Corner corner))
      {
        return corner;
      }

      return Corner.Unassigned;
    }

    /// <summary>
    /// Scans linearly and returns the first address whose value matches, or null. Asking for
    /// Unassigned returns null at once, since that value is never stored.
    /// </summary>
    public ulong? GetAddressFor(Corner corner)
    {
      if (corner == Corner.Unassigned)
      {
        return null;
      }

      foreach (KeyValuePair<ulong, Corner> pair in _assignments)
      {
        if (pair.Value == corner)
        {
          return pair.Key;
        }
      }

      return null;
    }

    public void SetExclusive(ulong bluetoothAddress, Corner corner)
    {
      if (corner == Corner.Unassigned)
      {
        _assignments.Remove(bluetoothAddress);
        Save();
        return;
      }

      // The conflicting keys are copied with ToArray before any removal, because removing from a
      // Dictionary while enumerating it throws. Example: if address A holds corner X and B is set
      // to X, A is dropped and B takes X.
      IEnumerable<ulong> conflicts = _assignments
        .Where(pair => pair.Value == corner && pair.Key != bluetoothAddress)
        .Select(pair => pair.Key)
        .ToArray();
      foreach (ulong address in conflicts)
      {
        _assignments.Remove(address);
      }

      _assignments[bluetoothAddress] = corner;
      Save();
    }

    public IDictionary<ulong, Corner> GetAll()
    {
      // Returns a copy, so callers can't change stored assignments without going through
      // SetExclusive and Save.
      return new Dictionary<ulong, Corner>(_assignments);
    }

    private void Load()
    {
      // Clearing first means a missing or unreadable file leaves the store empty rather than
      // half-filled.
      _assignments.Clear();
      if (!File.Exists(_filePath))
      {
        return;
      }

      try
      {
        var serializer = new DataContractJsonSerializer(typeof(List<CornerAssignmentRecord>));
        using (FileStream stream = File.OpenRead(_filePath))
        {
          if (!(serializer.ReadObject(stream) is List<CornerAssignmentRecord> records))
          {
            return;
          }

          foreach (CornerAssignmentRecord record in records)
          {
            // Skips null records, corner names that don't parse (matching ignores case), and
            // Unassigned. A later record for the same address overwrites an earlier one.
            if (record == null || !Enum.TryParse(record.Corner, true, out Corner corner) || corner == Corner.Unassigned)
            {
              continue;
            }

            _assignments[record.BluetoothAddress] = corner;
          }
        }
      }
      catch
      {
        // Any failure, such as malformed JSON or a read error, discards everything loaded so far,
        // so startup continues with no assignments.
        _assignments.Clear();
      }
    }

    private void Save()
    {
      // Corners are written by enum name, which is what Load's Enum.TryParse expects.
      var records = _assignments.Select(pair => new CornerAssignmentRecord
      {
        BluetoothAddress = pair.Key,
        Corner = pair.Value.ToString()
      }).ToList();

      var serializer = new DataContractJsonSerializer(typeof(List<CornerAssignmentRecord>));
      // Serializes to a .tmp file first, so the existing file is replaced only after the new
      // content has been written completely. Exceptions propagate to SetExclusive's caller after
      // the in-memory change has already been made.
      string temporaryPath = _filePath + ".tmp";
      using (FileStream stream = File.Create(temporaryPath))
      {
        serializer.WriteObject(stream, records);
      }

      if (File.Exists(_filePath))
      {
        File.Delete(_filePath);
      }
      File.Move(temporaryPath, _filePath);
    }

    [DataContract]
    private sealed class CornerAssignmentRecord
    {
      [DataMember]
      public ulong BluetoothAddress { get; set; }

      [DataMember]
      public string Corner { get; set; }
    }
  }
}
