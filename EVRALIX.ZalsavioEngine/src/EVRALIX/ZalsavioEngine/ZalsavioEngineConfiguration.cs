using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EVRALIX.Common;
using EVRALIX.Common.Zalsavio;
using log4net;
using Acquisition;

namespace EVRALIX.ZalsavioEngine
{
    #pragma warning disable 1591
    /// <summary>
    /// Exposes the configuration, diagnostics, load, save, check and export operations for
    /// registered zalsavio units; an unknown zalsavio id is logged and yields false, an empty result or no
    /// action, never an exception.
    /// </summary>
    public class ZalsavioEngineConfiguration : IZalsavioEngineConfiguration
    {
        /// <summary>
        /// Serialises the UI, load, save, check and export operations so that two of them never run
        /// against the units at the same time.
        /// </summary>
        private readonly object _startStopLock = new object();

        public ZalsavioEngineConfiguration()
        {
            UiReadonly = false;
        }

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Configure the readonly mode of the UI
        /// </summary>
        public bool UiReadonly
        {
            // The readonly flag lives in the shared messaging singleton, so setting it on one
            // instance affects every instance and the whole UI.
            get { return SystemIntraClassMessaging.Instance.IsBrowseModeOnly; }
            set { SystemIntraClassMessaging.Instance.IsBrowseModeOnly = value; }
        }


        /// <summary>
        /// Gets all data sources configured on all fahis
        /// </summary>
        /// <returns></returns>
        public IDictionary<Guid, IList<ZalsavioDataSource>> GetAllConfiguredDataSources()
        {
            // ToDictionary throws if two registered units share a ZalsavioId; a unit with no sources
            // maps to an empty list.
            return
                ZalsavioUnitRegistry.Instance.GetUnits()
                    .ToDictionary(ZalsavioIdOf, DictionaryDelegate);
        }

        /// <summary>
        /// Gets all configured data sources belonging to a zalsavio
        /// </summary>
        /// <param name="zalsavioId"></param>
        /// <returns></returns>
        public IEnumerable<ZalsavioDataSource> EnumerateConfiguredDataSources(Guid zalsavioId)
        {
            // This is an iterator, so the lookup runs only when the caller starts enumerating, and
            // an unknown id yields an empty sequence.
            var fu = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);

            if (fu == null)
            {
                yield break;
            }

            foreach (var source in fu.ConfiguredDataSources)
            {
                yield return source.Value.Source;
            }
        }


        /// <summary>
        /// Open the configuration ui
        /// </summary>
        public bool OpenUi(Guid zalsavioId)
        {
            var fu = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);

            if (fu == null)
            {
                Logger.Error(Resources.UnknownCurrentZalsavioError);
                return false;
            }

            Logger.Debug(Resources.OpenUIConfigurationForZalsavio);

            lock (_startStopLock)
            {
                // Read once under the lock so the dialog uses one value even if the flag changes
                // while it is open.
                var readonlyMode = UiReadonly;

                // A hidden, zero-sized window supplies a dispatcher for the dialog and routes its
                // unhandled exceptions through the handler set up in CreateCurrentWindow.
                var currentWindow = CreateCurrentWindow();
                currentWindow.Show();
                try
                {
                    // Invoke blocks until the dialog returns, so the window is closed only after
                    // configuration has finished.
                    var configResult = Convert.ToBoolean(currentWindow.Dispatcher.Invoke(
                        new Func<ZalsavioUnit, bool, Window, bool>((fu1, readonly1, currentWindow1) =>
                        {
                            var res = false;
                            try
                            {
                                // Sampling is stopped and hardware control released before
                                // configuring, and control is regained in finally even if
                                // Configure throws.
                                ZalsavioEngine.SamplingInstance.StopAll();

                                fu1.ReleaseHwControl();

                                res = fu1.Configure(null, readonly1);
                            }
                            catch (Exception e)
                            {
                                //Handle exceptions in the current thread and pass to the Engine
                                if (!currentWindow1.CheckAccess())
                                {
                                    // Off the window's thread, the exception is rethrown on the
                                    // window's dispatcher so its UnhandledException handler sees
                                    // it; a bare throw there would only reach this Invoke.
                                    currentWindow1.Dispatcher.Invoke(DispatcherPriority.Normal,
                                        new Action<Exception>(ex => { throw ex; }), e);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            finally
                            {
                                // Passes whether configuration succeeded, so a failed or thrown
                                // dialog regains control with false.
                                fu1.RegainHwControl(res);
                            }

                            return res;
                        }),
                        fu, readonlyMode, currentWindow));

                    return configResult;
                }
                finally
                {
                    // Runs even when the dialog throws, so the hidden window never outlives the
                    // call.
                    currentWindow.Close();
                }
            }
        }


        /// <summary>
        /// Executes diagnose on Zalsavio Unit
        /// </summary>
        /// <param name="zalsavioId"></param>
        public void OpenDiagnosticsUi(Guid zalsavioId)
        {
            var fu = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);

            if (fu == null)
            {
                Logger.Error(Resources.UnknownCurrentZalsavioError);
                return;
            }

            // Unlike the other dialogs this runs without the lock or a helper window, and if
            // Diagnose throws, hardware control is not regained.
            ZalsavioEngine.SamplingInstance.StopAll();

            fu.ReleaseHwControl();

            Logger.Debug(Resources.OpenDiagnoseWindowForYourZalsavio);

            fu.Diagnose();

            fu.RegainHwControl(false);
        }

        /// <summary>
        /// Loads a configuration from a file
        /// </summary>
        /// <param name="zalsavioId"></param>
        /// <param name="config"></param>
        public void LoadConfiguration(Guid zalsavioId, Stream config)
        {
            var fu = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);

            if (fu == null)
            {
                Logger.Error(Resources.UnknownCurrentZalsavioError);
                return;
            }

            Logger.DebugFormat(Resources.LoadingConfigurationTemplateFromZalsavio, fu.ZalsavioName);

            lock (_startStopLock)
            {
                var currentWindow = CreateCurrentWindow();
                currentWindow.Show();
                try
                {
                    currentWindow.Dispatcher.Invoke(
                        new Action<ZalsavioUnit, Stream, Window>((fu1, zalsavioConfiguration, currentWindow1) =>
                        {
                            try
                            {
                                ZalsavioEngine.SamplingInstance.StopAll();
                                fu1.ReleaseHwControl();

                                // A configuration that fails validation is only logged; control is
                                // still regained with true in finally.
                                if (!fu1.SetConfiguration(zalsavioConfiguration, true))
                                {
                                    Logger.ErrorFormat(Resources.ApplyConfigurationNotValidated);
                                }
                            }
                            catch (Exception e)
                            {
                                // Routes the exception to the window's dispatcher handler when not
                                // already on its thread, the same way as in OpenUi.
                                if (!currentWindow1.CheckAccess())
                                {
                                    //Handle exceptions in the current thread
                                    currentWindow1.Dispatcher.Invoke(DispatcherPriority.Normal,
                                        new Action<Exception>(ex => { throw ex; }), e);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            finally
                            {
                                fu1.RegainHwControl(true);
                            }
                        }),
                        fu, config, currentWindow);
                }
                finally
                {
                    currentWindow.Close();
                }
            }
        }

        /// <summary>
        /// Saves all paramaters to a file
        /// </summary>
        /// <param name="zalsavioId"></param>
        /// <param name="config"></param>
        public void SaveConfiguration(Guid zalsavioId, Stream config)
        {
            var fu = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);

            if (fu == null)
            {
                Logger.Error(Resources.UnknownCurrentZalsavioError);
                return;
            }

            Logger.DebugFormat(Resources.SavingConfigurationTemplateOfZalsavio, fu.ZalsavioName);

            lock (_startStopLock)
            {
                // Writes into the caller's stream; the stream position is left where
                // GetConfiguration ends.
                fu.GetConfiguration(config);
            }
        }

        /// <summary>
        /// Check and return list of errors for current configuration.
        /// </summary>
        public IList<string> CheckCurrentConfiguration(Guid zalsavioId)
        {
            var result = new List<string>();

            var fu = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);

            if (fu == null)
            {
                Logger.Error(Resources.UnknownCurrentZalsavioError);
                return result;
            }

            Logger.DebugFormat(Resources.CheckingConfigurationOfYourZalsavio, fu.ZalsavioName);

            lock (_startStopLock)
            {
                // Each error is rendered with ToString; an empty list means either no errors or an
                // unknown unit.
                result.AddRange(fu.ConfigurationErrors.Select(ErrorText));
            }

            return result;
        }

        /// <summary>
        /// Export Configuration to memory stream and return
        /// </summary>
        public void ExportConfiguration(Guid zalsavioId, Stream report)
        {
            var fu = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);

            if (fu == null)
            {
                Logger.Error(Resources.UnknownCurrentZalsavioError);
                return;
            }

            bool reportCreated;
            lock (_startStopLock)
            {
                // The lock is held only while the report is produced; logging and rewinding happen
                // after it is released.
                reportCreated = fu.Report(report, ReportType.ConfigurationForDisconnectedFrontends);
            }

            if (!reportCreated)
            {
                Logger.ErrorFormat(Resources.UnableToCreateConfigurationSummaryReport);
            }

            // Rewinds so the caller can read the report from the start; this also happens when the
            // report failed, and needs a seekable stream.
            report.Position = 0;
            report.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Export only harwadre configuration to memory stream and return
        /// </summary>
        public void ExportHardwareConfiguration(Guid zalsavioId, Stream report)
        {
            var fu = ZalsavioUnitRegistry.Instance.FindById(zalsavioId);

            if (fu == null)
            {
                Logger.Error(Resources.UnknownCurrentZalsavioError);
                return;
            }

            bool reportCreated;
            lock (_startStopLock)
            {
                // Same as ExportConfiguration but with the hardware report type.
                reportCreated = fu.Report(report, ReportType.ConfigurationForDisconnectedHardware);
            }

            if (!reportCreated)
            {
                Logger.ErrorFormat(Resources.UnableToCreateConfigurationSummaryReport);
            }

            report.Position = 0;
            report.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Creates a transparent window to be used by the UI
        /// </summary>
        /// <returns></returns>
        private static Window CreateCurrentWindow()
        {
            var currentWindow = new Window
            {
                Visibility = Visibility.Hidden,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStyle = WindowStyle.None
            };
            currentWindow.Background = Brushes.Transparent;
            currentWindow.AllowsTransparency = true;
            currentWindow.Height = 0;
            currentWindow.Width = 0;

            // ZalsavioEngineException passes through unchanged, one wrapped in a
            // TargetInvocationException is unwrapped and rethrown, and anything else is marked
            // handled and rethrown wrapped in a generic exception.
            currentWindow.Dispatcher.UnhandledException += (o, args) =>
            {
                if (args.Exception is ZalsavioEngineException)
                {
                    throw args.Exception;
                }

                if (args.Exception is TargetInvocationException)
                {
                    var invocationException = (TargetInvocationException) args.Exception;
                    if (invocationException.InnerException is ZalsavioEngineException)
                    {
                        var engineException = (ZalsavioEngineException) invocationException.InnerException;

                        // Specific exception is already serializable
                        EnsureExceptionPropertiesAreSet(engineException);

                        throw engineException;
                    }
                }

                args.Handled = true;
                // Handled is set first, yet the new throw still escapes the handler and carries
                // the original as its inner exception.
                throw new Exception(Resources.ErrorDuringConfiguration, args.Exception);
            };
            return currentWindow;
        }

        /// <summary>
        /// Runs the exception through a serialization round trip in memory: GetObjectData fills the
        /// info and the ObjectManager fixups apply it back to the same instance.
        /// </summary>
        private static void EnsureExceptionPropertiesAreSet(Exception e)
        {
            var context = new StreamingContext(StreamingContextStates.CrossAppDomain);
            var manager = new ObjectManager(null, context);
            var info = new SerializationInfo(e.GetType(), new FormatterConverter());

            e.GetObjectData(info, context);
            manager.RegisterObject(e, 1, info);
            manager.DoFixups();
        }

        /// <summary>
        /// Gets all configured data sources belonging to a zalsavio
        /// </summary>
        /// <returns></returns>
        IList<ZalsavioDataSource> DictionaryDelegate(ZalsavioUnit fu)
        {
            // Materialised with ToList so each dictionary value is a concrete list, not a lazy
            // iterator.
            return EnumerateConfiguredDataSources(fu.ZalsavioId).ToList();
        }

        // Methods, not lambdas: the lambdas of the window methods share the compiler's lambda class,
        // whose fields name WPF types, and that class does not load where WPF is absent (Mono).
        static Guid ZalsavioIdOf(ZalsavioUnit fu) { return fu.ZalsavioId; }

        static string ErrorText(ZalsavioEvent error) { return error.ToString(); }
    }
    #pragma warning restore 1591
}
