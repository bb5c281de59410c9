using System;
using System.IO;
using System.Net;

namespace UpdaterNamespace
{
    /// <summary>
    /// class defining the network copies
    /// </summary>
    class UpdaterNetworkLib
    {
        //Function to download files using htt protocol
        // url is the link to the file to download
        //a networkUpdater object is returned. It contains the following info
        //Bool complete -> whether the update has been downloaded. If false, something has gone wrong during download
        //string data -> string of data received as result of download. Only valid if bool complete = true
        //string responseStatusCode -> The network status code for the response to the request. Look at the microsoft microsoft networkrequest page to find error codes
        //if the responseStatusCode is 200 -> All is well and good

        /// <summary>
        /// Ddownholds files via HTTP
        /// </summary>
        /// <param name="url">String url for file download</param>
        /// <returns>firmware update object</returns>
        public static networkUpdater downloadHTTP(string url)
        {
            networkUpdater netPacket = new networkUpdater();
            try
            {
                //TLS 1.0, 1.1 and 1.2 supported
                ServicePointManager.Expect100Continue = true;
                // This is a process-wide setting, so it also applies to the later WebClient
                // downloads.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

                var httpRequest = (HttpWebRequest)WebRequest.Create(url);
                

                // 600000 ms is 10 minutes. It bounds only GetResponse; reading the body is limited
                // by ReadWriteTimeout.
                httpRequest.Timeout = 600000; //10 minutes to download any update. If it takes longer than that, then the server is probably down,or the file is too big -> better to abort and not freeze
                // Error statuses such as 404 throw a WebException here and end in the catch with
                // status FAILED.
                var httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                // Holds the status text, such as "OK", not the numeric code.
                netPacket.responseStatus = httpResponse.StatusDescription;
                // Compares enum names, so only 200 counts as success; any other status returns
                // incomplete with empty data.
                if (httpResponse.StatusCode.ToString() != "OK")
                {
                    netPacket.complete = false;
                    netPacket.data = "";
                    return netPacket;
                }

                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    netPacket.data = streamReader.ReadToEnd();                    
                }

            }
            catch (Exception e)
            {
                Console.Write(e);
                netPacket.complete = false;
                netPacket.data = "";
                netPacket.responseStatus = "FAILED";
                return netPacket;
            }

            // The only place complete becomes true.
            netPacket.complete = true;
            return netPacket;

        }

        
    }

    
}
