using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// General utility functions.
	/// </summary>
	public class PtpUtil
	{

		/// <summary>
		/// Reads exactly 8 bytes and formats them as uppercase hex joined by dashes, for example
		/// 00-30-D3-FF-FE-12-34-56. This is the form FindClock(String) compares against.
		/// </summary>
		internal static unsafe String PtpUuidToString(byte* clockId)
		{
			return String.Format("{0}-{1}-{2}-{3}-{4}-{5}-{6}-{7}",
				clockId[0].ToString("X2"),
				clockId[1].ToString("X2"),
				clockId[2].ToString("X2"),
				clockId[3].ToString("X2"),
				clockId[4].ToString("X2"),
				clockId[5].ToString("X2"),
				clockId[6].ToString("X2"),
				clockId[7].ToString("X2"));
		}

        /// <summary>
        /// Decodes as ASCII, where bytes above 0x7F become '?'. Only trailing NUL characters are
        /// trimmed, so an embedded NUL stays in the string.
        /// </summary>
        internal static unsafe String OctetToString(byte* buffer, int bufferLength)
        {
            byte[] byteBuffer;
            char[] chars;
            Encoding encoder;

            if (bufferLength == 0)
            {
                return "";
            }

            byteBuffer = new byte[bufferLength];

            Marshal.Copy(new IntPtr(buffer), byteBuffer, 0, bufferLength);

            encoder = Encoding.ASCII;
            chars = encoder.GetChars(byteBuffer);

            return new String(chars).TrimEnd((Char)0);
        }

		/// <summary>
		/// Copies at most len bytes of the ANSI form of the string. As with strncpy, the result is
		/// not NUL-terminated when the string fills len. The temporary HGLOBAL copy is freed here.
		/// </summary>
		internal static unsafe void StringToChar(String @string, sbyte* outstr, int len)
		{
			sbyte* p;

			if (len == 0)
				return;

			IntPtr pString = Marshal.StringToHGlobalAnsi(@string);
			p = (sbyte*)pString.ToPointer();

			NativeHelpers.strncpy(outstr, p, (uint)len);

			Marshal.FreeHGlobal(pString);
		}

		/// <summary>
		/// Returns an empty string for a null buffer or zero length, otherwise uppercase hex bytes
		/// separated by dashes with no trailing dash.
		/// </summary>
		internal static unsafe String OctetToHexString(byte* buffer,
			int bufferLength)
		{
			int i;
			byte b;

			if (bufferLength == 0 || buffer == null)
			{
				return "";
			}

			StringBuilder builder = new StringBuilder();

			for (i = 0; i < bufferLength; i++)
			{
				b = buffer[i];

				builder.Append(b.ToString("X2"));

				if (i < bufferLength - 1)
				{
					builder.Append("-");
				}
			}

			return builder.ToString();
		}

		/// <summary>
		/// Reads bufferLength (at most 8) octets as one big-endian unsigned number, the byte order
		/// of every multi-octet PTP field.
		/// </summary>
		internal static unsafe UInt64 OctetToUInt64(byte* buffer, int bufferLength)
		{
			UInt64 value = 0;

			for (int i = 0; i < bufferLength; i++)
			{
				value = (value << 8) | buffer[i];
			}

			return value;
		}

		/// <summary>
		/// Reads a PTP TimeInterval (signed nanoseconds times 2^16) and returns it in seconds.
		/// </summary>
		internal static unsafe double OctetToTimeInterval(byte* buffer)
		{
			return (Int64)OctetToUInt64(buffer, 8) / 65536.0 / 1e9;
		}

		/// <summary>
		/// Seconds part of a packet time stamp.
		/// </summary>
		internal static unsafe UInt64 TimeBaseSeconds(PtpTimestamp* timestamp)
		{
			return timestamp->seconds;
		}

		/// <summary>
		/// Nanoseconds part of a packet time stamp.
		/// </summary>
		internal static unsafe UInt32 TimeBaseNanoSeconds(PtpTimestamp* timestamp)
		{
			return timestamp->nanoseconds;
		}

	}
}
