/*
 * Sends HTTP GET and POST requests to a base address held in URI, with query text added on each
 * call. Results come back as a bool plus the ERROR and RETURN_DATA properties rather than as
 * exceptions, except in the cases noted below. Each method except Post2Request builds a fresh
 * HttpWebRequest into the shared request field, so one instance serves one call at a time.
 * PrepareRequestObject and Post2Request are a pair that must run in that order, because
 * Post2Request writes to the request the first one created. GET and GET3 leave the response body
 * in RETURN_DATA, and the POST variants differ in how they build the URL, which headers they set,
 * how they word errors and which status counts as success.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml.Serialization;

namespace Fennotor.Sync.Tidsbanken
{
    // Håndterer oppkobling mot Tidsbanken over The Rest Protocol (Http get og post)
    public class RestServiceClient
    {
        /// <summary>
        /// _ERROR collects error text. Most methods clear it on entry, but Post2Request only
        /// appends, so after the pair it holds the errors of both steps.
        /// </summary>
        private string _URI = "";
        private string _RETURN_DATA = "";
        private string _ERROR = "";
        private string _DEBUG = "";

        public String URI
        {
            get { return _URI; }
            set { _URI = value; }
        }

        public String ERROR
        {
            get { return _ERROR; }

        }

        public String DEBUG
        {
            get { return _DEBUG; }

        }

        public String RETURN_DATA
        {
            get { return _RETURN_DATA; }

        }

        // Default Constructor
        public RestServiceClient()
        {

        }

        /// <summary>
        /// This field is replaced on each call that builds a request. Post2Request is the only
        /// method that uses a request it did not create, and if none exists, the resulting
        /// exception ends up in ERROR.
        /// </summary>
        private HttpWebRequest request = null;
 
        public bool PrepareRequestObject(string CONTENT_TYPE, string QUERY_PARAMS)
        {

            try
            {
                _ERROR = "";
                // For base .../Hent and params key=x the URL becomes .../Hent?key=x, and empty
                // params still leave a trailing '?'. EscapeUriString then percent-encodes
                // characters such as spaces but keeps '?', '&' and '=', so the query keeps its
                // shape.
                string url_ = String.Format("{0}{1}", _URI, "?" + QUERY_PARAMS);
                request = WebRequest.Create(Uri.EscapeUriString(url_)) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = CONTENT_TYPE;
                
               
            }
            catch (Exception ex)
            {
                _ERROR += ex.ToString();
                
            }
            // Success is read from ERROR being empty, which holds because it was cleared at the
            // start of the try.
            return _ERROR == "";
        }

        public bool Post2Request(string REQUEST_CONTENT)
        {
            bool result = false;
            try
            {
                // The body is written as UTF-8 without a byte order mark, with
                // REQUEST_CONTENT.Length as the buffer size. StreamWriter rejects a buffer size of
                // zero, so an empty body lands in the catch and the call returns false.
                using (var writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false), REQUEST_CONTENT.Length))
                {

                    writer.Write(REQUEST_CONTENT);

                }
                // GetResponse throws a WebException for an error status, so reaching this block
                // means the server accepted the post. The response is disposed at once without its
                // body being read.
                using (request.GetResponse())
                {
                    result = true;
                }


            }
            catch (Exception ex)
            {
                _ERROR += ex.ToString();

            }

            return result;

        }

        public bool POST3(string CONTENT_TYPE, string REQUEST_CONTENT, string QUERY_PARAMS)
        {
            // Returns:
            //     True or false.
            bool result = false;
            // StepProcess records the last step reached, so the error text shows where the call
            // stopped. For example, a timeout while writing the body gives the exception message
            // followed by "P:6".
            string StepProcess = "1";
            _ERROR = "";
            _DEBUG = "";
            string URI = string.Format("{0}{1}", _URI, "?" + QUERY_PARAMS);


            StepProcess = "2";
            // Steps 1 to 4 sit outside the try, so a malformed URI or an unsupported scheme throws
            // to the caller instead of filling ERROR.
            request = WebRequest.Create(Uri.EscapeUriString(URI)) as HttpWebRequest;

            StepProcess = "3";
            request.Method = "POST";
            request.ContentType = CONTENT_TYPE;
            // The Accept header repeats the body's media type, asking the server to reply in the
            // same format.
            request.Accept = CONTENT_TYPE;
            DateTime ifModifiedSince = new DateTime(1910, 01, 01, 1, 1, 1);
            request.IfModifiedSince = ifModifiedSince;

            StepProcess = "4";
            HttpWebResponse response = null;

            try
            {

            StepProcess = "5";
            // Create an encoding object.
            Byte[] encodedBytes = System.Text.Encoding.UTF8.GetBytes(REQUEST_CONTENT);
            StepProcess = "6";
            Stream requestStream = request.GetRequestStream();
            requestStream.Write(encodedBytes, 0, encodedBytes.Length);
            requestStream.Close();

            StepProcess = "7";
                response = (HttpWebResponse)request.GetResponse();
            StepProcess = "8";
                if (response == null)
                {
                    StepProcess = "9";
                    throw new WebException("response is null");
                }

                // GetResponse has already thrown for error statuses, so this test catches other
                // success codes. A 201 or 204 reply is reported as a failure ending in "P:10".
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    StepProcess = "10";
                    throw new WebException("response with status: " + response.StatusCode.ToString() + " " +
                                            response.StatusDescription);
                      
                }
                StepProcess = "11";
                result = true;

            }
            catch (Exception ex1)
            {
                _ERROR = _ERROR + ex1.Message + "P:" + StepProcess;
               
            }
            finally
            {
                // This runs on every path, including the status failure thrown just above, so an
                // opened response is always closed.
                if (response != null)
                    response.Close();
           
            }

            return result;
        }
        public bool POST4(string CONTENT_TYPE, string REQUEST_CONTENT, string QUERY_PARAMS)
        {
            // Returns:
            //     True or false.
            bool result = false;
            string StepProcess = "1";
            _ERROR = "";
            _DEBUG = "";
            // Unlike POST3, no '?' is inserted and no Accept header is set, so QUERY_PARAMS must
            // begin with whatever separator or path it needs, e.g. "?key=x" or "/7?key=x".
            string URI = string.Format("{0}{1}", _URI, QUERY_PARAMS);


            StepProcess = "2";
            request = WebRequest.Create(Uri.EscapeUriString(URI)) as HttpWebRequest;

            StepProcess = "3";
            request.Method = "POST";
            request.ContentType = CONTENT_TYPE;
            DateTime ifModifiedSince = new DateTime(1910, 01, 01, 1, 1, 1);
            request.IfModifiedSince = ifModifiedSince;

            StepProcess = "4";
            HttpWebResponse response = null;

            try
            {

                StepProcess = "5";
                // Create an encoding object.
                Byte[] encodedBytes = System.Text.Encoding.UTF8.GetBytes(REQUEST_CONTENT);
                StepProcess = "6";
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(encodedBytes, 0, encodedBytes.Length);
                requestStream.Close();

                StepProcess = "7";
                response = (HttpWebResponse)request.GetResponse();
                StepProcess = "8";
                if (response == null)
                {
                    StepProcess = "9";
                    throw new WebException("response is null");
                }

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    StepProcess = "10";
                    throw new WebException("response with status: " + response.StatusCode.ToString() + " " +
                                            response.StatusDescription);

                }
                StepProcess = "11";
                result = true;

            }
            catch (Exception ex1)
            {
                _ERROR = _ERROR + ex1.Message + "P:" + StepProcess;

            }
            finally
            {
                if (response != null)
                    response.Close();

            }

            return result;
        }


        public bool GET3(string QUERY_PARAMS)
        {
            bool result = false;
            string StepProcess = "1";
            // RETURN_DATA is cleared first, so a failed call never leaves an earlier body behind.
            _RETURN_DATA = "";
            _ERROR = "";
            string URI = string.Format("{0}{1}", _URI, "?" + QUERY_PARAMS);

            StepProcess = "2";
            // Not escaped as a whole, so values escaped by the caller reach the server as they are.
            request = WebRequest.Create(URI) as HttpWebRequest;

            StepProcess = "3";
            request.Method = "GET";

            StepProcess = "4";
            HttpWebResponse response = null;
            try
            {
                // An error status such as 404 makes GetResponse throw. That case ends in the outer
                // catch with "P:4" and a false result, because StepProcess is not advanced past 4
                // on this path.
                response = (HttpWebResponse)request.GetResponse();
                
                if (response == null)
                {
                    StepProcess = "9";
                    throw new WebException("response is null");
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    try
                    {
                        // result is set before reading, so only the catch below undoes it. A null
                        // stream still returns true with an empty RETURN_DATA.
                        result = true;
                        using (Stream stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    _RETURN_DATA = reader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch(Exception ex1)
                    {
                        result = false;
                        _ERROR += ex1.Message;
                        // The outer catch receives this rethrow, so ERROR ends with the read
                        // error, then "response is null" and "P:4", and the result stays false.
                        throw new WebException("response is null");
                    }
                }
                else
                {
                    _ERROR = _ERROR + "Server returned: " + response.ToString();
                }
            }
            catch (Exception ex)
            {
                _ERROR = _ERROR + ex.Message + "P:" + StepProcess;
            }
            finally
            {
                if (response != null)
                    response.Close();
            }
            return result;
        }


        public bool POST(string CONTENT_TYPE, string REQUEST_CONTENT, string QUERY_PARAMS)
        {
            bool result = false;
            _ERROR = "";
            string url_ = String.Format("{0}{1}", _URI, "?" + QUERY_PARAMS);
            request = WebRequest.Create(Uri.EscapeUriString(url_)) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = CONTENT_TYPE;
            // ContentLength counts the bytes of the body, written as UTF-8 without a byte order mark.
            request.ContentLength = Encoding.UTF8.GetByteCount(REQUEST_CONTENT);

            try
            {
                StreamWriter writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false));
                writer.Write(REQUEST_CONTENT);
                writer.Close();
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                // Only 200 counts as success, so other success codes such as 201 land in this
                // branch and return false.
                if (response.StatusCode != HttpStatusCode.OK)
                {

                    _ERROR = _ERROR + "Server returned: " + response.ToString();
                }
                else
                {
                    result = true;
                }
                response.Close();
            }
            catch (Exception ex)
            {
                // ex.ToString() adds the exception type and stack trace, unlike the message-only
                // text of POST3 and GET3.
                _ERROR += ex.ToString();
            }
            return result;

        }

        //<summary>
        // Description:
        // Perform HTTP GET from Restservice using a server url + query params
        // server url: Defined in string _URI
        //</summary>
        public bool GET(string QUERY_PARAMS)
        {
            bool result = false;
            _RETURN_DATA = "";
            _ERROR = "";

            string url_ = String.Format("{0}{1}", _URI, "?" + QUERY_PARAMS);


            request = WebRequest.Create(Uri.EscapeUriString(url_)) as HttpWebRequest;
            request.Method = "GET";
            // Request creation and GetResponse run outside any try, so a bad URI, a network
            // failure or an error status such as 404 throws to the caller instead of filling
            // ERROR.
            HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    result = true;
                    using (Stream stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                _RETURN_DATA = reader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                    _ERROR += ex.ToString();
                }
            }
            else
            {
                _ERROR = _ERROR + "Server returned: " + response.ToString();
            }
            return result;
        }

        



    }
}
