/*
 * One event log entry as a table row; the time is stored as text, while Id stays an int, so
 * GetPropertyValues returns it boxed.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Diagnostics.Attributes;

namespace Diagnostics.Models
{
	internal class EventLogModel : BaseTableModel, IEntityTableModel
	{
		[Header("Level")]
		public string Level { get; }


		[Header("Date and Time"), DataType(DataType.DateTime)]
		public string TimeCreated { get; }


		[Header("Source")]
		public string ProviderName { get; }


		[Header("Event ID")]
		public int Id { get; }


		[Header("Message"), WrapWord]
		public string Message { get; }


		public bool bUseHeaders { get; }

		public EventLogModel(string level, DateTime? timeCreated, string providerName, int id, string message)
		{
			Level = level;
			// A missing timestamp gives an empty cell; otherwise the DateTime is formatted with
			// the current culture's default pattern.
			if (timeCreated != null) { TimeCreated = timeCreated.ToString(); } else { TimeCreated = string.Empty; }
			ProviderName = providerName;
			Id = id;
			Message = message;
			bUseHeaders = true;
		}
	}
}
