// Stand-in for the Vantage service framework (not available here): an add-in's answer or progress report.
namespace Evritra.VantageService.Utilities.Contract
{
    public class Response
    {
        public int ErrorCode { get; set; }

        public string ErrorDesc { get; set; }

        public string Payload { get; set; }

        public ResponseType Type { get; set; }
    }
}
