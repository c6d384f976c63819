/*
 * Checks notification URLs and presence subscription targets, and posts async-result notifications
 * for user requests. The two checks never throw: a bad URL or target becomes false.
 * SendAsyncResultNotif wraps the status, user, method, request id and optional error of a request
 * in a CommonNotifBody and sends it only to that request's own NotifUrl.
 */
using System;
using System.Web;
using HttpUtils;
using NLog;
using Microsoft.Rtc.Collaboration.Presence;
using Tordalor.HttpApi;

namespace Tordalor.Notifications
{
    class CommonNoticications
    {
        public static bool IsValidNotifUrl(string notifUrl)
        {

            try
            {
                // The Uri constructor throws on null or malformed input; the catch below logs the
                // exception and the method returns false.
                Uri uriNotif = new Uri(notifUrl);
                // Only plain http is accepted, so an https URL is logged as an invalid scheme and
                // rejected.
                if (uriNotif.Scheme == Uri.UriSchemeHttp)
                {
                    return true;
                }
                else
                {
                    log.Warn("Invalid scheme: '{0}'", uriNotif.Scheme);
                    return false;
                }
            }
            catch (Exception e)
            {
                log.WarnException(string.Format("Invalid url '{0}'",notifUrl), e);
            }

            return false;
        }

        public static bool IsValidTarget(string target)
        {
            try
            {
                // The check is whether this constructor succeeds: any exception means the target
                // is invalid, and the object is thrown away.
                RemotePresentitySubscriptionTarget remoteTarget = new RemotePresentitySubscriptionTarget(target);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

 

        public static void SendAsyncResultNotif(UserRequest userReq, HttpUtils.ResponseStatus status, string error = null)
        {
            CommonNotifBody notifBody = new CommonNotifBody();
            AsyncUserResult asyncRes = new AsyncUserResult();
            notifBody.AsyncUserResult = asyncRes;
            asyncRes.ResponseStatus = status;
            asyncRes.User = userReq.User;
            asyncRes.Error = error;
            asyncRes.ReqMethod = userReq.ReqMethod;
            asyncRes.ReqId = userReq.ReqId;

            // Used only as readable log text for the send; the error string is left out of it.
            string notifDescription = string.Format("user='{0}', status='{1}', method='{2}', id='{3}'", notifBody.AsyncUserResult.User, notifBody.AsyncUserResult.ResponseStatus, notifBody.AsyncUserResult.ReqMethod, notifBody.AsyncUserResult.ReqId);
    
            NotificationSender notifSender = new NotificationSender(new string[] { userReq.NotifUrl });
            notifSender.SendNotifDetailed(NotifType.AsyncResult, notifBody, notifDescription);
        }

        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
    }
}
