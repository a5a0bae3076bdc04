/*
 * DoEvents processes pending work on the current thread's dispatcher inside a nested frame and
 * returns once that frame is told to stop.
 */
using System;
using System.Security.Permissions;
using System.Windows.Threading;

namespace Garrezo.AdvancedSearch.Controls
{
  internal static class AppHelper
  {
    [SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    public static void DoEvents()
    {
      var frame = new DispatcherFrame();

      // ExitFrame is queued at Background priority, so it runs after pending higher-priority work,
      // and clearing Continue ends the PushFrame loop.
      Dispatcher.CurrentDispatcher.BeginInvoke(
        DispatcherPriority.Background,
        new DispatcherOperationCallback(ExitFrame), frame);

      Dispatcher.PushFrame(frame);
    }

    private static object ExitFrame(object f)
    {
      ((DispatcherFrame)f).Continue = false;
      return null;
    }
  }
}
