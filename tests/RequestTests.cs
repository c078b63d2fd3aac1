/*
 * Checks how the add-in answers single requests and custom events: the 404 code for an unknown
 * contract or command, the activity XML written by Write-SmartPerformanceActivity, and the restart
 * picked from a messaging notification. Outcomes are read from files under the configuration root
 * or from the host's captured log.
 */
using System.IO;
using System.Xml.Linq;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Xunit;

namespace Evritra.Vantage.SmartPerformanceAddin.Tests
{
    public class RequestTests
    {
        [Fact]
        public void UnknownContractOrCommandAnswers404()
        {
            using (var host = new AddinHost())
            {
                // A wrong contract and a wrong command on the right contract both answer 404.
                Assert.Equal(404, host.Request("Get-Readiness", contract: "Nope").ErrorCode);
                Assert.Equal(404, host.Request("Get-Nothing").ErrorCode);
            }
        }

        [Fact]
        public void WriteActivityCreatesThenUpdatesOnlyWithKnownValues()
        {
            using (var host = new AddinHost())
            {
                string file = VantageConfigUtil.ConfigurationRoot + @"AddinData\Evritra.Vantage.SmartPerformanceAddin" + Path.DirectorySeparatorChar + "SmartPerformanceActivity.xml";
                // Deleting the file first makes the first write create it.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                host.Request("Write-SmartPerformanceActivity", "{\"hasuserrunfreepcscan\":\"False\",\"issubscribed\":\"InActive\"}");
                // Root.Value joins the text of all elements in document order, so the expected
                // string is the three stored values run together.
                Assert.Equal("TrueFalseInActive", XDocument.Load(file).Root.Value);

                Assert.Contains("true", host.Request("Write-SmartPerformanceActivity", "{\"hasuserrunfreepcscan\":\"True\",\"issubscribed\":\"Active\"}").Payload);
                Assert.Equal("TrueTrueActive", XDocument.Load(file).Root.Value);

                // Values outside the known set, such as Yes and Paid, leave the file as it was.
                host.Request("Write-SmartPerformanceActivity", "{\"hasuserrunfreepcscan\":\"Yes\",\"issubscribed\":\"Paid\"}");
                Assert.Equal("TrueTrueActive", XDocument.Load(file).Root.Value);
            }
        }

        [Fact]
        public void RebootChoiceOnTheRebootMessageRestarts()
        {
            using (var host = new AddinHost())
            {
                // The reboot choice under this notification id is expected to change nothing.
                host.Addin.OnCustomEvents(new Event
                {
                    Name = "EvritraSmartPerformanceAddin_MessagingNotification",
                    EventArgs = "{\"notificationId\":\"19023D68-8FF8-46E9-A40D-53236CF3AB95\",\"notificationArguments\":\"choice=reboot\"}"
                });
                Assert.DoesNotContain("RestartSystem", host.Log);

                // Under this id, with different casing in the arguments, a restart is expected;
                // ExitWindows.RestartSystem only writes a log line, so the log is what is checked.
                host.Addin.OnCustomEvents(new Event
                {
                    Name = "EvritraSmartPerformanceAddin_MessagingNotification",
                    EventArgs = "{\"notificationId\":\"061094a7-31d2-4d5c-93b3-1a391d912294\",\"notificationArguments\":\"Choice=Reboot\"}"
                });
                Assert.Contains("RestartSystem", host.Log);
            }
        }
    }
}
