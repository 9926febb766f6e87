/*
 * Builds WCF faults whose detail is an ErrorInfo carrying an error code, a message and the calling
 * service method's code. The method code is read from the WCFMethod attribute on the method two
 * stack frames above getWCFMethodAttribute. For that reason the overloads that look it up must be
 * called directly from the attributed service method. The three-argument overload takes the method
 * code explicitly instead.
 */
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Runtime.Serialization;

namespace Common.wcf {
  [DataContract(Namespace = "wcf")]
  public class ErrorInfo {
    [DataMember(IsRequired = true)]
    public string Code;
    [DataMember(IsRequired = true)]
    public string Message;
    [DataMember(IsRequired = true)]
    public string MethodCode;

    public ErrorInfo() {
    }

    // WCFで例外をスローする
    // 例外クラスに合わせて異なるReasonをセットするほうがいいけど面倒なのでてきとーに制限します
    // 他の例外がきたら常に汎用的なエラーとして返す
    // Code:例外コード Message:例外に内包されてるメッセージ
    // ※単純にメッセージをはきだすだけで例外はネストしない
    public static FaultException<ErrorInfo> createFault(string ErrorCode, System.Exception baseError) {
      // WCFで扱ってるFaultExceptionがきた場合はつけかえず再スローするだけ
      if (baseError is System.ServiceModel.FaultException<ErrorInfo>) {
        // A fault already carrying ErrorInfo is thrown here rather than returned, so "throw
        // createFault(...)" still propagates it unchanged.
        throw baseError;
      }

      // 理由をセットする
      // あえて異なるFaultExceptionを渡して「.NET Framework Client Library classの継承を強制する」のを回避
      // たんに一般的な例外ならそのままメッセージを渡す
      FaultException wcfException = baseError as FaultException;
      ErrorInfo myException = new ErrorInfo();
      myException.Code = ErrorCode;
      string faultcode = null;
      if (wcfException == null) {
        StringBuilder mess = new StringBuilder(baseError.Message);
        System.Exception innerException = baseError.InnerException;
        if (innerException != null) {
          // Messages of the whole inner chain are joined. For example, outer "A" with inner "B"
          // gives "A", a line break, then "-->B".
          do {
            mess.Append("\r\n-->");
            mess.Append(innerException.Message);
            innerException = innerException.InnerException;
          } while (innerException != null);
        }
        myException.Message = mess.ToString();
        // The reason names the exception type and the throwing method, for example "IOException:
        // File.Open". When TargetSite is null, ?. leaves both names empty.
        faultcode = baseError.GetType().Name + ": " + baseError.TargetSite?.ReflectedType.Name + "." + baseError.TargetSite?.Name;
      } else {
        myException.Message = wcfException.Message;
        faultcode = wcfException.Reason.ToString();
      }
      // This is called directly inside createFault, so frame 2 is the service method that called
      // createFault.
      myException.MethodCode = ErrorInfo.getWCFMethodAttribute().Code;

      var faultException = new FaultException<ErrorInfo>(myException, faultcode);
      return faultException;
    }

    // 独自の例外コードをスロー
    public static FaultException<ErrorInfo> createFault(string MethodCode, string ErrorCode, string message) {
      ErrorInfo myException = new ErrorInfo();
      myException.Code = ErrorCode;
      myException.Message = message;
      myException.MethodCode = MethodCode;
      string faultcode = message;
      var faultException = new FaultException<ErrorInfo>(myException, faultcode);
      return faultException;
    }

    public static FaultException<ErrorInfo> createFault(string ErrorCode, string message) {
      return ErrorInfo.createFault(ErrorInfo.getWCFMethodAttribute().Code, ErrorCode, message);
    }


    /////////////////////////
    // Privates  

    private static WCFMethodAttribute getWCFMethodAttribute() {
      StackFrame sf = new StackFrame(2); // (0)getWCFMethodAttribute,(1)createFault,(2)service call
      MethodBase mb = sf.GetMethod();
      // With Inherited true, the attribute is also found on an overridden base method. Because
      // AllowMultiple is false, there is at most one match.
      WCFMethodAttribute[] attrs = (WCFMethodAttribute[])mb.GetCustomAttributes(typeof(WCFMethodAttribute), true);
      if (attrs.Length == 0) {
        throw new System.InvalidOperationException("WCFMethod属性が指定されていません：" + mb.Name);
      }
      return attrs[0];
    }
  }
}
