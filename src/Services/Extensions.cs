using System;

namespace RendaNor.Services
{
	public static class Extensions
	{
		/// <summary>
		/// The 1970 epoch, converted to the local time zone.
		/// </summary>
		static readonly DateTime EPOCH = new DateTime(1970, 1, 1).ToLocalTime();

		/// <summary>
		/// The time that many Unix milliseconds after EPOCH.
		/// </summary>
		public static DateTime FromMillis(this long millis) => EPOCH.AddMilliseconds(millis);
	}
}
