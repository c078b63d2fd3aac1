/*
 * Routes contract requests to handler methods through a two-level lookup, first by contract name
 * and then by command name. Each entry resolves to a SmartPerformanceContract method that receives
 * the payload and an optional progress callback. Both the add-in host and scheduled scans call
 * HandleRequest, and it returns a Response in every case rather than throwing.
 */
using Evritra.Vantage.SmartPerformanceAddin.ContractHandlers;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Collections.Generic;

namespace Evritra.Vantage.SmartPerformanceAddin.Entry
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Every mapped handler must match this signature; progressCallback defaults to null for
        /// callers that do not report progress.
        /// </summary>
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);

        /// <summary>
        /// Keys use the default case-sensitive ordinal comparer, so "get-readiness" would not
        /// match. Only the "Smart.Performance" contract is mapped.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap = new Dictionary<string, Dictionary<string, CommandHandler>>
        {
            ["Smart.Performance"] = new Dictionary<string, CommandHandler>
            {
                ["Get-Readiness"] = SmartPerformanceContract.Get_Readiness,
                ["Launch-Scan"] = SmartPerformanceContract.Launch_Scan,
                ["Launch-ScanAndFix"] = SmartPerformanceContract.Launch_ScanAndFix,
                ["Cancel-Scan"] = SmartPerformanceContract.Cancel_Scan,
                ["Get-History"] = SmartPerformanceContract.Get_History,
                ["Get-ScheduleScanStatus"] = SmartPerformanceContract.Get_ScheduleScanStatus,
                ["ScheduleScan"] = SmartPerformanceContract.ScheduleScan,
                ["Get-NextScanRunTime"] = SmartPerformanceContract.GetNextScanRunTime,
                ["Unregister-ScheduleScan"] = SmartPerformanceContract.DeleteScheduleScan,
                ["Get-LastScanResult"] = SmartPerformanceContract.Get_LastScanResult,
                ["Get-LastScanTime"] = SmartPerformanceContract.Get_LastScanTime,
                ["Write-SmartPerformanceActivity"] = SmartPerformanceContract.Write_SmartPerformanceActivity,
                ["Get-ScanFixSummary"] = SmartPerformanceContract.Get_ScanFixSummary,
                ["Get-LastScanFixResult"] = SmartPerformanceContract.Get_LastScanFixResult,
                ["Get-ScanningStatus"] = SmartPerformanceContract.Get_ScanningStatus
             }
        };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // A null contract or command makes ContainsKey throw, and the catch below turns
                // that into an error response. An unmatched pair gets error code 404 with an
                // Immediate response type.
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }
                else
                {
                    return new Response
                    {
                        ErrorDesc = $"{req.Contract}-{req.Command} is not supported",
                        ErrorCode = 404,
                        Type = ResponseType.Immediate
                    };
                }
            }
            catch (Exception ex)
            {
                // Handler exceptions are reported through their HResult and message; Type is left
                // at its default.
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message,
                };
            }
        }
    }
}
