// Stand-in for the Vantage service framework (not available here): the kinds of response.
namespace Evritra.VantageService.Utilities.Contract
{
    public enum ResponseType
    {
        Immediate,
        Progress,
        Result
    }
}
