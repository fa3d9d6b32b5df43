/*
 * One row of the History table, with UpdateDate giving InstallDate as text through
 * Formatter.FormatDate.
 */
using System;

namespace jalvaRio.Data
{
	public class UpdateHistory
	{
		public long Id { get; set; }
		public string SoftwareId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public DateTime InstallDate { get; set; }
		public string Result { get; set; }

		public string UpdateDate
		{
			get
			{
				return Formatter.FormatDate(InstallDate);
			}
		}
	}

}
