/*
 * Returns the available subjects under a given directory, as strings.
 */
using System;
using System.Collections.Generic;

namespace Garrezo.Objects
{
    public interface IArtData
    {
        IEnumerable<String> GetAvailableSubjects(String diretory);
    }
}
