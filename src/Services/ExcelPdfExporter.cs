/*
 * Turns a populated .xlsm workbook into a PDF by driving a separate Excel process through COM
 * interop. Export checks the paths, starts a hidden Excel with alerts and events off and macro
 * security lowered, opens the workbook and runs its placement macro. It then saves, fully
 * recalculates and exports the PDF. Every Excel call that can meet a busy Excel goes through a
 * wait or retry helper, and all of them share IsExcelBusyException to tell transient busy errors
 * from real failures. The finally block closes without saving, restores settings, quits Excel and
 * releases the COM objects whether or not the export succeeded.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ForceView.Services
{
  public sealed class ExcelPdfExporter
  {
    /// <summary>
    /// Only checks that the Excel ProgID is registered; it does not start Excel.
    /// </summary>
    public bool IsExcelAvailable()
    {
      Type excelType = Type.GetTypeFromProgID("Excel.Application");
      return excelType != null;
    }

    public void Export(string xlsmFilePath, string pdfFilePath)
    {
      if (string.IsNullOrWhiteSpace(xlsmFilePath))
      {
        throw new ArgumentException("An XLSM file path is required.", nameof(xlsmFilePath));
      }

      if (!File.Exists(xlsmFilePath))
      {
        throw new FileNotFoundException("The populated calibration workbook was not found.", xlsmFilePath);
      }

      if (string.IsNullOrWhiteSpace(pdfFilePath))
      {
        throw new ArgumentException("A PDF output path is required.", nameof(pdfFilePath));
      }

      string pdfDirectory = Path.GetDirectoryName(pdfFilePath);
      if (!string.IsNullOrWhiteSpace(pdfDirectory))
      {
        Directory.CreateDirectory(pdfDirectory);
      }

      Type excelType = Type.GetTypeFromProgID("Excel.Application");
      if (excelType == null)
      {
        throw new ExcelNotAvailableException("Microsoft Excel is not installed.");
      }

      Application application = null;
      Workbooks workbooks = null;
      Workbook workbook = null;
      // Starting value so that finally has something to restore even if Export fails before the
      // current setting is read.
      MsoAutomationSecurity previousAutomationSecurity = MsoAutomationSecurity.msoAutomationSecurityByUI;

      try
      {
        // The as cast yields null instead of throwing when the created object is not an
        // Application, which the next check turns into ExcelNotAvailableException.
        application = Activator.CreateInstance(excelType) as Application;
        if (application == null)
        {
          throw new ExcelNotAvailableException("Microsoft Excel could not be started.");
        }

        // Hidden, without dialogs, events or link-update prompts, so unattended automation does
        // not block waiting on UI. AutomationSecurity is lowered so RunPlacementMacros can run the
        // workbook's macro, and the previous value is kept for finally.
        application.Visible = false;
        application.DisplayAlerts = false;
        application.ScreenUpdating = false;
        application.EnableEvents = false;
        application.AskToUpdateLinks = false;
        previousAutomationSecurity = application.AutomationSecurity;
        application.AutomationSecurity = MsoAutomationSecurity.msoAutomationSecurityLow;

        workbooks = application.Workbooks;

        // Positional Open arguments: full path (Excel runs in its own process), UpdateLinks 0,
        // ReadOnly false (workbook.Save writes back later), IgnoreReadOnlyRecommended true and
        // AddToMru false.
        workbook = workbooks.Open(
          Path.GetFullPath(xlsmFilePath),
          0,
          false,
          Type.Missing,
          Type.Missing,
          Type.Missing,
          true,
          Type.Missing,
          Type.Missing,
          Type.Missing,
          Type.Missing,
          Type.Missing,
          false,
          Type.Missing,
          Type.Missing);

        // Order matters: wait for Excel to settle, run the macro, wait, save so the macro's
        // changes are written into the .xlsm, then fully recalculate and wait before exporting.
        // The waits time out silently, so a slow Excel still moves on.
        System.Threading.Thread.Sleep(500);
        WaitForExcelReady(application, 10000);
        RunPlacementMacros(application, workbook);
        WaitForExcelReady(application, 10000);
        workbook.Save();
        CalculateWithRetry(application);
        WaitForExcelReady(application, 10000);

        // Removing any old PDF first lets the existence check after export prove that this run
        // created the file.
        if (File.Exists(pdfFilePath))
        {
          File.Delete(pdfFilePath);
        }

        ExportPdfWithRetry(workbook, pdfFilePath);

        if (!File.Exists(pdfFilePath))
        {
          throw new IOException("Excel did not create the PDF file.");
        }
      }
      catch (COMException exception)
      {
        // Only COMException is wrapped here. ExcelNotAvailableException, IOException and the
        // InvalidOperationException from RunMacroWithRetry pass through unchanged.
        throw new InvalidOperationException("Excel was unable to export the calibration report.", exception);
      }
      finally
      {
        // Each cleanup step has its own empty catch, so one failing call doesn't skip the rest.
        // Closing with false discards the recalculation done after Save.
        if (workbook != null)
        {
          try
          {
            workbook.Close(false, Type.Missing, Type.Missing);
          }
          catch
          {
          }
        }

        if (application != null)
        {
          try
          {
            // Events and macro security are restored on the instance before it quits.
            application.AutomationSecurity = previousAutomationSecurity;
          }
          catch
          {
          }

          try
          {
            application.EnableEvents = true;
          }
          catch
          {
          }

          try
          {
            application.Quit();
          }
          catch
          {
          }
        }

        // Child objects are released before the application. The two collect-and-finalize rounds
        // then let remaining runtime callable wrappers release their references, so the Excel
        // process is not kept alive.
        ReleaseComObject(workbook);
        ReleaseComObject(workbooks);
        ReleaseComObject(application);

        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForPendingFinalizers();
      }
    }

    /// <summary>
    /// FinalReleaseComObject drops every reference the wrapper holds. Null and non-COM values are
    /// ignored, and failures are swallowed so cleanup continues.
    /// </summary>
    private static void ReleaseComObject(object value)
    {
      if (value == null || !Marshal.IsComObject(value))
      {
        return;
      }

      try
      {
        Marshal.FinalReleaseComObject(value);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Polls every 200 ms until Excel reports Ready with calculation done, or the deadline passes.
    /// With 10000 ms that is about 50 polls. A timeout returns normally. A busy COM error counts as
    /// not ready yet; any other COM error is rethrown.
    /// </summary>
    private static void WaitForExcelReady(Application application, int timeoutMilliseconds)
    {
      if (application == null)
      {
        return;
      }

      DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
      while (DateTime.UtcNow < deadline)
      {
        try
        {
          bool ready = application.Ready;
          XlCalculationState calculationState = application.CalculationState;
          if (ready && calculationState == XlCalculationState.xlDone)
          {
            break;
          }
        }
        catch (COMException exception)
        {
          if (!IsExcelBusyException(exception))
          {
            throw;
          }
        }

        System.Threading.Thread.Sleep(200);
      }
    }

    private static void RunPlacementMacros(Application application, Workbook workbook)
    {
      if (application == null || workbook == null)
      {
        return;
      }

      // Builds a fully qualified macro reference, quoting the workbook name and doubling any
      // apostrophe inside it. Example: O'Neil.xlsm becomes
      // 'O''Neil.xlsm'!Module2.ApplyPlacementFromCells.
      string macroHost = "'" + workbook.Name.Replace("'", "''") + "'!Module2.ApplyPlacementFromCells";
      RunMacroWithRetry(application, macroHost);
    }

    /// <summary>
    /// Up to 10 attempts 300 ms apart. Application.Run takes its 30 optional macro arguments
    /// positionally, so each one is Type.Missing. A non-busy error, or a failure on the tenth
    /// attempt, is wrapped in an InvalidOperationException naming the macro.
    /// </summary>
    private static void RunMacroWithRetry(Application application, string macroName)
    {
      for (int attempt = 1; attempt <= 10; attempt++)
      {
        try
        {
          application.Run(
            macroName,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing);
          return;
        }
        catch (COMException exception)
        {
          if (!IsExcelBusyException(exception) || attempt == 10)
          {
            throw new InvalidOperationException(
              "Excel could not run report macro \"" + macroName + "\".",
              exception);
          }

          System.Threading.Thread.Sleep(300);
        }
      }
    }

    /// <summary>
    /// CalculateFull recalculates every formula in open workbooks. It is retried only on busy
    /// errors, up to 10 times 300 ms apart. A wait that times out still counts as success.
    /// </summary>
    private static void CalculateWithRetry(Application application)
    {
      for (int attempt = 1; attempt <= 10; attempt++)
      {
        try
        {
          application.CalculateFull();
          WaitForCalculationToFinish(application, 15000);
          return;
        }
        catch (COMException exception)
        {
          if (!IsExcelBusyException(exception) || attempt == 10)
          {
            throw;
          }

          System.Threading.Thread.Sleep(300);
        }
      }
    }

    /// <summary>
    /// Like WaitForExcelReady but checks only CalculationState, with the caller's timeout, and also
    /// returns silently at the deadline.
    /// </summary>
    private static void WaitForCalculationToFinish(Application application, int timeoutMilliseconds)
    {
      DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
      while (DateTime.UtcNow < deadline)
      {
        try
        {
          if (application.CalculationState == XlCalculationState.xlDone)
          {
            break;
          }
        }
        catch (COMException exception)
        {
          if (!IsExcelBusyException(exception))
          {
            throw;
          }
        }

        System.Threading.Thread.Sleep(200);
      }
    }

    /// <summary>
    /// The two codes matched here are the only ones treated as transient. ErrorCode is a signed
    /// int, so the unsigned hex literals need unchecked casts. A null exception counts as not busy.
    /// </summary>
    private static bool IsExcelBusyException(COMException exception)
    {
      if (exception == null)
      {
        return false;
      }

      return exception.ErrorCode == unchecked((int)0x800AC472)
        || exception.ErrorCode == unchecked((int)0x80010001);
    }

    /// <summary>
    /// Export arguments: PDF type, full output path, standard quality, IncludeDocProperties true,
    /// IgnorePrintAreas false so the workbook's print areas apply, all pages, and OpenAfterPublish
    /// false. Busy errors are retried up to 10 times 500 ms apart.
    /// </summary>
    private static void ExportPdfWithRetry(Workbook workbook, string pdfFilePath)
    {
      for (int attempt = 1; attempt <= 10; attempt++)
      {
        try
        {
          workbook.ExportAsFixedFormat(
            XlFixedFormatType.xlTypePDF,
            Path.GetFullPath(pdfFilePath),
            XlFixedFormatQuality.xlQualityStandard,
            true,
            false,
            Type.Missing,
            Type.Missing,
            false,
            Type.Missing);
          return;
        }
        catch (COMException exception)
        {
          if (!IsExcelBusyException(exception) || attempt == 10)
          {
            throw;
          }

          System.Threading.Thread.Sleep(500);
        }
      }
    }
  }

  /// <summary>
  /// Thrown by Export when Excel is not registered or could not be started, so callers can tell a
  /// missing Excel apart from failures while Excel runs, which surface as
  /// InvalidOperationException.
  /// </summary>
  public sealed class ExcelNotAvailableException : Exception
  {
    public ExcelNotAvailableException(string message)
      : base(message)
    {
    }

    public ExcelNotAvailableException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }
}
