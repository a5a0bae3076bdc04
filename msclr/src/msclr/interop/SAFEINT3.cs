using System;
using System.Collections.Generic;

namespace msclr.interop
{
	// Supplies a shared global that tells whether Dispose should be called
	// on the context before destruction.
	internal class context_node_base
	{
		public context_node_base()
		{
		}

		public static bool _Needs_Context = true;
	}

	// The core marshalling context. Each instance holds a linked list of
	// tracked objects that are disposed when the context is disposed.
	internal class marshal_context : IDisposable
	{
		internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

		public marshal_context()
		{
		}

		/// <summary>
		/// Items that are not IDisposable are skipped. The list is not cleared, so disposing twice
		/// disposes each item again.
		/// </summary>
		private void do_dispose()
		{
			foreach (object iter in _clean_up_list)
			{
				IDisposable d = iter as IDisposable;
				if (d != null)
				{
					d.Dispose();
				}
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				do_dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public class ContextToken
		{
			public ContextToken()
			{
			}
		}
	}
}
