using EVRALIX.Common.Zalsavio;
using System;
using System.Collections.Generic;
using System.IO;



namespace EVRALIX.ZalsavioEngine
{
	public interface IZalsavioEngineConfiguration
	{
		bool UiReadonly { get; set; }

		/// <summary>
		/// Configured sources of every Zalsavio, keyed by Zalsavio id.
		/// </summary>
		IDictionary<Guid, IList<ZalsavioDataSource>> GetAllConfiguredDataSources();

		IEnumerable<ZalsavioDataSource> EnumerateConfiguredDataSources(Guid zalsavioId);

		Boolean OpenUi(Guid zalsavioId);

		void OpenDiagnosticsUi(Guid zalsavioId);

		/// <summary>
		/// Load and save exchange a Zalsavio's configuration through a caller-supplied stream.
		/// </summary>
		void LoadConfiguration(Guid zalsavioId, Stream config);

		void SaveConfiguration(Guid zalsavioId, Stream config);

		/// <summary>
		/// Returns a list of strings for the current configuration of that Zalsavio.
		/// </summary>
		IList<String> CheckCurrentConfiguration(Guid zalsavioId);

		void ExportConfiguration(Guid zalsavioId, Stream report);
		void ExportHardwareConfiguration(Guid zalsavioId, Stream report);
	}
}
