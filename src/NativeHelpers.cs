namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Native helper functions.
	/// </summary>
	internal static class NativeHelpers
	{
		/// <summary>
		/// Closes the sockets of the protocol manager and, when bit 0 of flags is set, frees it.
		/// </summary>
		internal static unsafe void DeleteProtocolManager(PtpProtocolManager* protocolManager, uint flags)
		{
			protocolManager->Close();

			if ((flags & 1u) != 0)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)protocolManager);
			}
		}

		/// <summary>
		/// As C's strncpy: copies at most count characters of source, stops after its NUL and
		/// fills the rest of the count with NULs; returns destination.
		/// </summary>
		internal static unsafe sbyte* strncpy(sbyte* destination, sbyte* source, uint count)
		{
			uint i = 0;

			for (; i < count && source[i] != 0; i++)
			{
				destination[i] = source[i];
			}
			for (; i < count; i++)
			{
				destination[i] = 0;
			}

			return destination;
		}
	}
}
