/*
 * A table row: a header flag plus its column values.
 */
using System.Collections.Generic;

namespace Diagnostics.Models
{
	public interface IEntityTableModel
	{
		bool bUseHeaders { get; }
		List<object> GetPropertyValues();
	}
}
