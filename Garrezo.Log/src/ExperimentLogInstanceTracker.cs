/*
 * Keeps one process-wide ExperimentLog and announces when it is replaced. The setter strips the
 * old log's event handlers before storing the new value, then raises the change event with a null
 * sender, so subscribers must read CurrentAppLevelExperimentLog again to get the new log.
 */
using System;

namespace Garrezo.Log
{
    public static class ExperimentLogInstanceTracker
    {
        public static event EventHandler CurrentAppLevelExperimentLogChanged;

        private static ExperimentLog _currentAppLevelExperimentLog;

        public static ExperimentLog CurrentAppLevelExperimentLog
        {
            get
            {
                return _currentAppLevelExperimentLog;
            }
            set
            {
                if(_currentAppLevelExperimentLog != null)
                {
                    // This also runs when the same instance is assigned again, leaving that log
                    // with no handlers.
                    _currentAppLevelExperimentLog.ClearAllEventHandlers();
                }

                _currentAppLevelExperimentLog = value;
                RaiseCurrentAppLevelExperimentLogChanged();
            }
        }

        private static void RaiseCurrentAppLevelExperimentLogChanged()
        {
            if (CurrentAppLevelExperimentLogChanged != null)
            {
                CurrentAppLevelExperimentLogChanged(null, EventArgs.Empty);
            }
        }
    }
}
