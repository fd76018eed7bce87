using System;
using System.Globalization;
using System.Text;

namespace Pipes {
	/// <summary>
	/// Writes one listing line in the style of ls. Format 0 is the name alone; format 1 (ls -l) is
	/// "drwxr-xr-x 1 owner owner       size Jan 05 10:20 name", with "Jan 05  2020" instead of the
	/// time for entries more than six months from now, unless winscp is set: WinSCP always gets the
	/// time. Format 2 (--full-time) puts "2020-01-05 10:20:30.123456700 +0000" (UTC) in place of
	/// the date.
	/// </summary>
	internal static class FileInformationFormatter {
		public static void Format(StringBuilder buffer, FileInformation info, DateTime now, bool winscp, string owner, int listFormat) {
			if (listFormat == 0) {
				buffer.Append(info.Filename);
				return;
			}

			bool directory = info.Type == EntryType.Directory;
			string permissions = directory ? "rwxr-xr-x" : "rw-r--r--";
			if ((info.Attributes & FileFlags.ReadOnly) != 0) {
				permissions = permissions.Replace('w', '-');
			}

			DateTime time = info.LastWriteTime;
			string date;
			if (listFormat == 2) {
				date = time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "00 +0000";
			} else if (winscp || (time > now.AddMonths(-6) && time < now.AddMonths(6))) {
				date = time.ToString("MMM dd HH:mm", CultureInfo.InvariantCulture);
			} else {
				date = time.ToString("MMM dd  yyyy", CultureInfo.InvariantCulture);
			}

			buffer.AppendFormat(CultureInfo.InvariantCulture, "{0}{1} 1 {2} {2} {3,10} {4} {5}",
				directory ? 'd' : '-', permissions, owner, info.Size, date, info.Filename);
		}
	}
}
