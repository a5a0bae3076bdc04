/*
 * Describes an algorithm and the parameters it accepts, and pairs a matched segment with the float
 * values read for it. AlgorithmInfo keeps its parameters in a dictionary keyed by parameter id.
 * The class never adds entries itself, so callers fill it through ParameterDictionary, which
 * returns the live dictionary rather than a copy. Lookups by abbreviated name scan every entry,
 * while lookup by id goes straight through the dictionary key. Name matching uses ordinary string
 * equality, so it is case-sensitive.
 */
using System.Collections.Generic;

namespace Garrezo.AdvancedSearch.Models.DomainModel
{
    #region Algorithm Parameter object
    /// <summary>
    /// All three properties have private setters and are assigned only by the constructor, so a
    /// parameter does not change after it is built.
    /// </summary>
    public class AlgorithmParameter
    {
        public int Id { get; private set; }
        public string Name { get; private set; }
        public string AbbreviatedName { get; private set; }

        public AlgorithmParameter(int id, string name, string abrvName)
        {
            this.Id = id;
            this.Name = name;
            this.AbbreviatedName = abrvName;
        }
    }
    #endregion

    #region Match Result object
    /// <summary>
    /// Both properties are set only by the constructor; the values list is stored by reference as
    /// given, not copied.
    /// </summary>
    public class MatchResult
    {
        // Details of the segment in which the values were found
        public MatchResultSegment MatchSegment { get; private set; }

        // Values retrieved for the specified time range
        public IList<float> Values { get; private set; }

        // Constructor
        public MatchResult(MatchResultSegment matchSegment, IList<float> values)
        {
            this.MatchSegment = matchSegment;
            this.Values = values;
        }
    }
    #endregion

    /// <summary>
    /// The constructor sets identity only; the parameter dictionary starts empty.
    /// </summary>
    public class AlgorithmInfo
    {
        public int Id { get; private set; }
        public string Name { get; private set; }
        public string AbbreviatedName { get; private set; }

        /// <summary>
        /// Keyed by parameter id; readonly fixes only the reference, and the contents stay mutable
        /// through ParameterDictionary.
        /// </summary>
        private readonly IDictionary<int, AlgorithmParameter> _parameterDict = new Dictionary<int, AlgorithmParameter>();
        public IDictionary<int, AlgorithmParameter> ParameterDictionary
        {
            get { return _parameterDict; }
        }

        public AlgorithmInfo(int id, string name, string abrvName)
        {
            this.Id = id;
            this.Name = name;
            this.AbbreviatedName = abrvName;
        }

        /// <summary>
        /// True when any parameter's AbbreviatedName equals param exactly; an empty dictionary
        /// always gives false.
        /// </summary>
        public bool IsParameterValid(string param)
        {
            foreach (var pair in _parameterDict)
            {
                if (pair.Value.AbbreviatedName == param)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the Id of a parameter whose AbbreviatedName equals param, or -1 when none does;
        /// if several share the abbreviation, the one the dictionary enumerates first wins.
        /// </summary>
        public int GetParameterId(string param)
        {
            foreach (var algorithmParameter in _parameterDict.Values)
            {
                if (algorithmParameter.AbbreviatedName == param)
                {
                    return algorithmParameter.Id;
                }
            }
            return -1;
        }

        /// <summary>
        /// Direct key lookup by id; returns null instead of throwing when the id is absent.
        /// </summary>
        public AlgorithmParameter GetAlgorithmParameter(int parameterId)
        {
            AlgorithmParameter algorithmParameter;
            if (this.ParameterDictionary.TryGetValue(parameterId, out algorithmParameter))
            {
                return algorithmParameter;
            }
            return null;
        }

        /// <summary>
        /// Builds a new list on each call in dictionary enumeration order, so changing the returned
        /// list does not touch the parameters.
        /// </summary>
        public List<string> GetAbbrParameterNames()
        {
            List<string> parameterNames = new List<string>();
            foreach (var algorithmParameter in _parameterDict.Values)
            {
                parameterNames.Add(algorithmParameter.AbbreviatedName);
            }
            return parameterNames;
        }
    }
}
