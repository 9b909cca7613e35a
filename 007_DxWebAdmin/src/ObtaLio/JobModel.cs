/*
 * Plain data holder for one job: id, status, description, update time and order.
 */
using System;
namespace ObtaLio
{
	public class JobModel
	{
		public int Id { get; set; }
		public string Status { get; set; }
		public string Description { get; set; }
		public DateTime LastUpdated { get; set; }
		public string Order { get; set; }
	}
}
