/*
 * Resolves a fixed set of case-sensitive $-prefixed names to runtime values: clock readings,
 * time-zone offsets in minutes, new identifiers, the message arrival time and the system GUID. Any
 * other name throws NotSupportedException.
 */
using System;

namespace AlmeZo.CALLEDOR.LogProcessor
{
	class SpecialValueProvider
	{
        public static object GetValue(string name, ICommandArgs args)
        {
			switch (name) {
			case "$LocalTime":
				return DateTime.Now;
			case "$UTCTime":
				return DateTime.Now.ToUniversalTime ();
            case "$LocalTimeZoneInMin":
                // Offsets come back as double minutes; UTC+08:00 gives 480.0.
                return TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
            case "$LocalDaylightSavingMin":
                return TimeZone.CurrentTimeZone.GetDaylightChanges(DateTime.Now.Year).Delta.TotalMinutes;
            case "$NewTUID":
				return Tuid.NewTUID().ToString();
			case "$NewGUID":
                return Guid.NewGuid().ToString("D");
			case "$ArrivedTimeLocal":
				return getMsgArrivedTime (args);
			case "$ArrivedTimeUTC":
				return getMsgArrivedTime (args).ToUniversalTime ();
			case "$CMGUID":
				return CALLEDORInfo.GUID.ToString();
            default:
				throw new NotSupportedException("Special value '" + name + "' is not supported.");
			}
        }

		private static DateTime getMsgArrivedTime (ICommandArgs args)
		{
			try{
				// Any exception while reading the arrival time, such as a missing MQ message,
				// falls back to the current local time.
				return args.MQMessage.ArrivedTime;
			}
			catch {
				return DateTime.Now;
			}
		}
    }
}
