/*
 * Exposes the selected subjects both as list indices and as IDs, plus a change notification.
 */
using System;
using System.Collections.Generic;

namespace Garrezo.SamplingManager {
    public interface ISelectedSubjectProvider {
        IList<int> GetSelectedSubjectIndices();
        event EventHandler SelectedSubjectsChanged;
        IList<long> GetSelectedSubjectIDs();
    }
}
