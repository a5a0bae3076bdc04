/*
 * Signature for cancellable work that reports progress; the token is passed by reference.
 */
using System;
using System.Threading;

using Garrezo.Objects;

namespace Garrezo.UI
{
    public delegate void ProgressDelegate(ref CancellationToken cancel, IProgress<ProgressStatus> progress, Object data);
}
