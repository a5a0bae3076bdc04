using System.Collections.Generic;
using Garrezo.Objects;

/// <summary>
/// Supplies derived parameters through the factory interface.
/// </summary>
internal class DerivedParameterFactory : IDerivedParameterFactory
{
	/// <summary>
	/// The derived parameters of an algorithm are defined by the native algorithm modules; their
	/// count and names come from there (NativeCore here).
	/// </summary>
	public unsafe IList<DerivedParameter> CreateDerivedParameters(int algorithmId)
	{
		List<DerivedParameter> parameters = new List<DerivedParameter>();
		int count = Module1.GetDerivedParameterCount(algorithmId);
		for (int i = 0; i < count; i++)
		{
			parameters.Add(new DerivedParameter { Index = i, Name = new string(Module1.GetDerivedParameterName(algorithmId, i)) });
		}
		return parameters;
	}

	/// <summary>Hands the edited parameters back to the native algorithm module.</summary>
	public unsafe void SyncDerivedParameters(int algorithmId, List<DerivedParameter> derivedParameters)
	{
		foreach (DerivedParameter parameter in derivedParameters)
		{
			Module1.SetDerivedParameterEnabled(algorithmId, parameter.Index, parameter.IsEnabled ? 1 : 0);
		}
	}

	/// <summary>Hands the display precision of each parameter back to the native algorithm module.</summary>
	public unsafe void SyncPrecisions(int algorithmId, List<char> precisions)
	{
		for (int i = 0; i < precisions.Count; i++)
		{
			Module1.SetDerivedParameterPrecision(algorithmId, i, (sbyte)precisions[i]);
		}
	}
}
