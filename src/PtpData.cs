namespace Agilent.TMFramework.Lxi.Timing {
	/// <summary>
	/// Lxi PTP Data class.
	/// All PTP Data objects derive from this class.
	/// </summary>
	public abstract class PtpData {
		#region Internal Methods

		/// <summary>
		/// Unsafe internal initialization method to be overridden
		/// by derived class.
		/// </summary>
		/// <param name="packet">The PtpMgmtHeaderPacket to obtain data from.</param>
		unsafe internal abstract void InitializeData(PtpMgmtHeaderPacket* packet);

		internal PtpData() {
		}

		#endregion
	}
}
