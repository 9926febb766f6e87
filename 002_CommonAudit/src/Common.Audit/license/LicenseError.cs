using System.Reflection;

namespace Common.license
{
	public static class LicenseErrorStatusExt
	{
		public static string getMessage(this LicenseErrorStatus value){
			FieldInfo fi = value.GetType().GetField(value.ToString());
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
