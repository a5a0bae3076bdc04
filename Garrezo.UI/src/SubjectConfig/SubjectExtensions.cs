/*
 * Count a subject's derived parameters, across all its channels, that have digital display or
 * alarm enabled.
 */
using System.Linq;
using Garrezo.Objects;

namespace Garrezo.UI.SubjectConfig
{
    public static class SubjectExtensions
    {
        public static int GetDigitalDisplayCount(this Subject s)
        {
            return s.Channels.SelectMany(c => c.AlgorithmInfo.DerivedParameters).Count(p => p.IsDigitalDisplayEnabled);
        }

        public static int GetAlarmCount(this Subject s)
        {
            return s.Channels.SelectMany(c => c.AlgorithmInfo.DerivedParameters).Count(p => p.IsAlarmEnabled);
        }
    }
}
