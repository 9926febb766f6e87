/*
 * Gives each LicenseErrorStatus value its message by reading, through reflection, the
 * LisenceErrMsgAttribute on the enum field holding that value.
 */
using System.Linq;
using System.Reflection;

namespace Common.license
{
	public static class LicenseErrorStatusExt
	{
		public static string getMessage(this LicenseErrorStatus value){
			// 同じ値の別名があるので、メッセージを持つ名前を値で探す
			FieldInfo fi = value.GetType().GetFields().FirstOrDefault(f => f.IsDefined(typeof(LisenceErrMsgAttribute), false) && value.Equals(f.GetValue(null))) ?? value.GetType().GetField(value.ToString());
			// The IsDefined test runs before GetValue(null), so the enum's instance field is never
			// read; when no attributed field matches, the field with the value's name is used.
			LisenceErrMsgAttribute[] attributes =
			fi.GetCustomAttributes(typeof(LisenceErrMsgAttribute), false) as LisenceErrMsgAttribute[];
			if(attributes != null && attributes.Length > 0)
			{
				return attributes[0].Message;
			}
			else
			{
				return "メッセージ未定義：" + value.ToString();
			}
		}
	}
}
