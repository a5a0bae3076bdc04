/*
 * Exposes a RequestClose event that carries RequestCloseEventArgs.
 */
using System;

namespace Garrezo.UI
{
  public interface IRequestClose
  {
    event EventHandler<RequestCloseEventArgs> RequestClose;
  }
}
