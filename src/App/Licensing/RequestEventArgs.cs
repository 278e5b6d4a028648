/*
 * Event data exposing one HttpWebRequest, fixed at construction, so handlers can inspect or adjust
 * it; there is no setter.
 */
using System;
using System.Net;

namespace App.Licensing
{
    public class RequestEventArgs : EventArgs
    {
        internal HttpWebRequest request;

        internal RequestEventArgs(HttpWebRequest request)
        {
            this.request = request;
        }

        public HttpWebRequest Request
        {
            get
            {
                return request;
            }
        }
    }
}
