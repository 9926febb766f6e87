/*
 * Forwards to Utils.encodeData and Utils.decodeData to write and read Base64 text framed by BEGIN
 * and END lines.
 */
using System.IO;

namespace Common.license
{
	public class Base64Util
	{
		public static string encode(byte[] data, string title , int length)
		{
			return Utils.encodeData(data, title, length);
		}

		public static byte[] decode(StreamReader reader) {
			return Utils.decodeData(reader);
		}
	}
}
