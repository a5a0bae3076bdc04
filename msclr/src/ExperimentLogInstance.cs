/*
 * Process-wide holder for the experiment log; it is null until assigned.
 */
using Garrezo.Log;

class ExperimentLogInstance
{
    public static IExperimentLog pLog = null;
}
