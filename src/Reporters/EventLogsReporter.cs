/*
 * Pulls critical, error and warning events raised by a fixed set of event providers and writes
 * them as one entity table, passing 1000 as the helper's last argument; if retrieval throws, only
 * the message is logged.
 */
using System;
using System.ComponentModel;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
    [DisplayName("Event Logs")]
    class EventLogsReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            // XPath filter on the System element that matches an event whose Provider Name equals
            // any of the listed names.
            const string query = "*[System[Provider[@Name='MDFSYSNT' or @Name='MDHFS' or @Name='MDAPFS' or " +
                "@Name='MDRAID' or @Name='SoftRAID' or @Name='SoftRAID Service' or @Name='SRDisk']]]";

            try
            {
                // The three level flags are OR'd into one mask and cast to uint for the helper.
                context.CreateEntityTableBuilder(
                    EventLogHelper.GetEventLogs(query, (uint)(EventLogHelper.EventLevel.Critical | EventLogHelper.EventLevel.Error |
                                                              EventLogHelper.EventLevel.Warning), 1000)).Build();
            }
            catch (Exception ex)
            {
                context.Log("Error retrieving IXDEFEN event logs: \n" + ex.Message);
            }
        }
    }
}
