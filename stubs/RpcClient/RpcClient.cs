// Stand-in for the Vantage service framework (not available here): the RPC client to another Vantage service.
// Plain: it logs the request it would send (here: to the messaging service) and answers that it was queued.
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.Vantage.RpcClient
{
    public class RpcClient
    {
        private readonly string serviceId;

        public RpcClient(string serviceId)
        {
            this.serviceId = serviceId;
        }

        public string MakeRequest(string request)
        {
            return MakeRequest(request, null, null);
        }

        public string MakeRequest(string request, Action<string> progressCallback, Action<string> errorCallback)
        {
            LogUtil.Logger.Info("RpcClient request to service " + serviceId + ": " + request);
            return new Response { ErrorCode = 0, Payload = "queued", Type = ResponseType.Result }.ToJson();
        }
    }
}
