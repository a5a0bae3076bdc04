using System.Collections.Generic;
using log4net;
using System.Reflection;

using Acquisition;

namespace EVRALIX.ZalsavioEngine
{
	/// <summary>
	/// This holds a collection off <see cref="IWriter"/> objects which are used to send acquisition data to
	/// the appropriate devices.
	/// </summary>
	public class WriterHolder
	{
		private readonly         List<IWriter> writers = new List<IWriter>();
		private static readonly ILog          log   = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>Gets the writers.</summary>
		/// <value>The writers.</value>
		public IList<IWriter> Writers => writers;

		/// <summary>Writes the data.</summary>
		/// <param name="packetToWrite">The packet to write.</param>
		/// <returns>0 on success, otherwise error code (nothing greater than 0 is a success).</returns>
		public int WriteData(IAcqApplicationPacket packetToWrite)
		{
			// Loop through all writers (in reverse order so items may be removed)
			// and attempt to write the data. If write(s) fail, close them.
			var nStatus = 0;
			// Reverse order keeps lower indexes valid after RemoveAt.
			for (var i = Writers.Count - 1; i >= 0; i--)
			{
				// nStatus keeps the last failure code seen, so one failing writer is not
				// hidden by a later successful one.
				var nWriteStatus = Writers[i].WriteData(packetToWrite);
				if (0 != nWriteStatus)
				{
					nStatus = nWriteStatus;
					var w = Writers[i];
					log.ErrorFormat(Messages.ErrorWritingPacket, w.FriendlyName, nStatus);

					// Removed before Close so a failing writer is never written to again, even if
					// Close fails.
					Writers.RemoveAt(i);
					int nCloseStatus = w.Close();

					if (0 != nCloseStatus)
					{
						log.ErrorFormat("Error Closing Writer. {0}", nCloseStatus);
						nStatus = nCloseStatus;
					}

					(w as System.IDisposable)?.Dispose();
				}
			}  //end of for writers

			return nStatus;
		}

		/// <summary>Closes all.</summary>
		/// <returns>0 on success, otherwise error code (nothing greater than 0 is a success).</returns>
		public int CloseAll()
		{
			var nStatus = 0;
			// Closes every writer even after failures; the last failing close code is returned.
			foreach (var item in Writers)
			{
				var nCloseStatus = item.Close();

				if (0 != nCloseStatus)
				{
					log.ErrorFormat("Error Closing Writer. {0}", nCloseStatus);
					nStatus = nCloseStatus;
				}

				// If this object has a dispose method, call it.
				(item as System.IDisposable)?.Dispose();
			}

			Writers.Clear();

			return nStatus;
		}
	}
}
