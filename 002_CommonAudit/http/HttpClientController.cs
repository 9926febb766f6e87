/*
 * Sends HTTP form posts, raw stream uploads and GETs through one shared HttpClientHandler, so a
 * proxy set once applies to all of them. Each public method blocks on a private async Post or Get.
 * That method creates an HttpClient over the shared handler and throws HttpException on a
 * non-success status. Blocking on .Result wraps failures in an AggregateException, which each
 * public method catches and rethrows as an HttpException that unwraps the inner error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;

namespace Common.http
{
    public class HttpClientController
    {
        /// <summary>
        /// Runs once per process and adds a process-wide callback that accepts a server certificate
        /// only when there are no SSL policy errors.
        /// </summary>
        static HttpClientController() {
            ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// HttpClientHandler rejects property changes once it has sent a request, so any setProxy
        /// call must come before the first request.
        /// </summary>
        private HttpClientHandler ch = null;

        public HttpClientController()
        {
            this.ch = new HttpClientHandler();
        }

        public void setProxy(string proxyUrl , string proxyAccount, string proxyPassword)
        {
            var proxy = new WebProxy(proxyUrl);
            // Credentials are attached only when an account is given; the password is passed as
            // is.
            if ( proxyAccount != null) proxy.Credentials = new NetworkCredential(proxyAccount, proxyPassword);
            this.setProxy(proxy);
        }

        public void setProxy(IProxySetting proxy)
        {
            var wp = proxy.convert();
            // A setting that converts to null leaves the handler unchanged.
            if (wp == null) return;
            this.setProxy(wp);
        }

        private void setProxy(WebProxy proxy)
        {
            this.ch.PreAuthenticate = true;
            this.ch.Proxy = proxy;
            this.ch.UseProxy = true;
        }

        private async Task<HttpResponseMessage> Post(string url, HttpContent para)
        {
            HttpClient httpClient = new HttpClient(this.ch);

            HttpResponseMessage response = await httpClient.PostAsync(url, para);

            // Callers block on .Result, so this exception reaches them wrapped in an
            // AggregateException.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpException(response);
            }

            return response;
        }

        public string PostString(string url, Dictionary<string, string> p)
        {
            try
            {
                var data = new FormUrlEncodedContent(p);

                var response = this.Post(url, data).Result;
                return response.Content.ReadAsStringAsync().Result;
            }
            catch (AggregateException e) {
                // The AggregateException constructor keeps the code and message of an inner
                // HttpException and maps any other inner error to BadRequest.
                throw new HttpException(e);
            }

        }

        private async Task<HttpResponseMessage> Get(string url)
        {
            HttpClient httpClient = new HttpClient(this.ch);

            HttpResponseMessage response = await httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpException(response);
            }

            return response;
        }

        public string GetString(string url)
        {
            try {
                var response = this.Get(url).Result;

                return response.Content.ReadAsStringAsync().Result;
            }
            catch (AggregateException e) {
                throw new HttpException(e);
            }
        }

        public string UploadData(string url, Stream data)
        {
            try { 
                var content = new StreamContent(data);

                var response = Post(url, content).Result;

                return response.Content.ReadAsStringAsync().Result;
            }
            catch (AggregateException e)
            {
                throw new HttpException(e);
            }

        }

        public Stream DownloadData(string url, Dictionary<string, string> p)
        {
            try
            {
                var data = new FormUrlEncodedContent(p);

                var response = this.Post(url, data).Result;

                // The caller owns the returned stream and must dispose it.
                return response.Content.ReadAsStreamAsync().Result;
            }
            catch (AggregateException e)
            {
                throw new HttpException(e);
            }

        }

    }
}
