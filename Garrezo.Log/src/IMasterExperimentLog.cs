/*
 * Gives the query provider the log's SQLite connection and count-change notifications.
 */
using System;
using System.Data.SQLite;

namespace Garrezo.Log
{
    internal interface IMasterExperimentLog
    {
        SQLiteConnection DB { get; }

        event EventHandler CountChanged;
    }
}
