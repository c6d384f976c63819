/*
 * Sends an HTTP request asynchronously with the Begin/End pattern and returns the whole response
 * body as a UTF-8 string. BeginGetUtf8Response either asks for the response at once or, when there
 * are post bytes, first gets the request stream, writes the bytes and then asks for the response.
 * Every callback receives the same AsyncResult, whose Data holds the RequestState shared by all
 * steps. The body is read chunk by chunk and decoded until a zero-byte read completes the
 * AsyncResult, and EndGetUtf8Response then takes the result and closes the response.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.IO;

namespace Tordalor.Utils
{
    class AsyncHttpResponse
    {
        HttpWebRequest _webRequest;
        byte[] _postBytes;
        int _maxRespBytes;
        /// <summary>
        /// Only the response phase is timed; getting and writing the request stream have no timer
        /// here.
        /// </summary>
        const int _maxTimeoutMs = 3000;

        public AsyncHttpResponse(HttpWebRequest webRequest, byte[] postBytes, int maxRespBytes)
        {
            _webRequest = webRequest;
            _postBytes = postBytes;
            _maxRespBytes = maxRespBytes;
        }

        public IAsyncResult BeginGetUtf8Response(AsyncCallback callback, object state)
        {
            // The caller gets this object back at once and later passes it to EndGetUtf8Response.
            Utilities.AsyncResult<string> ar = new Utilities.AsyncResult<string>(callback, state);
            try
            {
                // Start request with a timer to handle timeouts
                RequestState rs = new RequestState(_postBytes, _maxRespBytes);
                rs.request = _webRequest;
                // Callbacks reach the shared RequestState only through this Data link.
                ar.Data = rs;

                if (_postBytes == null)
                {
                    IAsyncResult r = (IAsyncResult)_webRequest.BeginGetResponse(new AsyncCallback(GetResponseCompleted), ar);
                    // With executeOnlyOnce set, TimeoutCallback runs once, either when the
                    // response handle signals or after 3000 ms.
                    rs.waitHandle = ThreadPool.RegisterWaitForSingleObject(r.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), rs, _maxTimeoutMs, true);
                }
                else
                    _webRequest.BeginGetRequestStream(new AsyncCallback(GetRequestStreamCompleted), ar);
            } catch (Exception e)
            {
                // A failure while starting is not thrown from this method; it is stored on ar,
                // which is still returned.
                ar.SetAsCompleted(e, true);
            }

            return ar;
        }

        public string EndGetUtf8Response(IAsyncResult ar)
        {
            Utilities.AsyncResult<string> result = ar as Utilities.AsyncResult<string>;
            RequestState rs = result.Data as RequestState;

            string responseData = result.EndInvoke();
            rs.streamResponse.Close();
            rs.response.Close();

            return responseData;
        }

        private void GetRequestStreamCompleted(IAsyncResult  ar)
        {
            Utilities.AsyncResult<string> result = ar.AsyncState as Utilities.AsyncResult<string>;
            RequestState rs = result.Data as RequestState;

            try
            {
                rs.streamRequest = rs.request.EndGetRequestStream(ar);
                // The whole post body is written in one asynchronous write.
                rs.streamRequest.BeginWrite(rs.PostBytes, 0, rs.PostBytes.Length, new AsyncCallback(RequestStreamWriteCompleted), result);
            }
            catch (Exception e)
            {
                if (rs.streamRequest != null)
                    rs.streamRequest.Close();
                result.SetAsCompleted(e, false);
            }
        }

        private void RequestStreamWriteCompleted(IAsyncResult  ar)
        {
            // Only EndWrite or rs.request.BeginGetResponse superseed each other, they're not interchageable
            Utilities.AsyncResult<string> result = ar.AsyncState as Utilities.AsyncResult<string>;
            RequestState rs = result.Data as RequestState;

            try
            {
                rs.streamRequest.EndWrite(ar);                
                // The response is requested only after EndWrite has finished, so the body is fully
                // sent first.
                IAsyncResult r = (IAsyncResult)_webRequest.BeginGetResponse(new AsyncCallback(GetResponseCompleted), result);
                rs.waitHandle = ThreadPool.RegisterWaitForSingleObject(r.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), rs, _maxTimeoutMs, true);
            }
            catch (Exception e)
            {
                result.SetAsCompleted(e, false);
            }
            finally
            {
                // The request stream is closed on both paths, after the response has been
                // requested or after a failure.
                if (rs.streamRequest != null)
                    rs.streamRequest.Close();
            }
        }

        private void GetResponseCompleted(IAsyncResult  ar)
        {
            Utilities.AsyncResult<string> result = ar.AsyncState as Utilities.AsyncResult<string>;            
            RequestState rs = result.Data as RequestState;

            try
            {
                rs.response = rs.request.EndGetResponse(ar) as HttpWebResponse;
                Stream streamResponse = rs.response.GetResponseStream();
                rs.streamResponse = streamResponse;
                // Each completed read starts the next one into the same buffer, so reads never
                // overlap.
                streamResponse.BeginRead(rs.BufferRead, 0, rs.BufferRead.Length, new AsyncCallback(StreamReadCompleted), result);
            }
            catch (Exception e)
            {
                result.SetAsCompleted(e, false);
            }
        }

        private void StreamReadCompleted(IAsyncResult  ar)
        {
            Utilities.AsyncResult<string> result = ar.AsyncState as Utilities.AsyncResult<string>;
            RequestState rs = result.Data as RequestState;
            Stream streamResponse = rs.streamResponse;

            try
            {
                int count = streamResponse.EndRead(ar);
                if (count > 0)
                {
                    // The decoder keeps an incomplete multibyte sequence from the end of a chunk;
                    // if a 3-byte character is split 2 and 1, those 2 bytes count as no chars now
                    // and join the next chunk's first byte.
                    char[] chars = new char[rs.decoder.GetCharCount(rs.BufferRead, 0, count)];
                    int charCount = rs.decoder.GetChars(rs.BufferRead, 0, count, chars, 0);
                    // The builder's maximum capacity limits characters, not bytes; exceeding it
                    // throws, which the catch below turns into a failed result.
                    rs.requestData.Append(chars, 0, charCount);
                    streamResponse.BeginRead(rs.BufferRead, 0, rs.BufferRead.Length, new AsyncCallback(StreamReadCompleted), result);
                }
                else
                {
                    streamResponse.Close();
                    // A zero-byte read means the body is finished.
                    result.SetAsCompleted(rs.requestData.ToString(), false);
                }
            }
            catch (Exception e)
            {
                streamResponse.Close();
                result.SetAsCompleted(e, false);
            }
        }

        /// <summary>
        /// When the handle signals in time, timedOut is false and the request is left alone; in
        /// both cases the registration is removed.
        /// </summary>
        static void TimeoutCallback(object state, bool timedOut)
        {
            RequestState rs = state as RequestState;
            // should not happen for AsyncCallbacks, only for sync calls (BeginXXX)
            if (timedOut && rs.request != null)
            {
                // results in GetResponseCompleted being called to process the aborted request
                rs.request.Abort(); 
            }

            if (rs.waitHandle != null)
                rs.waitHandle.Unregister(null);
        }
    }

    /// <summary>
    /// Holds the mutable state of one request, passed between the callbacks through the
    /// AsyncResult's Data.
    /// </summary>
    public class RequestState
    {
        // This class stores the State of the request.
        public const int MAX_BUFFER_SIZE = 1024;

        public StringBuilder requestData;
        // Buffer to read chunks of response data into
        public byte[] BufferRead;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream streamRequest;
        public Stream streamResponse;
        public RegisteredWaitHandle waitHandle;
        public byte[] PostBytes;
        // Keeps partial multibyte characters between chunk reads
        public Decoder decoder = Encoding.UTF8.GetDecoder();

        /// <summary>
        /// Sizes the read buffer and the text builder from maxRespBytes. For 0 or less, the buffer
        /// is 1024 bytes and the builder has no cap. For 4096, the buffer is 1024 and the builder
        /// is capped at 4096 chars. For 200, both the buffer and the cap are 200.
        /// </summary>
        public RequestState(byte[] postBytes, int maxRespBytes)
        {
            PostBytes = postBytes;

            int bufferSize;

            if (maxRespBytes > 0)
            {
                if (maxRespBytes > MAX_BUFFER_SIZE)
                {
                    // Allocate max buffer size for intermediate reads since we don't plan on exceeding the expected length
                    bufferSize = MAX_BUFFER_SIZE;
                    requestData = new StringBuilder(MAX_BUFFER_SIZE, maxRespBytes);
                }
                else
                {
                    bufferSize = maxRespBytes;
                    requestData = new StringBuilder(maxRespBytes, maxRespBytes);
                }
            }
            else
            {
                bufferSize = MAX_BUFFER_SIZE;
                requestData = new StringBuilder(MAX_BUFFER_SIZE);
            }

            BufferRead = new byte[bufferSize]; 
            request = null;
            streamResponse = null;
        }
    }
}
