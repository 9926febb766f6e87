/*
 * Marks a service method with the code that ErrorInfo copies into MethodCode.
 */
using System;

namespace Common.wcf {
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public class WCFMethodAttribute : Attribute {
    public string Code;

    public WCFMethodAttribute(string code) {
      this.Code = code;
    }
  }
}
