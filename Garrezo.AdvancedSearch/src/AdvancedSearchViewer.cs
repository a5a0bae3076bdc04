/*
 * Runs a modeless WPF search window on its own STA thread with its own dispatcher loop, while
 * keeping the caller's dispatcher so that channel redraws run on the host thread. Open either
 * starts that thread or brings an existing window to the front. The thread builds the view, view
 * model and window, then blocks in Dispatcher.Run. Closing saves the window geometry and stops and
 * clears the searches, and Closed shuts the loop down, disposes the view model and signals
 * _closeEvent, which Close waits on. _lock guards the state shared between the host thread and the
 * window thread.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Garrezo.AdvancedSearch.Helpers;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.Service;
using Garrezo.AdvancedSearch.ViewModels;
using Garrezo.AdvancedSearch.Views;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch
{
    public class AdvancedSearchViewer : IDisposable
    {
        /// <summary>
        /// Guards the window reference, _isUiOpen and _mainThreadDispatcher, which both the host
        /// thread and the window thread read and write.
        /// </summary>
        private readonly object _lock = new object();
        private Window _advSearchModelessWnd;
        /// <summary>
        /// Starts signaled, so Close returns at once when no window exists; Close resets it before
        /// asking the window to close, and Closed sets it again.
        /// </summary>
        private readonly ManualResetEvent _closeEvent = new ManualResetEvent(true);
        /// <summary>
        /// Set when Open starts the window thread, before the thread has assigned the window, so a
        /// second Open in that gap does not start another thread; cleared in Closed.
        /// </summary>
        private bool _isUiOpen;
        private Dispatcher _mainThreadDispatcher;
        private readonly ISearchConfig _searchConfig;
        private readonly IReviewConfig _reviewConfig;
        private readonly IGarrezoReview _garrezoReview;
        private readonly ISearchService _searchService;

        public bool IsUiEnabled
        {
            // The reference is copied under the lock, then read through the window's own
            // dispatcher, because WPF objects can only be touched on their owning thread; with no
            // window the result is false.
            get
            {
                Window wnd;
                lock (_lock)
                {
                    wnd = _advSearchModelessWnd;
                }
                return wnd != null && wnd.Dispatcher.Invoke(() => wnd.IsEnabled);
            }

            set
            {
                Window wnd;
                lock (_lock)
                {
                    wnd = _advSearchModelessWnd;
                }
                // With no window the value is dropped.
                wnd?.Dispatcher.Invoke(() => { wnd.IsEnabled = value; });
            }
        }

        public Window AdvSearchModelessWnd
        {
            get
            {
                lock (_lock)
                {
                    return _advSearchModelessWnd;
                }
            }
        }

        public Dispatcher MainThreadDispatcher
        {
            get
            {
                lock (_lock)
                {
                    return _mainThreadDispatcher;
                }
            }
        }

        public AdvancedSearchViewer(ISearchConfig searchConfig, IReviewConfig reviewConfig, IGarrezoReview garrezoReview, ISearchService searchService)
        {
            _searchConfig = searchConfig;
            _reviewConfig = reviewConfig;
            _garrezoReview = garrezoReview;
            _searchService = searchService;
        }

        /// <summary>
        /// Entry point of the window thread; TlsSetThreadIndexValue is called on this new thread
        /// before any view or view model is created.
        /// </summary>
        private void OpenAdvancedSearchDialog(IntPtr hParent)
        {
            try
            {
                _garrezoReview.TlsSetThreadIndexValue();

                var view = new AdvancedSearchView
                {
                    DataContext = new AdvancedSearchViewModel(_mainThreadDispatcher, _searchConfig, _reviewConfig, _garrezoReview, _searchService)
                };

                // A stored width or height of zero counts as unset and becomes 900 or 750; left
                // and top are used as stored.
                if (_searchConfig.WindowWidth == 0)
                {
                    _searchConfig.WindowWidth = 900;
                }
                if (_searchConfig.WindowHeight == 0)
                {
                    _searchConfig.WindowHeight = 750;
                }

                _advSearchModelessWnd = new Window
                {
                    Title = @"Data Insights",
                    Content = view,
                    Left = _searchConfig.WindowLeft,
                    Top = _searchConfig.WindowTop,
                    Width = _searchConfig.WindowWidth,
                    Height = _searchConfig.WindowHeight,
                    ResizeMode = ResizeMode.CanResizeWithGrip
                };
                _advSearchModelessWnd.EnsureFullyVisible();
                _advSearchModelessWnd.Closing += OnAdvancedSearchModelessWindowClosing;
                _advSearchModelessWnd.Closed += OnAdvancedSearchModelessWindowClosed;
                _advSearchModelessWnd.LocationChanged += AdvSearchModelessWndLocationOrSizeChanged;
                _advSearchModelessWnd.SizeChanged += AdvSearchModelessWndLocationOrSizeChanged;
                _advSearchModelessWnd.Show();
                // Dispatcher.Run blocks this thread until InvokeShutdown in the Closed handler, so
                // the thread lives exactly as long as the window.
                Dispatcher.CurrentDispatcher.UnhandledException += CurrentDispatcherUnhandledException;
                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                // Rethrown at the top of the thread's entry method, where nothing else catches it.
                throw;
            }
        }

        private void CurrentDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Only exceptions whose Source is "OxyPlot" are logged and marked handled so the
            // window keeps running; all others stay unhandled and take the dispatcher's default
            // path.
            if (e.Exception.Source == "OxyPlot")
            {
                GarrezoLogger.Error(e.Exception.ToString());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Fires on every move and resize and copies the geometry into the config as truncated
        /// integers (a width of 900.7 is stored as 900), then asks the view model to refresh its
        /// title.
        /// </summary>
        private void AdvSearchModelessWndLocationOrSizeChanged(object sender, EventArgs e)
        {
            if (_searchConfig != null)
            {
                _searchConfig.WindowLeft = (int)_advSearchModelessWnd.Left;
                _searchConfig.WindowTop = (int)_advSearchModelessWnd.Top;
                _searchConfig.WindowWidth = (int)_advSearchModelessWnd.Width;
                _searchConfig.WindowHeight = (int)_advSearchModelessWnd.Height;
            }
            
            // The as-casts let a window whose content or data context is of another type skip the
            // refresh.
            var view = _advSearchModelessWnd.Content as AdvancedSearchView;
            var viewModel = view?.DataContext as AdvancedSearchViewModel;
            viewModel?.RefreshSearchTitle();
        }

        private void OnAdvancedSearchModelessWindowClosing(object sender, EventArgs e)
        {
            // PrepareForClosingUi takes _lock again on this same thread, which is allowed because
            // Monitor locks are reentrant.
            lock (_lock)
            {
                if (_searchConfig != null)
                {
                    _searchConfig.WindowLeft = (int)_advSearchModelessWnd.Left;
                    _searchConfig.WindowTop = (int)_advSearchModelessWnd.Top;
                    _searchConfig.WindowWidth = (int)_advSearchModelessWnd.Width;
                    _searchConfig.WindowHeight = (int)_advSearchModelessWnd.Height;
                }
                // Detaching itself means a later Closing on the same window skips the save and
                // cleanup.
                _advSearchModelessWnd.Closing -= OnAdvancedSearchModelessWindowClosing;
                PrepareForClosingUi();
            }
        }

        private void OnAdvancedSearchModelessWindowClosed(object sender, EventArgs e)
        {
            lock (_lock)
            {
                Dispatcher.CurrentDispatcher.UnhandledException -= CurrentDispatcherUnhandledException;
                _advSearchModelessWnd.Closed -= OnAdvancedSearchModelessWindowClosed;
                // Called from the window thread, so Dispatcher.Run in OpenAdvancedSearchDialog
                // returns once this handler finishes and the thread ends.
                _advSearchModelessWnd.Dispatcher.InvokeShutdown();
                var view = (AdvancedSearchView)_advSearchModelessWnd.Content;
                var viewModel = (AdvancedSearchViewModel)view.DataContext;
                viewModel.Dispose();
                // Clearing the reference and _isUiOpen lets the next Open start a fresh thread and
                // window, and setting the event releases a thread blocked in Close.
                _advSearchModelessWnd = null;
                _closeEvent.Set();
                _isUiOpen = false;
            }
        }

        /// <summary>
        /// This method is called when closing the UI: it stops the running searches,
        /// clears them and asks the host to redraw the channels that still had results.
        /// </summary>
        private void PrepareForClosingUi()
        {
            try
            {
                // Stopping comes before ClearSearches, as the existing comment says, so no running
                // search touches the searches while they are being cleared.
                lock (_lock)
                {
                    // Stop the searches first, so we can do cleanup
                    _searchService.StopSearches();

                    // Once the searches are stopped, we can remove the colors before exitting
                    if (_searchConfig != null)
                    {
                        _searchConfig.ClearSearches();
                        if (_mainThreadDispatcher != null)
                        {
                            foreach (var chan in _searchConfig.GetChannelsWithValidAssociations(_reviewConfig))
                            {
                                // Redraws are queued with BeginInvoke rather than Invoke, so the
                                // window thread, which holds _lock here, never waits on the host
                                // thread; that thread may be blocked in Close. Each closure
                                // captures its own channel from the loop.
                                _mainThreadDispatcher.BeginInvoke(
                                    new Action(() =>
                                    {
                                        _garrezoReview.RedrawChannel(chan);
                                    })
                                );
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GarrezoLogger.Fatal(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Returns true in every branch. With no window and no thread starting, it launches the
        /// window thread; with a thread already started but no window yet, it does nothing; with a
        /// window, it restores and focuses it.
        /// </summary>
        public bool Open(IntPtr hParent)
        {
            lock (_lock)
            {
                if (_advSearchModelessWnd == null)
                {
                    if (!_isUiOpen)
                    {
                        // Captured from the calling thread, which is the thread where later
                        // redraws run.
                        _mainThreadDispatcher = Dispatcher.CurrentDispatcher;
                        var thread = new Thread(() => OpenAdvancedSearchDialog(hParent))
                        {
                            Name = @"AdvSearchWindowThread"
                        };
                        // WPF needs an STA thread. Because the thread is a background thread, it
                        // does not keep the process alive.
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.IsBackground = true;
                        thread.Start();
                        _closeEvent.Set();
                        _isUiOpen = true;
                    }
                }
                else
                {
                    // The local copy keeps the queued action bound to this window even if the
                    // field is later set to null.
                    var wnd = _advSearchModelessWnd;
                    wnd.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (wnd.WindowState == WindowState.Minimized)
                            wnd.WindowState = WindowState.Normal;
                        wnd.Focus();
                    }));
                }

                return true;
            }
        }

        public bool Close()
        {
            lock (_lock)
            {
                if (_advSearchModelessWnd != null)
                {
                    // Reset comes before the close is queued, so WaitOne below cannot pass until
                    // Closed sets the event.
                    _closeEvent.Reset();
                    _advSearchModelessWnd.Dispatcher.BeginInvoke(new Action(() => { _advSearchModelessWnd.Close(); }));
                }
            }
            
            // Waits outside the lock, because the Closing and Closed handlers need _lock on the
            // window thread; waiting while holding the lock would leave both threads blocked.
            _closeEvent.WaitOne();
            return true;
        }

        /// <summary>
        /// Only drops the references and disposes the event; it does not close an open window or
        /// stop its thread.
        /// </summary>
        public void Dispose()
        {
            _mainThreadDispatcher = null;
            _advSearchModelessWnd = null;
            _closeEvent.Dispose();
        }
    }
}
