/*
 * Serves one connection: reads chunks from the communication, feeds them to an HttpRequestReader
 * until it yields a full request, runs the executor, and writes the response back, repeating until
 * stopped or until the communication fails. If the executor throws, the client gets a 500 text
 * response and the loop keeps going. Any other exception ends the loop with only a debug log. The
 * communication is disposed when Process returns, not by Dispose.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server
{
    public class HttpServerConnection : IDisposable
    {
        private readonly ICommunication communication;
        private readonly IHttpExecutor executor;
        private readonly HttpRequestReader _reader;
        private bool _running;

        public HttpServerConnection(ICommunication communication, IHttpExecutor executor)
        {
            this.communication = communication;
            this.executor = executor;
            _reader = new HttpRequestReader();
            _running = true;
        }

        /// <summary>
        /// Only clears the running flag; the loop sees it after the current read returns.
        /// </summary>
        public void Dispose()
        {
            // Dispose will close the communication
            _running = false;
        }

        public async Task Process()
        {
            byte[] data;
            HttpResponse httpResponse;

            try
            {
                while (_running)
                {
                    data = communication.Read(15);

                    // A null from the reader means no complete request yet, so the loop reads
                    // again.
                    var httpRequest = _reader.FeedData(data);
                    // A request that completes after Dispose gets no response.
                    if(httpRequest == null || !_running)
                        continue;
                    
                    try
                    {
                        httpResponse = await executor.Execute(httpRequest);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Error occurred on SAML authentication: {ex}");
                        var dictionary = new HttpHeaderDictionary();
                        dictionary.Add("Content-Type", "text");
                        httpResponse = new HttpResponse(dictionary, new HttpResponseCode(500), "Error", "An error occurred. Please try again.", "");
                    }

                    HttpResponseWriter.WriteResponse(communication, httpResponse);
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"HTTP Server connection has died. {ex.Message}");
            }
            
            communication.Dispose();
        }
    }
}
