/*
 * Wraps the web API calls around one RestClient and a cached token. GetToken sends Basic
 * credentials and the ClientId from MyConfig to the authorize resource and keeps the returned
 * text; later calls reuse it until ResetService clears both client and token. The client with a
 * base URL is built only inside GetToken, so Maximize relies on GetToken having run before it.
 * RegisterClient calls GetToken itself, while Maximize sends MyConfig.TokenString as its bearer
 * token.
 */
using Norrira.Tools;
using RestSharp;
using System;

namespace Norrira.Win.Monitor.Main
{
    public class InlookApiManager
    {
        private Manager _manager;
        private RestClient _restClient = null;
        /// <summary>
        /// Null or empty means no token yet, and GetToken contacts the server only in that case.
        /// </summary>
        private string? _token = null;
        private string _url;

        public InlookApiManager(Manager manager)
        {
            _manager = manager;
            _restClient = new RestClient();
            _url = manager.MyConfig.WebApiUrl;
        }

        public void ResetService()
        {
            if (_restClient != null)
            {
                _restClient.Dispose();
                _restClient = null;
            }

            _token = null;
        }

        /// <summary>
        /// True only after GetToken stored a token and ResetService has not run since.
        /// </summary>
        public bool IsServiceOk()
        {
            return _restClient != null && _token != null;
        }

        public string GetToken()
        {
            if (_token == null || _token == "")
            {
                try
                {
                    // The URL is reread on each fetch, so a changed WebApiUrl takes effect. The
                    // client built here replaces the one from the constructor and supplies the
                    // base URL that resources are appended to.
                    _url = _manager.MyConfig.WebApiUrl;
                    _restClient?.Dispose();
                    _restClient = new RestClient(_url);

                    var request = new RestRequest();
                    request.Method = Method.Get;
                    request.Resource = "authorize";
                    // User name and password are joined by a colon and Base64-encoded through
                    // Tools; for example, user a and password b send the encoding of a:b.
                    request.AddHeader("Authorization", "Basic " + _manager.Tools.GetBase64FromString(_manager.MyConfig.UserName + ":" + _manager.MyConfig.Password));
                    request.AddHeader("ClientId", _manager.MyConfig.ClientId);

                    RestResponse response = _restClient.Execute(request);
                    if (response.IsSuccessful)
                    {
                        string result = response.Content ?? "";
                        // Strips whitespace and surrounding JSON quotes, so a body of "abc" yields
                        // abc.
                        result = result.Trim().Trim('"');
                        if (string.IsNullOrWhiteSpace(result))
                            _manager.LogManager.WriteError("ApiManager.GetToken: Leere Antwort vom Server.");
                        else
                        {
                            _manager.LogManager.WriteInfo("ApiManager.GetToken: Token erfolgreich erhalten.");
                            _token = result;
                        }
                        return _token ?? "";
                    }

                    _manager.LogManager.WriteError($"ApiManager.GetToken: HTTP {(int)response.StatusCode} {response.StatusDescription} - {response.ErrorMessage}");
                }
                catch (Exception ex)
                {
                    _manager.LogManager.WriteError("ApiManager.GetToken: No Token - " + ex.Message);
                }
            }

            return _token ?? "";
        }

        public bool Maximize()
        {
            try
            {
                var request = new RestRequest();
                request.Method = Method.Get;
                request.Resource = "maximize";
                request.AddHeader("Authorization", "Bearer " + _manager.MyConfig.TokenString);

                RestResponse response = _restClient.Execute(request);
                // Success needs the exact body true, so any other content, including quoted or
                // differently cased text, gives false.
                if (response.IsSuccessful && response.Content == "true")
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                _manager.LogManager.WriteError("ApiManager.GetToken: No Token - " + ex.Message);
            }

            return false;
        }

        public void RegisterClient()
        {
            var request = new RestRequest();
            request.Method = Method.Post;
            request.Resource = "registerclient";
            request.AddHeader("Authorization", "Bearer " + GetToken());

            _restClient.Execute(request);
        }
    }
}
