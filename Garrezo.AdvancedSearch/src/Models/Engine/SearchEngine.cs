/*
 * Runs each search on its own named thread and tracks the running ones in a dictionary keyed by
 * search id. AddTask builds a SearchTask, records it with its thread and subscribes to its
 * TaskCompleted event before starting the thread, and the completion handler then drops the entry
 * and unsubscribes. The outer _lock serialises AddTask, ShutdownTask and Shutdown, while _dictLock
 * guards only the dictionary and the event wiring, so the completion handler never needs _lock.
 * Shutdown stops the tasks one by one until the dictionary is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Garrezo.AdvancedSearch.Interfaces;
using Garrezo.AdvancedSearch.Models.Configuration;
using Garrezo.AdvancedSearch.Models.DataAccess;
using Garrezo.AdvancedSearch.Models.DomainModel;
using Garrezo.Logger;

namespace Garrezo.AdvancedSearch.Models.Engine
{
    public class SearchEngine : ISearchEngine, IDisposable
    {
        private readonly object _lock = new object();
        private readonly object _dictLock = new object();
        private readonly Dictionary<Guid, TaskInfo> _tasks = new Dictionary<Guid, TaskInfo>();
        private readonly IReviewConfig _reviewConfig;
        private readonly IGarrezoReview _garrezoReview;

        public int NumTasks
        {
            get
            {
                lock (_dictLock)
                {
                    return _tasks.Count;
                }
            }
        }

        public SearchEngine(IReviewConfig reviewConfig, IGarrezoReview garrezoReview)
        {
            _reviewConfig = reviewConfig;
            _garrezoReview = garrezoReview;
        }

        private void RemoveTask(ISearchTask task)
        {
            lock (_dictLock)
            {
                task.TaskCompleted -= OnTaskCompleted;
                _tasks.Remove(task.SearchId);

                GarrezoLogger.InfoFormat("Removed task from dictionary - Id: {0}", task.SearchId);
            }
        }

        private void OnTaskCompleted(object sender, EventArgs eventArgs)
        {
            lock (_dictLock)
            {
                var task = sender as ISearchTask;
                if (task != null)
                {
                    GarrezoLogger.InfoFormat("Task completed for search - Id: {0}", task.SearchId);
                    // RemoveTask takes _dictLock again, and a C# lock is reentrant on the same
                    // thread, so this nested acquire does not block.
                    RemoveTask(task);
                }
            }
        }

        public void AddTask(Search search, ISearchResultsRepository searchResultsRepository,
            IDictionary<Guid, Search> baseSearchesDict, IDictionary<Guid, ISearchResultsRepository> baseSearchResultsRepositoriesDict,
            Action<long, Guid> action)
        {
            lock (_lock)
            {
                GarrezoLogger.InfoFormat("Add Task called for search : {0}", search.Id);

                var task = new SearchTask(search, _reviewConfig, _garrezoReview, searchResultsRepository, baseSearchesDict,
                    baseSearchResultsRepositoriesDict, action);

                var thread = new Thread(task.RunSearch) {Name = "SearchTask"};

                var taskInfo = new TaskInfo(task, thread);

                // The entry and the handler are in place before thread.Start, so a task that
                // finishes at once is still found and removed; a duplicate SearchId makes Add
                // throw, and then the thread is never started.
                lock (_dictLock)
                {
                    _tasks.Add(task.SearchId, taskInfo);
                    task.TaskCompleted += OnTaskCompleted;
                }

                thread.Start();
            }
        }

        public void ShutdownTask(Guid searchId)
        {
            lock (_lock)
            {
                GarrezoLogger.InfoFormat("Task shutdown called for search : {0}", searchId);

                TaskInfo taskInfo;

                lock (_dictLock)
                {
                    if (_tasks.TryGetValue(searchId, out taskInfo))
                    {
                        taskInfo.SearchTask.RequestStop();
                    }
                }

                // Join runs after _dictLock is released, so the completion handler can take that
                // lock and remove the entry while this thread waits; an unknown id leaves taskInfo
                // null and skips the wait.
                taskInfo?.Thread.Join();
            }
        }

        private bool GetNextTask(out Guid id)
        {
            lock (_dictLock)
            {
                if (_tasks.Count > 0)
                {
                    // ElementAt(0) takes whichever entry the dictionary enumerates first; the
                    // order does not matter because Shutdown keeps taking entries until none
                    // remain.
                    id = _tasks.ElementAt(0).Key;
                    return true;
                }
                else
                {
                    id = Guid.Empty;
                    return false;
                }
            }
        }

        public void Shutdown()
        {
            lock (_lock)
            {
                GarrezoLogger.InfoFormat("Search engine shutdown called");
                
                Guid id;
                // ShutdownTask does not remove the entry itself, so this loop ends only once the
                // completion handlers have removed every entry.
                while (GetNextTask(out id))
                {
                    ShutdownTask(id);
                }
                _tasks.Clear();
            }
        }

        public void Dispose()
        {
            Shutdown();
            lock (_dictLock)
            {
                _tasks.Clear();
            }
        }
    }
}
