/*
 * Marks an enum field with the message text that getMessage returns for that license error status.
 */
using System;

namespace Common.license
{
	[AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
	class LisenceErrMsgAttribute : Attribute
	{
		internal string Message {get; private set;}

		internal LisenceErrMsgAttribute(string msg){
			Message = msg;
		}
	}
}
