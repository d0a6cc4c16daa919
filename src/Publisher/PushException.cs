using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace ZendeRio.MQ.Publisher
{
    public class PushException : WebException
    {
        public enum ErrorCodeType {
            Moved = 301, //(Moved) Bridged services (ones that run over third party services like GCM and APNS), may require a new URL be used. Please stop using the old URL immediately and instead use the new URL provided.	no	There will be a location header present
            BadParameters = 400, //One or more of the parameters specified is invalid. See the following sub-errors indicated by errno	no	Headers: Crypto-Key - check with the push provider as to the format of this key, Encryption - check with the push provider as to the format of this key, Payload - check the size of the payload; max payload size is 4096 characters, TTL, - a negative number or no value is sent, Authorization - invalid format
            BadAuthorization = 401, //Authorization header is invalid or missing. See the VAPID specification
            EndpointNotFound = 404, //The URL specified is invalid and should not be used again
            EndpointNotValid = 410, //The URL specified is no longer valid and should no longer be used. A User has become permanently unavailable at this URL.
            PayloadTooLarge = 413, //The body of the message to send is too large. The max data that can be sent is 4028 characters. Please reduce the size of the message.	Very Rare	Please note, the server or intermediary is allowed to close the connection to the Push Endpoint (and thus the Push Subscription) without any notice.
            ServerError = 500, //An internal error occurred within the Push Server	Rare	Please note, the server or intermediary is allowed to close the connection to the Push Endpoint (and thus the Push Subscription) without any notice.
            ServerTemporalyUnavailable = 503, //(Service Unavailable) The Push Service is currently unavailable. See the error number “errno” value to see if retries are available.	See errno
        }

        private string _responseString;
       
        public ErrorCodeType StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string ResponseString { 
            get { 
                if (_responseString == null) {
                    var response = ((WebException)this.InnerException).Response;

                    if (response != null)
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            _responseString = reader.ReadToEnd();
                        }
                    }
                }
                return _responseString;
            } 
        }
        
        public PushException(WebException innerException, HttpWebResponse response)
            : this(response.StatusCode, response.StatusDescription, innerException)
        {
        }
        
        public PushException(HttpStatusCode statusCode, string statusDecription, WebException innerException)
            :base(GetStatusDescription(statusCode), innerException)
        {
            StatusCode = (ErrorCodeType)statusCode;
            StatusDescription = statusDecription;

            if (StatusCode == ErrorCodeType.BadParameters && StatusDescription == "InvalidTokenFormat"){
                StatusCode = ErrorCodeType.EndpointNotValid;
            }
        }


        internal PushException(ErrorCodeType errorCode, string responseString) {
            StatusCode = errorCode;
            _responseString = responseString;
        }

        private static string GetStatusDescription(HttpStatusCode statusCode)
        {
            switch ((ErrorCodeType)statusCode) {
                case ErrorCodeType.Moved:
                    return @"Bridged services (ones that run over third party services like GCM and APNS), may require a new URL be used. Please stop using the old URL immediately and instead use the new URL provided.";
                case ErrorCodeType.BadParameters:
                    return @"One or more of the parameters specified is invalid. See the following sub-errors indicated by errno";
                case ErrorCodeType.BadAuthorization:
                    return @"Authorization header is invalid or missing. See the VAPID specification";
                case ErrorCodeType.EndpointNotFound:
                    return @"The URL specified is invalid and should not be used again";
                case ErrorCodeType.EndpointNotValid:
                    return @"The URL specified is no longer valid and should no longer be used. A User has become permanently unavailable at this URL.";
                case ErrorCodeType.PayloadTooLarge:
                    return @"The body of the message to send is too large. The max data that can be sent is 4028 characters. Please reduce the size of the message.";
                case ErrorCodeType.ServerError:
                    return @"An internal error occurred within the Push Server";
                case ErrorCodeType.ServerTemporalyUnavailable:
                    return @"The Push Service is currently unavailable. See the error number “errno” value to see if retries are available.";
            }


            return string.Format("UnknownError: {0}", statusCode);
        }
    }
}
