/*
 * Forwards integer and string setting writes and integer reads to native functions on Module1,
 * always passing the held CSettingsHelper pointer first. Names and values cross as null-terminated
 * ANSI byte pointers, and ConvertToString turns one back into a managed string.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
namespace Garrezo.Dataxfer
{
	unsafe public partial class SettingsHelperWrapper : IDisposable
	{
		private unsafe CSettingsHelper* objSettings;

		public unsafe void AddIntVar(sbyte* szName, int iVal)
		{
			global::Module1.SetIntSetting(this.objSettings, szName, iVal);
		}

		public unsafe void AddStringVar(sbyte* szName, sbyte* szVal)
		{
			global::Module1.SetStringSetting(this.objSettings, szName, szVal);
		}

		public unsafe int GetIntVar(sbyte* szName, int iDefault)
		{
			return global::Module1.GetIntSetting(this.objSettings, szName, iDefault);
		}

		/// <summary>
		/// PtrToStringAnsi copies the bytes up to the first zero byte and returns null when given a
		/// null pointer.
		/// </summary>
		public unsafe string ConvertToString(sbyte* source)
		{
			return Marshal.PtrToStringAnsi(new IntPtr((void*)source));
		}

		/// <summary>
		/// Only the disposing path calls abf; a call with false does nothing here.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.abf();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
