using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Diagnostics.Models;

namespace Diagnostics.Reporters.Helpers
{
	internal static class EventLogHelper
	{
		[Flags]
		internal enum EventLevel : uint
		{
			Critical = 0x1,
			Error = 0x2,
			Warning = 0x4,
			Information = 0x8
		}

		/// <summary>
		/// Reads the System and the Application log, newest entries first, and keeps the entries
		/// whose level is one of levels and for which the XPath query selects something from the
		/// entry written as event XML; at most maxCount of them.
		/// </summary>
		internal static List<EventLogModel> GetEventLogs(string query, uint levels, int maxCount)
		{
			var result = new List<EventLogModel>();

			var entries = new[] { "System", "Application" }
				.Where(EventLog.Exists)
				.SelectMany(logName =>
				{
					using (var eventLog = new EventLog(logName))
					{
						return eventLog.Entries.Cast<EventLogEntry>().ToList();
					}
				})
				.OrderByDescending(entry => entry.TimeGenerated);

			foreach (var entry in entries)
			{
				var level = GetLevel(entry.EntryType);
				var id = (int)(entry.InstanceId & 0xFFFF);

				if (((uint)level & levels) == 0 || !Matches(query, entry.Source, id, level))
				{
					continue;
				}

				result.Add(new EventLogModel(level.ToString(), entry.TimeGenerated, entry.Source, id, entry.Message));
				if (result.Count >= maxCount)
				{
					break;
				}
			}

			return result;
		}

		private static EventLevel GetLevel(EventLogEntryType entryType)
		{
			switch (entryType)
			{
				case EventLogEntryType.Error:
					return EventLevel.Error;
				case EventLogEntryType.Warning:
					return EventLevel.Warning;
				default:
					return EventLevel.Information;
			}
		}

		/// <summary>
		/// The event schema's level numbers: Error 2, Warning 3, Information 4.
		/// </summary>
		private static bool Matches(string query, string source, int id, EventLevel level)
		{
			var levelNumber = level == EventLevel.Error ? 2 : level == EventLevel.Warning ? 3 : 4;
			var eventXml = new XDocument(
				new XElement("Event",
					new XElement("System",
						new XElement("Provider", new XAttribute("Name", source)),
						new XElement("EventID", id),
						new XElement("Level", levelNumber))));

			return eventXml.XPathSelectElements(query).Any();
		}
	}
}
