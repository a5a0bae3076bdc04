using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Garrezo.Tests.CollectionOrder", "Garrezo.Tests")]

namespace Garrezo.Tests
{
    /// <summary>
    /// Runs the hub tests after the others and the "EApr" collection last: the transform controller
    /// loads every transformer of the output folder into this process (the assessment transformer
    /// keeps its store open), and the engine loads every device plug-in, whose TruSense/eDEM drivers
    /// keep process-wide state (the controller singleton, hardware-control locks).
    /// </summary>
    public class CollectionOrder : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName == "EApr" ? 2 : c.DisplayName == "MatrixHub" ? 1 : 0).ThenBy(c => c.DisplayName);
        }
    }
}
