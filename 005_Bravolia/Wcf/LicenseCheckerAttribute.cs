/*
 * Marks a WCF operation so that a license check runs before each call to it. ApplyDispatchBehavior
 * attaches a LicenseChecker to the operation's dispatcher as a call context initializer. Its
 * BeforeInvoke fetches the license through WCFServiceLocal.remote and throws a fault, which stops
 * the call, when the license is expired or reports a lapse message. The other IOperationBehavior
 * members do nothing.
 */
using Common;
using Common.wcf;
using System;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

namespace Bravolia.Audit.Wcf
{
    /// <summary>
    /// WCFメソッドにアノテーションする事で
    /// ライセンスチェック付きのメソッドになる
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class LicenseCheckerAttribute : Attribute, IOperationBehavior
    {

        private static ILogger logger = LogManager.GetLogger();

        #region IOperationBehavior メンバ

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {

        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            dispatchOperation.CallContextInitializers.Add(new LicenseChecker());
        }

        public void Validate(OperationDescription operationDescription)
        {
        }

        #endregion


        /// <summary>
        /// ライセンスチェックを行う WCF拡張
        /// </summary>
        public class LicenseChecker : ICallContextInitializer
        {
            public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, System.ServiceModel.Channels.Message message)
            {
                String failureMessage = null;
                try
                {
                    // Any exception while fetching or checking the license is logged with its
                    // details and replaced by a FaultException that carries only a generic
                    // message.
                    LicenseInfoBean licenseInfo = WCFServiceLocal.remote.GetLicenseData();
                    // ライセンスの有効期限チェック
                    if (licenseInfo.isValidityOver)
                        failureMessage = "ライセンス有効期限切れ";
                    else
                        failureMessage = licenseInfo.getLapseMessage();
                }
                catch (Exception ex)
                {
                    logger.Error("ライセンスの判定処理でエラー発生", ex);
                    throw new FaultException("ライセンスの判定処理でエラー発生" );
                }

                // A null failure message means the license passed. This fault is thrown outside
                // the try, so it reaches the client as built rather than being rewrapped.
                if (failureMessage != null)
                    throw ErrorInfo.createFault("LSLI", "00", "ライセンス制約違反です : " + failureMessage);
                // No correlation state is returned, because AfterInvoke does nothing.
                return null;
            }

            public void AfterInvoke(object correlationState)
            {
            }
        }
    }
}
