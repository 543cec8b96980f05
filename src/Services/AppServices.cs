/*
 * Keeps one shared instance of each application service and the one calibration draft in progress,
 * with its optional session id and name. The services are created once, when the static class is
 * first used, and read-only properties expose them. BeginNewCalibration and
 * ClearCurrentCalibration reset the draft, id and name together. SetCurrentCalibration replaces
 * all three, while SetCurrentSessionIdentity changes only the id and name. Blank id or name
 * strings are stored as null.
 */
using ForceView.Bluetooth;
using ForceView.Models;

namespace ForceView.Services
{
    /// <summary>
    /// Application-wide service instances and the calibration currently in progress.
    /// </summary>
    public static class AppServices
    {
        /// <summary>
        /// These fields are readonly and set by static initializers, so each getter returns the
        /// same instance for as long as the application runs.
        /// </summary>
        private static readonly BleOrchestrator _bleOrchestrator = new BleOrchestrator();
        private static readonly CornerStore _cornerStore = new CornerStore();
        private static readonly TonnageMonitorService _tonnageMonitorService = new TonnageMonitorService();
        private static readonly CalibrationSessionManager _calibrationSessionManager = new CalibrationSessionManager();
        private static readonly ServiceAuthorizationService _serviceAuthorization = new ServiceAuthorizationService();
        private static readonly ReportBrandingService _reportBranding = new ReportBrandingService();

        /// <summary>
        /// The draft, id and name are the only mutable state here. They stay null until a Begin or
        /// Set method runs, and return to null after ClearCurrentCalibration.
        /// </summary>
        private static CalibrationDraft _currentCalibration;
        private static string _currentCalibrationSessionId;
        private static string _currentCalibrationSessionName;

        public static BleOrchestrator BleOrchestrator
        {
            get { return _bleOrchestrator; }
        }

        public static CornerStore CornerStore
        {
            get { return _cornerStore; }
        }

        public static CalibrationDraft CurrentCalibration
        {
            get { return _currentCalibration; }
        }

        public static TonnageMonitorService TonnageMonitorService
        {
            get { return _tonnageMonitorService; }
        }

        public static string CurrentCalibrationSessionId
        {
            get { return _currentCalibrationSessionId; }
        }

        public static string CurrentCalibrationSessionName
        {
            get { return _currentCalibrationSessionName; }
        }

        public static CalibrationSessionManager CalibrationSessionManager
        {
            get { return _calibrationSessionManager; }
        }

        public static ServiceAuthorizationService ServiceAuthorization
        {
            get { return _serviceAuthorization; }
        }

        public static ReportBrandingService ReportBranding
        {
            get { return _reportBranding; }
        }

        /// <summary>
        /// Starts a fresh calibration with no session identity.
        /// </summary>
        public static CalibrationDraft BeginNewCalibration()
        {
            _currentCalibration = new CalibrationDraft();
            // The id and name are cleared so a new draft is not tied to an earlier session. The
            // draft is returned so the caller can fill it directly.
            _currentCalibrationSessionId = null;
            _currentCalibrationSessionName = null;
            return _currentCalibration;
        }

        public static void ClearCurrentCalibration()
        {
            _currentCalibration = null;
            _currentCalibrationSessionId = null;
            _currentCalibrationSessionName = null;
        }

        public static void SetCurrentCalibration(CalibrationDraft calibration, string sessionId, string sessionName)
        {
            _currentCalibration = calibration;
            // Empty or whitespace-only strings become null, so "  " is stored as null and callers
            // need only test for null. The calibration is stored as given, even if it is null.
            _currentCalibrationSessionId = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId;
            _currentCalibrationSessionName = string.IsNullOrWhiteSpace(sessionName) ? null : sessionName;
        }

        public static void SetCurrentSessionIdentity(string sessionId, string sessionName)
        {
            // The draft reference is left as it is, so this can set or change the identity of a
            // draft that is already current.
            _currentCalibrationSessionId = string.IsNullOrWhiteSpace(sessionId) ? null : sessionId;
            _currentCalibrationSessionName = string.IsNullOrWhiteSpace(sessionName) ? null : sessionName;
        }
    }
}
