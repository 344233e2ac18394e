using System;
using System.Diagnostics.CodeAnalysis;

namespace JulMar.Atapi
{	
	/// <summary>
	/// Event generated when a new call arrives for an address.
	/// </summary>
	public class NewCallEventArgs:EventArgs
	{
		/// <summary>
		/// Call which has arrived
		/// </summary>
		public readonly TapiCall Call;
		/// <summary>
		/// Call privilege
		/// </summary>
		public readonly Privilege Privilege;

		/// <summary>
		/// Creates the arguments for a call that has arrived.
		/// </summary>
		internal NewCallEventArgs(TapiCall call, Privilege priv)
		{
			this.Call = call;
			this.Privilege = priv;
		}
	}
}
