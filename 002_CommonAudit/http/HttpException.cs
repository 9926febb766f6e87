/*
 * Exception carrying an HTTP status code and a ready-made message. It is built either from a
 * failed response or from an AggregateException raised while blocking on a request, and it keeps
 * both values across serialization.
 */
using System;
using System.Net;
using System.Net.Http;

namespace Common.http
{
    /// <summary>
    /// HttpResponseMessageの値を格納する例外クラス
    /// </summary>
    [Serializable()]
    public class HttpException : Exception
    {
        public HttpStatusCode Code { get; private set; }

        private String msg = null;
        /// <summary>
        /// Replaces the base message entirely, so the empty text given to the base constructor is
        /// never what callers see.
        /// </summary>
        public override String Message
        {
            get
            {
                return msg;
            }
        }

        /// <summary>
        /// Reads back the two values GetObjectData stores; the names "msg" and "Code" must match in
        /// both places.
        /// </summary>
        protected HttpException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
          : base(info, context)
        {
            this.msg = (string)info.GetValue("msg", typeof(string));
            this.Code = (HttpStatusCode)info.GetValue("Code", typeof(HttpStatusCode));
        }

        internal HttpException(HttpResponseMessage response)
        {
            this.Code = response.StatusCode;
            // Reads the body synchronously; a body "not found" with status 404 gives "not found :
            // [NotFound]".
            this.msg = string.Format("{0} : [{1}]", response.Content.ReadAsStringAsync().Result, response.StatusCode.ToString());
        }

        internal HttpException(AggregateException e) : base("", e.InnerException) {
            var http = e.InnerException as HttpException;
            // Any inner error other than HttpException, such as a connection failure, is reported
            // as BadRequest.
            if (http == null)
            {
                this.Code = HttpStatusCode.BadRequest;
                this.msg = String.Format("{0} : [{1}]", getInnerMessage("HTTPエラー" , e.InnerException) , this.Code.ToString());
            }
            else
            {
                this.Code = http.Code;
                this.msg = http.Message;
            }
        }

        /// <summary>
        /// Appends "--&gt;" and each message down the InnerException chain: current "HTTPエラー" with
        /// outer "A" wrapping "B" gives "HTTPエラー--&gt;A--&gt;B".
        /// </summary>
        private static String getInnerMessage( String current ,Exception e)
        {
            var ret = current + "-->" + e.Message;
            if (e.InnerException != null) ret = getInnerMessage(ret, e.InnerException);
            return ret;
        }

        public override void GetObjectData(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("Code", this.Code);
            info.AddValue("msg", this.msg);
        }

    }

}
